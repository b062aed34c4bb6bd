/*
 * Looks up vehicle registration records region by region and turns the returned HTML into sections
 * of title and value rows. GetVehicleInfo checks connectivity and input, then switches on the hub
 * type to one per-region method. Punjab and Sindh either fetch a page over the network or parse
 * HTML handed in by the caller. KPK and Islamabad always send their own request, and Gilgit
 * returns an empty result. Each method returns a tuple whose first item is an error message and
 * whose second is the parsed sections, and any exception raised during a lookup becomes the
 * server-down message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using CarInfo.Extensions;
using CarInfo.Models;
using Plugin.Connectivity;
using Xamarin.Forms;

namespace CarInfo.Utils
{
    /// <summary>
    /// Stateless static helper: the only shared state is the readonly message strings and the alert
    /// flag below, so calls can run independently.
    /// </summary>
    public class OnlineVehicalVerification
    {
        /// <summary>
        /// Returned when a page came back but its layout did not match what the parser looks for,
        /// or when no document was produced.
        /// </summary>
        public static readonly string ServerErrorMsg = "Server Error";
        public static readonly string ServerDownMsg = "Server is down";
        /// <summary>
        /// Returned by Sindh, KPK and Islamabad when the response has none of the elements holding
        /// record data.
        /// </summary>
        public static readonly string NoRecordFoundMsg = "No Record Found !";
        /// <summary>
        /// Returned by the Islamabad lookup when the number is only whitespace, since it trims
        /// before checking.
        /// </summary>
        public static readonly string InValidRegNoFormatMsg = "Please enter registration number in valid format";
        public static readonly string EnterRegNoMsg = "Please enter registration number and press GO";
        public static readonly string NoInternetMsg = "The internet connection appears to be offline!";
        /// <summary>
        /// Gate read by DisplayAlert; while it is false, DisplayAlert returns without showing a
        /// dialog.
        /// </summary>
        public static readonly bool displayAlert = false;

        /// <summary>
        /// Entry point: validates connectivity and the number, then forwards only the arguments
        /// each region needs, so for example district and registrationMode matter only for KPK, and
        /// selectedDate only for Islamabad. A null hub throws inside the try and so yields
        /// ServerDownMsg.
        /// </summary>
        public static async Task<Tuple<string, IEnumerable<Section>>> GetVehicleInfo(Hub hub,
            Wheeler wheeler, District district, RegistrationMode registrationMode, string vehicleNumber,
            string htmlSource, DateTime selectedDate)
        {
            try
            {
                // Checked first so no request is attempted while offline; the result carries the
                // message and no sections.
                if (!CrossConnectivity.Current.IsConnected)
                {
                    return new Tuple<string, IEnumerable<Section>>(NoInternetMsg, null);
                }
                // Null or empty numbers stop here for every hub, so the Islamabad check after
                // trimming only ever sees numbers that are whitespace-only.
                if (string.IsNullOrEmpty(vehicleNumber))
                {
                    return new Tuple<string, IEnumerable<Section>>(EnterRegNoMsg, null);
                }

                // Each case returns the region method's tuple unchanged, including its
                // null-section or null-message cases.
                switch (hub.Type)
                {
                    case HubType.Punjab:
                        return await GetPunjabVehicleInfo(vehicleNumber, htmlSource);
                    case HubType.Sindh:
                        return await GetSindhVehicleInfo(wheeler, vehicleNumber, htmlSource);
                    case HubType.KPK:
                        return await GetKpkVehicleInfo(district, registrationMode, vehicleNumber);
                    case HubType.Islamabad:
                        return await GetIslamabadVehicleInfo(vehicleNumber, selectedDate);
                    case HubType.Gilgit:
                        return await GetGilgitVehicleInfo(vehicleNumber);
                }
            }
            catch (Exception exception)
            {
                // Catches failures from every region, such as EnsureSuccessStatusCode throwing on
                // a non-success status or First() finding no matching input, and reports them all
                // with one message.
                return new Tuple<string, IEnumerable<Section>>(ServerDownMsg, null);
            }

            // Reached only when hub.Type matches none of the cases above.
            return new Tuple<string, IEnumerable<Section>>("Unknown error", null);
        }

        /// <summary>
        /// Shows a dialog on the current main page only when displayAlert is true; otherwise it
        /// completes without doing anything.
        /// </summary>
        private static async Task DisplayAlert(string title, string message, string cancel)
        {
            if (displayAlert)
            {
                await Application.Current.MainPage.DisplayAlert(title, message, cancel);
            }
        }

        /// <summary>
        /// Either drives the live search form or parses caller-supplied HTML, then reads the first
        /// table. One-cell rows start new sections and two-cell rows fill the current one.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetPunjabVehicleInfo(string vehicleNumber, string htmlSource)
        {
            // Initial variables
            List<Section> resultSections = null;
            var errorMsg = default(string);
            IDocument document = null;
            // A non-empty htmlSource means the page was already obtained elsewhere, so no network
            // request is made.
            var isHtmlSource = !string.IsNullOrEmpty(htmlSource);

            if (!isHtmlSource)
            {
                // The html source parser
                var config = Configuration.Default.WithDefaultLoader();
                // The default loader lets OpenAsync fetch this address and lets the form
                // submission below send a real request.
                var address = "http://www.mtmis.excise-punjab.gov.pk/";
                var pageDoc = await BrowsingContext.New(config).OpenAsync(address);

                // Pick the form from the document.
                var form = pageDoc.GetElementsByTagName("form")[1] as IHtmlFormElement;

                // Edit the vehicle number
                var vehicleNumberInput = pageDoc.GetElementsByName("vhlno").First() as IHtmlInputElement;
                // Setting the input's value before SubmitAsync puts the number into the submitted
                // form data.
                vehicleNumberInput.Value = vehicleNumber;

                // Submit the form
                document = await form.SubmitAsync();
            }
            else
            {
                // Parses the given markup with the default configuration, which has no loader, so
                // nothing further is downloaded.
                document = await BrowsingContext.New(AngleSharp.Configuration.Default).OpenAsync(req => req.Content(htmlSource));
            }

            // If document is not null then parse html elements.
            if (document != null)
            {
                // Check if we have info table.
                var punjabInfoTable = document.GetElementsByTagName("table").FirstOrDefault() as IHtmlTableElement;
                if (punjabInfoTable != null)
                {
                    // The HTML parser places table rows in a tbody even when the markup omits one,
                    // so the first body holds the rows.
                    var punjabInfoBody = punjabInfoTable.Bodies[0];
                    // More than one row means a record. For rows ["Owner"], ["Name","Ali"], the
                    // result is an empty "Vehicle Information" section followed by an "Owner"
                    // section with one Name row.
                    if (punjabInfoBody.Rows.Length > 1)
                    {
                        resultSections = new List<Section>();
                        var section = new Section { Header = "Vehicle Information" };
                        resultSections.Add(section);

                        foreach (var row in punjabInfoBody.Rows)
                        {
                            // A single-cell row is a heading: it becomes a new section, and later
                            // pairs are added to it.
                            if (row.Cells.Length == 1)
                            {
                                section = new Section { Header = row.Cells[0].TextContent.RemoveExtraWhiteSpaces() };
                                resultSections.Add(section);
                            }
                            else if (row.Cells.Length == 2)
                            {
                                // Rows with any other cell count are skipped.
                                section.Rows.Add(new TextValueRow { Title = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(), Value = row.Cells[1].TextContent.RemoveExtraWhiteSpaces() });
                            }
                        }
                    }
                    else if (punjabInfoBody.Rows[0].Cells.Length == 1)
                    {
                        // A one-row, one-cell table carries the site's own message, such as a
                        // no-record notice, which is passed back as the error.
                        errorMsg = punjabInfoBody.Rows[0].Cells[0].TextContent.RemoveExtraWhiteSpaces();
                    }
                    else
                    {
                        errorMsg = ServerErrorMsg;
                    }
                }
                else if (isHtmlSource)
                {
                    // With supplied HTML and no table, both tuple items come back null, unlike the
                    // server error returned for a live request.
                    errorMsg = null;
                }
                else
                {
                    errorMsg = ServerErrorMsg;
                }
            }
            else
            {
                errorMsg = ServerErrorMsg;
            }

            return new Tuple<string, IEnumerable<Section>>(errorMsg, resultSections);
        }

        /// <summary>
        /// Posts the number and wheeler type to the Sindh site, or parses supplied HTML, then reads
        /// record boxes by CSS class. An error_message element takes priority over any data.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetSindhVehicleInfo(Wheeler wheeler, string vehicleNumber, string htmlSource)
        {
            // Initial variables
            List<Section> resultSections = null;
            // Null until an error case sets it; a successful parse leaves it null.
            var errorMsg = default(string);
            IDocument document = null;
            var isHtmlSource = !string.IsNullOrEmpty(htmlSource);

            // Check if we have html source
            if (!isHtmlSource)
            {
                // Request client
                using (var httpClient = new HttpClient())
                {
                    // Request content:
                    var content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("reg_no", vehicleNumber),
                        new KeyValuePair<string, string>("wheelers_type", Convert.ToInt32(wheeler.Type).ToString())
                    });

                    // The Referer is set to the same page the form is posted to.
                    httpClient.DefaultRequestHeaders.Referrer = new Uri("https://www.excise.gos.pk/vehicle/vehicle_view");
                    var response = await httpClient.PostAsync(new Uri("https://www.excise.gos.pk/vehicle/vehicle_view"), content);
                    // Throws on a non-success status; GetVehicleInfo turns that into
                    // ServerDownMsg.
                    response.EnsureSuccessStatusCode();

                    var html = await response.Content.ReadAsStringAsync();


                    // Parse the Html source received
                    document = await BrowsingContext
                                                .New(Configuration.Default.WithDefaultLoader())
                                                .OpenAsync(m => m.Content(html));
                };

            }
            else
            {
                // Load the given Html source
                document = await BrowsingContext.New(AngleSharp.Configuration.Default).OpenAsync(req => req.Content(htmlSource));
            }

            if (document != null)
            {
                // When the site reports an error, its text is returned and no data boxes are read.
                var errorMsgElement = document.GetElementsByClassName("error_message").FirstOrDefault();
                if (errorMsgElement != null)
                {
                    errorMsg = errorMsgElement.TextContent.RemoveExtraWhiteSpaces();
                }
                else
                {
                    // Each veh_det_box holds one field; at least one must exist for the page to
                    // count as a record.
                    var infoContainers = document.GetElementsByClassName("veh_det_box");
                    if (infoContainers != null && infoContainers.Length > 0)
                    {
                        resultSections = new List<Section>();
                        var section = new Section { Header = "Vehicle Information" };
                        resultSections.Add(section);

                        // The heading of the first veh_det_box1 is added as a title-only row ahead
                        // of the field rows. NodeName is compared in upper case because the DOM
                        // reports HTML element names that way.
                        var section1 = document.GetElementsByClassName("veh_det_box1").FirstOrDefault();
                        if (section1 != null && section1.HasChildNodes)
                        {
                            var section1Header = section1.ChildNodes.FirstOrDefault(n => n.NodeName == "H3");
                            if (section1Header != null)
                            {
                                section.Rows.Add(new TextValueRow { Title = section1Header.TextContent.RemoveExtraWhiteSpaces(), TitleOnly = true });
                            }
                        }

                        // Only direct children are searched: an H5 gives the title and an H6 gives
                        // the value. A box missing either one is skipped.
                        foreach (var infoContainer in infoContainers)
                        {
                            var hasTextNode = infoContainer.HasTextNodes();
                            var hasChildNodes = infoContainer.HasChildNodes;
                            if (infoContainer.HasChildNodes)
                            {
                                var key = infoContainer.ChildNodes.FirstOrDefault(n => n.NodeName == "H5");
                                var value = infoContainer.ChildNodes.FirstOrDefault(n => n.NodeName == "H6");

                                if (key != null && value != null)
                                {
                                    section.Rows.Add(new TextValueRow { Title = key.TextContent.RemoveExtraWhiteSpaces(), Value = value.TextContent.RemoveExtraWhiteSpaces() });
                                }
                            }
                        }
                    }
                    else if (isHtmlSource)
                    {
                        // Supplied HTML with no error element and no boxes gives null for both the
                        // message and the sections.
                        errorMsg = null;
                    }
                    else
                    {
                        // A live response with neither an error element nor boxes is treated as no
                        // record.
                        errorMsg = NoRecordFoundMsg;
                    }
                }
            }
            else
            {
                errorMsg = ServerErrorMsg;
            }

            return new Tuple<string, IEnumerable<Section>>(errorMsg, resultSections);
        }

        /// <summary>
        /// Always queries the KPK service with a GET and parses the first table into one section.
        /// KPK lookups take no htmlSource.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetKpkVehicleInfo(District district, RegistrationMode registrationMode, string vehicleNumber)
        {
            // Initial variables
            List<Section> resultSections = null;
            var errorMsg = default(string);
            IDocument document = null;

            using (var httpClient = new HttpClient())
            {
                // Query string builder
                var uriBuilder = new UriBuilder(new Uri("https://www.kpexcise.gov.pk/mvrecords/getmvr.php"));
                // The query is built from the district and mode values plus the raw number, e.g.
                // dname=D&dtype=M&reg_no=ABC123.
                uriBuilder.Query = $"dname={district.Value}&dtype={registrationMode.Value}&reg_no={vehicleNumber}";
                var url = uriBuilder.ToString();

                // Add headers
                httpClient.DefaultRequestHeaders.Referrer = new Uri("https://www.kpexcise.gov.pk/mvrecords/");

                // Send request
                var response = await httpClient.GetAsync(url);
                // A non-success status throws here, and GetVehicleInfo reports it as
                // ServerDownMsg.
                response.EnsureSuccessStatusCode();

                // Read html source
                var html = await response.Content.ReadAsStringAsync();

                // Parse the Html source received
                document = await BrowsingContext
                                            .New(Configuration.Default.WithDefaultLoader())
                                            .OpenAsync(m => m.Content(html));
            };

            if (document != null)
            {
                // No table in the response means the service found nothing, which is reported as
                // NoRecordFoundMsg.
                var kpkInfoTable = document.GetElementsByTagName("table").FirstOrDefault() as IHtmlTableElement;
                if (kpkInfoTable != null)
                {
                    var kpkInfoBody = kpkInfoTable.Bodies[0];

                    // Everything goes into one section; unlike Punjab, headings become title-only
                    // rows rather than new sections.
                    resultSections = new List<Section>();
                    var section = new Section { Header = "Vehicle Information" };
                    resultSections.Add(section);

                    foreach (var row in kpkInfoBody.Rows)
                    {
                        // Rows are read by cell count. One cell gives a title-only row, two give a
                        // pair, and four give two side-by-side pairs. Cells with empty text are
                        // skipped, and other counts are ignored.
                        if (row.Cells.Length == 1)
                        {
                            if (!string.IsNullOrEmpty(row.Cells[0].TextContent))
                            {
                                section.Rows.Add(new TextValueRow { Title = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(), TitleOnly = true });
                            }
                        }
                        else if (row.Cells.Length == 2)
                        {
                            if (!string.IsNullOrEmpty(row.Cells[0].TextContent) && !string.IsNullOrEmpty(row.Cells[1].TextContent))
                            {
                                section.Rows.Add(new TextValueRow { Title = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(), Value = row.Cells[1].TextContent.RemoveExtraWhiteSpaces() });
                            }
                        }
                        else if (row.Cells.Length == 4)
                        {
                            // For cells ["Make","X","Model","Y"], this adds Make=X and then
                            // Model=Y, checking each pair separately.
                            if (!string.IsNullOrEmpty(row.Cells[0].TextContent) && !string.IsNullOrEmpty(row.Cells[1].TextContent))
                            {
                                section.Rows.Add(new TextValueRow { Title = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(), Value = row.Cells[1].TextContent.RemoveExtraWhiteSpaces() });
                            }

                            if (!string.IsNullOrEmpty(row.Cells[2].TextContent) && !string.IsNullOrEmpty(row.Cells[3].TextContent))
                            {
                                section.Rows.Add(new TextValueRow { Title = row.Cells[2].TextContent.RemoveExtraWhiteSpaces(), Value = row.Cells[3].TextContent.RemoveExtraWhiteSpaces() });
                            }
                        }
                    }

                    // Tax section
                    var taxSection = ((IHtmlTableElement)kpkInfoTable).NextElementSibling;
                    if (taxSection != null)
                    {
                        section.Rows.Add(new TextValueRow { ValueOnly = true, Value = taxSection.TextContent.RemoveExtraWhiteSpaces() });
                    }
                }
                else
                {
                    errorMsg = NoRecordFoundMsg;
                }
            }
            else
            {
                errorMsg = ServerErrorMsg;
            }

            return new Tuple<string, IEnumerable<Section>>(errorMsg, resultSections);
        }

        /// <summary>
        /// Posts the trimmed number and the chosen date to the Islamabad service and reads the
        /// first table's two-cell rows as pairs.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetIslamabadVehicleInfo(string vehicleNumber, DateTime selectedDate)
        {
            // Initial variables
            List<Section> resultSections = null;
            var errorMsg = default(string);
            // Trimming here means a whitespace-only number reaches the format error without a
            // request.
            var vehicleNo = vehicleNumber?.Trim();
            if (string.IsNullOrEmpty(vehicleNo))
            {
                errorMsg = InValidRegNoFormatMsg;
            }
            else
            {
                // Response document
                IDocument document = null;

                // Request data and send request to get the document.
                using (var httpClient = new HttpClient())
                {
                    // Request content:
                    var content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>() {
                        new KeyValuePair<string, string>("registrationNo", vehicleNo),
                        new KeyValuePair<string, string>("registrationDate", selectedDate.ToString("yyyy-MM-dd"))
                    });

                    httpClient.DefaultRequestHeaders.Referrer = new Uri("http://58.65.128.82:8080/ovd/API_FOR_VEH_REG_DATA/VEHDATA.php");
                    var response = await httpClient.PostAsync(new Uri("http://58.65.128.82:8080/ovd/API_FOR_VEH_REG_DATA/VEHDATA.php"), content);
                    // Throws on a non-success status, which GetVehicleInfo reports as
                    // ServerDownMsg.
                    response.EnsureSuccessStatusCode();

                    var html = await response.Content.ReadAsStringAsync();

                    // Parse the Html source received
                    document = await BrowsingContext
                                                .New(Configuration.Default.WithDefaultLoader())
                                                .OpenAsync(m => m.Content(html));
                }

                // Parse the document received.
                if (document != null)
                {
                    var tableElements = document.GetElementsByTagName("table");
                    // A response with no table at all is reported as no record.
                    if (tableElements != null && tableElements.Length > 0)
                    {
                        // Only the first table's first body is read; any further tables are
                        // ignored.
                        var islamabadInfoBody = (tableElements[0] as IHtmlTableElement).Bodies[0];
                        resultSections = new List<Section>();
                        var section = new Section { Header = "Vehicle Information" };
                        resultSections.Add(section);

                        foreach (var row in islamabadInfoBody.Rows)
                        {
                            // A one-cell row is kept only if it is the body's last row and has
                            // text, and then it becomes a value-only row at the end. Other
                            // one-cell rows are dropped.
                            if (row.Cells.Length == 1)
                            {
                                if (row == islamabadInfoBody.Rows.LastOrDefault() && !string.IsNullOrEmpty(row.Cells[0].TextContent))
                                {
                                    section.Rows.Add(new TextValueRow { Value = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(), ValueOnly = true });
                                }
                            }
                            else if (row.Cells.Length == 2)
                            {
                                // Two-cell rows are added as pairs even when their text is empty,
                                // unlike KPK.
                                section.Rows.Add(new TextValueRow { Title = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(), Value = row.Cells[1].TextContent.RemoveExtraWhiteSpaces() });
                            }
                        }
                    }
                    else
                    {
                        errorMsg = NoRecordFoundMsg;
                    }
                }
                else
                {
                    errorMsg = ServerErrorMsg;
                }
            }
            return new Tuple<string, IEnumerable<Section>>(errorMsg, resultSections);
        }

        /// <summary>
        /// Sends no request and returns a tuple with both the message and the sections null,
        /// whatever number is given.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetGilgitVehicleInfo(string vehicleNumber)
        {
            // Initial variables
            List<Section> resultSections = null;
            var errorMsg = default(string);
            var vehicleNo = vehicleNumber?.Trim();

            return new Tuple<string, IEnumerable<Section>>(errorMsg, resultSections);
        }
    }
}
