/*
 * Looks up vehicle registration or driving-licence records for a region and turns the returned
 * HTML into Section lists for display. GetDetailInfo checks connectivity, the input and the
 * device's UTC offset, then dispatches by verification type and region to one private method per
 * source. Each source method either parses markup the caller already fetched (input.htmlSource),
 * sends a form or query itself with HttpClient, or can do both, then walks tables, lists or spans
 * with AngleSharp into TextValueRow entries. Every method returns a tuple of an error message and
 * a section list: a non-null message comes with null sections. HTTP failures surface as exceptions
 * that GetDetailInfo reports as ServerDownMsg.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using CarInfo.Converters;
using CarInfo.Extensions;
using CarInfo.Models;
using CarInfo.ViewModels;
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CarInfo.Utils
{
    /// <summary>
    /// Holds no instance state; all members are static, and every HttpClient and browsing context
    /// is created inside the method that uses it, so lookups share no connections or documents.
    /// </summary>
    public class OnlineVerification
    {
        /// <summary>
        /// User-facing texts returned as Item1 of the result tuple; a source method returns one of
        /// these or text taken from the page itself.
        /// </summary>
        public static readonly string ServerErrorMsg = "Server Error";
        public static readonly string ServerDownMsg = "Server is down";
        public static readonly string NoRecordFoundMsg = "No Record Found !";
        public static readonly string InValidRegNoFormatMsg = "Please enter registration number in valid format";
        public static readonly string EnterRegNoMsg = "Please enter registration number and press GO";
        public static readonly string NoInternetMsg = "The internet connection appears to be offline!";
        public static readonly string OutsideOfPakistanMsg = "Sorry, this feature is not accessible outside Pakistan.";
        /// <summary>
        /// Gate read by DisplayAlert; being static readonly and true, every DisplayAlert call goes
        /// on to show the dialog.
        /// </summary>
        public static readonly bool displayAlert = true;

        /// <summary>
        /// Entry point. The checks run in order: connectivity, then an empty registration number,
        /// then the time-zone offset. Item1 is an error text or null, and Item2 holds the parsed
        /// sections or null. Any exception thrown by a source method, such as a failed
        /// EnsureSuccessStatusCode or an unexpected page shape, is caught below and reported as
        /// ServerDownMsg.
        /// </summary>
        public static async Task<Tuple<string, IEnumerable<Section>>> GetDetailInfo(VerificationInput input)
        {
            try
            {
                if (!CrossConnectivity.Current.IsConnected)
                {
                    // Returned before any other check, so an offline device gets this message even
                    // when the number is empty.
                    return new Tuple<string, IEnumerable<Section>>(NoInternetMsg, null);
                }
                // Only null or "" is rejected here; a whitespace-only number passes and is caught
                // later by the methods that trim it.
                if (string.IsNullOrEmpty(input.regNumber))
                {
                    return new Tuple<string, IEnumerable<Section>>(EnterRegNoMsg, null);
                }
                // Offset of the device's local time zone from UTC, including any daylight saving
                // in effect now. Only exactly +05:00 passes: a device at +05:30 has Hours 5 and
                // Minutes 30 and is rejected, as is one at +04:00. The check reads the clock
                // setting, not the device's location.
                var offsetTime = new DateTimeOffset(DateTime.Now).Offset;
                if (!((offsetTime.Hours == 5) && (offsetTime.Minutes == 0))) {
                    return new Tuple<string, IEnumerable<Section>>(OutsideOfPakistanMsg, null);
                }
                // Regions without a case here fall out of the switch to the "Unknown error" result
                // at the end.
                if (input.verificationMode.Type== VerificationType.Vehicle)
                {
                    switch (input.hub.Region)
                    {
                        case TerritoryRegion.Punjab:
                            // Each source method's tuple is returned unchanged to the caller.
                            return await GetVehicleInfoFromPunjab(input);
                        case TerritoryRegion.Sindh:
                            return await GetVehicleInfoFromSindh(input);
                        case TerritoryRegion.KPK:
                            return await GetVehicleInfoFromKpk(input);
                        case TerritoryRegion.Islamabad:
                            return await GetVehicleInfoFromIslamabad(input);
                        case TerritoryRegion.Gilgit:
                            return await GetVehicleInfoFromGilgit(input);
                        case TerritoryRegion.Balochistan:
                            return await GetVehicleInfoFromBalochistan(input);
                        default:
                            //Not developed yet
                            break;
                    }
                }
                else if (input.verificationMode.Type == VerificationType.DrivingLicense)
                {
                    // Gilgit has no licence case here, so it reaches the default branch and ends
                    // with "Unknown error".
                    switch (input.hub.Region)
                    {
                        case TerritoryRegion.Punjab:
                            return await GetDrivingLicenseInfoFromPunjab(input);
                        case TerritoryRegion.Sindh:
                            return await GetDrivingLicenseInfoFromSindh(input);
                        case TerritoryRegion.Islamabad:
                            return await GetDrivingLicenseInfoFromIslamabad(input);
                        case TerritoryRegion.KPK:
                            return await GetDrivingLicenseInfoFromKPK(input);
                        case TerritoryRegion.Balochistan:
                            return await GetDrivingLicenseInfoFromBalochistan(input);
                        default:
                            //Not developed yet
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // The exception detail is dropped; the caller only sees ServerDownMsg.
                return new Tuple<string, IEnumerable<Section>>(ServerDownMsg, null);
            }
            // Reached for a region without a case, or for any verification type other than Vehicle
            // and DrivingLicense.
            return new Tuple<string, IEnumerable<Section>>("Unknown error", null);
        }

        /// <summary>
        /// Shows a dialog on the current main page when displayAlert is set; it needs
        /// Application.Current.MainPage to exist, and the awaited task completes when the dialog is
        /// dismissed.
        /// </summary>
        private static async Task DisplayAlert(string title, string message, string cancel)
        {
            if(displayAlert)
            {
                await Application.Current.MainPage.DisplayAlert(title, message, cancel);
            }
        }

        #region VerifyVehicle

        /// <summary>
        /// Parses only a page the caller already fetched; with no htmlSource nothing is requested
        /// and ServerErrorMsg is returned. The first table's first body is read row by row: a
        /// single-cell row opens a new section named by its text, a two-cell row adds a title/value
        /// pair to the current section, and rows with other cell counts are skipped.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetVehicleInfoFromPunjab(VerificationInput input)
        {
            List<Section> resultSections = null;
            string errorMsg = null;
            IDocument document = null;
            if (!string.IsNullOrEmpty(input.htmlSource))
            {
                // Configuration.Default has no loader, so only the given markup is parsed and
                // nothing it references is fetched.
                document = await BrowsingContext.New(Configuration.Default).OpenAsync(req => req.Content(input.htmlSource));
            }
            if (document != null)
            {
                // Only the first table in the page is examined; later tables are ignored.
                var table = document.GetElementsByTagName("table").FirstOrDefault() as IHtmlTableElement;
                if (table != null)
                {
                    // The HTML parser wraps rows placed directly in a table in an implicit tbody,
                    // so Bodies[0] also covers tables written without one.
                    var body = table.Bodies[0];
                    // More than one row means a record. Example: rows [Owner|A], [Engine],
                    // [Capacity|B] give a section "Vehicle Information" holding Owner=A and a
                    // section "Engine" holding Capacity=B.
                    if (body.Rows.Length > 1)
                    {
                        resultSections = new List<Section>();
                        Section currentSection = new Section()
                        {
                            Header = "Vehicle Information"
                        };
                        resultSections.Add(currentSection);
                        foreach (var row in body.Rows)
                        {
                            // currentSection is reassigned, so later two-cell rows go to this new
                            // section rather than to the first one.
                            if (row.Cells.Length == 1)
                            {
                                currentSection = new Section()
                                {
                                    Header = row.Cells[0].TextContent.RemoveExtraWhiteSpaces()
                                };
                                resultSections.Add(currentSection);
                            }
                            else if (row.Cells.Length == 2)
                            {
                                currentSection.Rows.Add(new TextValueRow()
                                {
                                    Title = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(),
                                    Value = row.Cells[1].TextContent.RemoveExtraWhiteSpaces()
                                });
                            }
                        }
                    }
                    else if (body.Rows[0].Cells.Length == 1)
                    {
                        // A lone single-cell row carries the site's own message, which is passed
                        // through as the error text.
                        errorMsg = body.Rows[0].Cells[0].TextContent.RemoveExtraWhiteSpaces();
                    }
                    else
                    {
                        // A single row with any other cell count is treated as an unreadable
                        // response.
                        errorMsg = ServerErrorMsg;
                    }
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
        /// Two-step lookup. input.htmlSource must be the search page: its hidden _SITE_TOKEN value
        /// is posted back with the registration number and wheeler type, and the reply is parsed.
        /// Without htmlSource nothing is sent and ServerErrorMsg is returned; if the token is
        /// missing or empty, no request is made and the supplied page itself is parsed instead.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetVehicleInfoFromSindh(VerificationInput input)
        {
            List<Section> resultSections = null;
            string errorMsg = null;
            IDocument document = null;
            if (!string.IsNullOrEmpty(input.htmlSource))
            {
                document = await BrowsingContext.New(Configuration.Default).OpenAsync(req => req.Content(input.htmlSource));
                var tokenInput = document.GetElementById("_SITE_TOKEN") as IHtmlInputElement;
                if (tokenInput != null && !string.IsNullOrEmpty(tokenInput.Value))
                {
                    using (var httpClient = new HttpClient())
                    {

                        // wheelers_type is the numeric value of the wheeler enum; for example, a
                        // member whose value is 2 is sent as "2".
                        HttpContent httpContent = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("_SITE_TOKEN", tokenInput.Value), new KeyValuePair<string, string>("reg_no", input.regNumber), new KeyValuePair<string, string>("wheelers_type", Convert.ToInt32(input.wheeler.Type).ToString()) });
                        // The Referer header names the search page the form is submitted from.
                        httpClient.DefaultRequestHeaders.Referrer= new Uri("https://www.excise.gos.pk/vehicle/vehicle_view");
                        var response = await httpClient.PostAsync(new Uri(Utilities.SiteUrl("https://www.excise.gos.pk/vehicle/vehicle_search")), httpContent);
                        // A non-success status throws here, and GetDetailInfo turns that into
                        // ServerDownMsg.
                        response.EnsureSuccessStatusCode();

                        var html = await response.Content.ReadAsStringAsync();
                        // The reply becomes a new document that replaces the search page; the
                        // earlier document is not read again.
                        document = await BrowsingContext.New(Configuration.Default.WithDefaultLoader()).OpenAsync(m => m.Content(html));
                    }
                }
            }
            if (document != null)
            {
                // An error_message element takes precedence over any data on the page, and its
                // text becomes the error.
                var errorDiv = document.GetElementsByClassName("error_message").FirstOrDefault();
                if(errorDiv!=null)
                {
                    errorMsg = errorDiv.TextContent.RemoveExtraWhiteSpaces();
                }
                else
                {
                    // Class lookup matches whole class tokens, so elements whose only class is
                    // veh_det_box1 are not in this list; they are read separately below.
                    var tables = document.GetElementsByClassName("veh_det_box");
                    if (tables != null && tables.Length > 0)
                    {
                        resultSections = new List<Section>();
                        Section currentSection = new Section()
                        {
                            Header = "Vehicle Information"
                        };
                        resultSections.Add(currentSection);


                        // The heading row comes from the first veh_det_box1 element's direct H3
                        // child; only direct children are checked, not deeper descendants.
                        var titleBoxDiv = document.GetElementsByClassName("veh_det_box1").FirstOrDefault();
                        if (titleBoxDiv != null && titleBoxDiv.HasChildNodes)
                        {
                            // NodeName of an HTML element is its upper-case tag name, hence the
                            // comparison with "H3" rather than "h3".
                            var titleTag = titleBoxDiv.ChildNodes.FirstOrDefault(n => n.NodeName == "H3");
                            if (titleTag != null)
                            {
                                currentSection.Rows.Add(new TextValueRow()
                                {
                                    Title = titleTag.TextContent.RemoveExtraWhiteSpaces(),
                                    Type = RowType.TitleOnly
                                });
                            }
                        }

                        // Each box yields one row from its first direct H5 (title) and first
                        // direct H6 (value); boxes lacking either are skipped.
                        foreach (var table in tables)
                        {
                            if (table.HasChildNodes)
                            {
                                var titleTag = table.ChildNodes.FirstOrDefault(n => n.NodeName == "H5");
                                var valueTag = table.ChildNodes.FirstOrDefault(n => n.NodeName == "H6");
                                if (titleTag != null && valueTag != null)
                                {
                                    currentSection.Rows.Add(new TextValueRow()
                                    {
                                        Title = titleTag.TextContent.RemoveExtraWhiteSpaces(),
                                        Value = valueTag.TextContent.RemoveExtraWhiteSpaces()
                                    });
                                }
                            }
                        }
                    }
                    else
                    {
                        // The page has neither error text nor data boxes.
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
        /// Always queries the site itself with a GET and does not read input.htmlSource. District,
        /// registration mode and number are sent as query parameters.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetVehicleInfoFromKpk(VerificationInput input)
        {
            List<Section> resultSections = null;
            string errorMsg = null;
            IDocument document = null;

            var handler = new HttpClientHandler();
            using (var httpClient = new HttpClient(handler))
            {
                var uriBuilder = new UriBuilder(Utilities.SiteUrl("https://www.kpexcise.gov.pk/mvrecords/getmvr.php"));
                // Values are placed into the query exactly as given. Example: district "D", mode
                // "M" and number "N1" give dname=D&dtype=M&reg_no=N1.
                uriBuilder.Query = "dname=" + input.district.Value + "&dtype=" + input.registrationMode.Value + "&reg_no=" + input.regNumber;
                var requestString = uriBuilder.ToString();
                httpClient.DefaultRequestHeaders.Referrer = new Uri("https://www.kpexcise.gov.pk/mvrecords/");
                var response = await httpClient.GetAsync(requestString);
                // As with the other requests, a failure status throws and the lookup ends in
                // GetDetailInfo's catch.
                response.EnsureSuccessStatusCode();

                var html = await response.Content.ReadAsStringAsync();
                document = await BrowsingContext.New(Configuration.Default.WithDefaultLoader()).OpenAsync(m => m.Content(html));
            }
            if (document != null)
            {
                // A reply without a table is read as having no record.
                var table = document.GetElementsByTagName("table").FirstOrDefault() as IHtmlTableElement;
                if (table != null)
                {
                    var body = table.Bodies[0];
                    // The section list is created as soon as a table exists, so a table with no
                    // usable rows still yields one empty section and a null error.
                    resultSections = new List<Section>();
                    Section currentSection = new Section()
                    {
                        Header = "Vehicle Information"
                    };
                    resultSections.Add(currentSection);
                    // Unlike the Punjab vehicle parser, heading rows stay in the one section as
                    // TitleOnly rows instead of starting a new section.
                    foreach (var row in body.Rows)
                    {
                        // 1 cell means table heading
                        // 2 cells means label and its value
                        // 4 cells means two labels and their values
                        if (row.Cells.Length == 1)
                        {
                            // Emptiness is tested on the raw text, so a cell holding only
                            // whitespace still produces a row.
                            if (!string.IsNullOrEmpty(row.Cells[0].TextContent))
                            {
                                currentSection.Rows.Add(new TextValueRow()
                                {
                                    Title = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(),
                                    Type = RowType.TitleOnly
                                });
                            }
                        }
                        else if (row.Cells.Length == 2)
                        {
                            if (!string.IsNullOrEmpty(row.Cells[0].TextContent) && !string.IsNullOrEmpty(row.Cells[1].TextContent))
                            {
                                currentSection.Rows.Add(new TextValueRow()
                                {
                                    Title = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(),
                                    Value = row.Cells[1].TextContent.RemoveExtraWhiteSpaces()
                                });
                            }
                        }
                        else if (row.Cells.Length == 4)
                        {
                            // Each half of a four-cell row is checked on its own. Example:
                            // [Make|X|Colour|] adds only Make=X.
                            if (!string.IsNullOrEmpty(row.Cells[0].TextContent) && !string.IsNullOrEmpty(row.Cells[1].TextContent))
                            {
                                currentSection.Rows.Add(new TextValueRow()
                                {
                                    Title = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(),
                                    Value = row.Cells[1].TextContent.RemoveExtraWhiteSpaces()
                                });
                            }
                            if (!string.IsNullOrEmpty(row.Cells[2].TextContent) && !string.IsNullOrEmpty(row.Cells[3].TextContent))
                            {
                                currentSection.Rows.Add(new TextValueRow()
                                {
                                    Title = row.Cells[2].TextContent.RemoveExtraWhiteSpaces(),
                                    Value = row.Cells[3].TextContent.RemoveExtraWhiteSpaces()
                                });
                            }
                        }
                    }

                    // The element directly after the table, if any, is appended as a final
                    // ValueOnly row with its text.
                    var lastElement = table.NextElementSibling;
                    if (lastElement != null)
                    {
                        currentSection.Rows.Add(new TextValueRow()
                        {
                            Type = RowType.ValueOnly,
                            Value = lastElement.TextContent.RemoveExtraWhiteSpaces(),
                        });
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
        /// Posts the trimmed registration number and input.selectedDate to the registration service
        /// and parses the first table of the reply; htmlSource is not used. A whitespace-only
        /// number passes GetDetailInfo but trims to empty here and gets InValidRegNoFormatMsg
        /// without any request.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetVehicleInfoFromIslamabad(VerificationInput input)
        {
            List<Section> resultSections = null;
            string errorMsg = null;
            var userInput = input.regNumber?.Trim();
            if (string.IsNullOrEmpty(userInput))
            {
                errorMsg = InValidRegNoFormatMsg;
            }
            else
            {
                IDocument document = null;

                using (var httpClient = new HttpClient())
                {
                    var parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("registrationNo", userInput));
                    // Sent as four-digit year, two-digit month and two-digit day joined by dashes.
                    parameters.Add(new KeyValuePair<string, string>("registrationDate", input.selectedDate.ToString("yyyy-MM-dd")));
                    var encodedContent = new FormUrlEncodedContent(parameters);
                    httpClient.DefaultRequestHeaders.Referrer = new Uri("http://58.65.128.82:8080/ovd/API_FOR_VEH_REG_DATA/VEHDATA.php");
                    var response = await httpClient.PostAsync(new Uri(Utilities.SiteUrl("http://58.65.128.82:8080/ovd/API_FOR_VEH_REG_DATA/VEHDATA.php")), encodedContent);
                    response.EnsureSuccessStatusCode();

                    var html = await response.Content.ReadAsStringAsync();
                    document = await BrowsingContext.New(Configuration.Default.WithDefaultLoader()).OpenAsync(m => m.Content(html));
                }
                if (document != null)
                {
                    var tables = document.GetElementsByTagName("table");
                    // Any table in the reply counts as a record; a reply without one is reported
                    // as NoRecordFoundMsg.
                    if (tables != null && tables.Length > 0)
                    {
                        // Only the first table's first body is read.
                        var body = ((IHtmlTableElement)tables[0]).Bodies[0];
                        resultSections = new List<Section>();
                        Section currentSection = new Section()
                        {
                            Header = "Vehicle Information"
                        };
                        resultSections.Add(currentSection);
                        foreach (var row in body.Rows)
                        {
                            // 1 cell is only kept when it is the last row
                            // 2 cells means label and its value
                            if (row.Cells.Length == 1)
                            {
                                // Rows are compared by reference with the body's last row, so a
                                // single-cell row anywhere else, such as a heading, is dropped.
                                if (row == body.Rows.LastOrDefault() && !string.IsNullOrEmpty(row.Cells[0].TextContent))
                                {
                                    currentSection.Rows.Add(new TextValueRow()
                                    {
                                        Value = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(),
                                        Type = RowType.ValueOnly
                                    });
                                }
                            }
                            else if (row.Cells.Length == 2)
                            {
                                currentSection.Rows.Add(new TextValueRow()
                                {
                                    Title = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(),
                                    Value = row.Cells[1].TextContent.RemoveExtraWhiteSpaces()
                                });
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
        /// Same flow and parsing as the Islamabad vehicle method, but the form fields are
        /// RegistrationNo and RegistrationDate, and the date is written day first.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetVehicleInfoFromGilgit(VerificationInput input)
        {
            List<Section> resultSections = null;
            string errorMsg = null;
            var userInput = input.regNumber?.Trim();
            if (string.IsNullOrEmpty(userInput))
            {
                errorMsg = InValidRegNoFormatMsg;
            }
            else
            {
                IDocument document = null;

                using (var httpClient = new HttpClient())
                {
                    var parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("RegistrationNo", userInput));
                    // Two-digit day and two-digit month separated by dots, then the four-digit
                    // year.
                    parameters.Add(new KeyValuePair<string, string>("RegistrationDate", input.selectedDate.ToString("dd.MM.yyyy")));
                    var encodedContent = new FormUrlEncodedContent(parameters);
                    httpClient.DefaultRequestHeaders.Referrer = new Uri("http://gbexcise.gov.pk/detailview.php");
                    var response = await httpClient.PostAsync(new Uri(Utilities.SiteUrl("http://gbexcise.gov.pk/detailview.php")), encodedContent);
                    response.EnsureSuccessStatusCode();

                    var html = await response.Content.ReadAsStringAsync();
                    document = await BrowsingContext.New(Configuration.Default.WithDefaultLoader()).OpenAsync(m => m.Content(html));
                }
                if (document != null)
                {
                    var tables = document.GetElementsByTagName("table");
                    if (tables != null && tables.Length > 0)
                    {
                        // Only the first table's first body is read, as in the Islamabad parser.
                        var body = ((IHtmlTableElement)tables[0]).Bodies[0];
                        resultSections = new List<Section>();
                        Section currentSection = new Section()
                        {
                            Header = "Vehicle Information"
                        };
                        resultSections.Add(currentSection);
                        foreach (var row in body.Rows)
                        {
                            if (row.Cells.Length == 1)
                            {
                                // A single-cell row is kept only when it is the body's last row,
                                // and then as a ValueOnly row.
                                if (row == body.Rows.LastOrDefault() && !string.IsNullOrEmpty(row.Cells[0].TextContent))
                                {
                                    currentSection.Rows.Add(new TextValueRow()
                                    {
                                        Value = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(),
                                        Type = RowType.ValueOnly
                                    });
                                }
                            }
                            else if (row.Cells.Length == 2)
                            {
                                currentSection.Rows.Add(new TextValueRow()
                                {
                                    Title = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(),
                                    Value = row.Cells[1].TextContent.RemoveExtraWhiteSpaces()
                                });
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
        /// Makes no request: an empty or whitespace-only number gives InValidRegNoFormatMsg,
        /// anything else ServerErrorMsg, and the sections are null in both cases.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetVehicleInfoFromBalochistan(VerificationInput input)
        {
            List<Section> resultSections = null;
            string errorMsg;
            var userInput = input.regNumber?.Trim();
            if (string.IsNullOrEmpty(userInput))
            {
                errorMsg = InValidRegNoFormatMsg;
            }
            else
            {
                errorMsg = ServerErrorMsg;
            }
            // Gives the async method an awaited step with a short delay.
            await Task.Delay(1);
            return new Tuple<string, IEnumerable<Section>>(errorMsg, resultSections);
        }

        #endregion

        #region VerifyDrivingLicense

        /// <summary>
        /// Without htmlSource, this loads the verification page with AngleSharp's default loader,
        /// fills the input named verifybynumber with the number, submits the first form and parses
        /// the response document; with htmlSource, that markup is parsed directly. Data comes from
        /// the second col-md-12 element: a photo from its first child's first child, then
        /// label/value pairs from list items.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetDrivingLicenseInfoFromPunjab(VerificationInput input)
        {
            List<Section> resultSections = null;
            string errorMsg = null;
            IDocument document = null;
            if (string.IsNullOrEmpty(input.htmlSource))
            {
                var config = Configuration.Default.WithDefaultLoader();
                var address = Utilities.SiteUrl("https://dlims.punjab.gov.pk/verify/");
                var doc = await BrowsingContext.New(config).OpenAsync(address);
                // The page must have a form and a verifybynumber input; otherwise an exception
                // follows and GetDetailInfo reports ServerDownMsg.
                var form = doc.GetElementsByTagName("form")[0] as IHtmlFormElement;
                var nameInput = doc.GetElementsByName("verifybynumber").First() as IHtmlInputElement;
                nameInput.Value = input.regNumber;
                // SubmitAsync sends the form with its current field values, including the one just
                // set, and returns the resulting page.
                document = await form.SubmitAsync();
            }
            else
            {
                document = await BrowsingContext.New(Configuration.Default).OpenAsync(req => req.Content(input.htmlSource));
            }
            if (document != null)
            {
                // Index 1 is used, so at least two col-md-12 elements are required; fewer is
                // treated as a server error rather than a missing record.
                var divs = document.GetElementsByClassName("col-md-12");
                if (divs != null && divs.Count() > 1)
                {
                    var div = divs[1] as IHtmlDivElement;
                    var imgDivs = div.GetElementsByClassName("icons-list");
                    var listDivs = div.GetElementsByClassName("list-unstyled");
                    // Both lists must be present; otherwise the page is taken as having no record.
                    if (imgDivs != null && imgDivs.Count() > 0 && listDivs != null && listDivs.Count() > 0)
                    {
                        resultSections = new List<Section>();
                        Section currentSection = new Section()
                        {
                            Header = "Driving License Information"
                        };
                        resultSections.Add(currentSection);
                        // A photo is added only when that child is an img; its Source becomes an
                        // ImageOnly row placed before the text rows.
                        var img = div.Children?.FirstOrDefault()?.Children?.FirstOrDefault() as IHtmlImageElement;
                        if (img != null)
                        {
                            currentSection.Rows.Add(new TextValueRow()
                            {
                                Value = img.Source,
                                Type = RowType.ImageOnly
                            });
                        }


                        // The first icons-list element is read only if it is a ul.
                        var firstUl = imgDivs[0] as IHtmlUnorderedListElement;
                        if (firstUl != null)
                        {
                            foreach (var li in firstUl.Children)
                            {
                                var li2 = li as IHtmlListItemElement;
                                // ChildNodes counts text nodes too, so an item like
                                // <li><b>Name</b>Value</li> has two nodes and yields Name=Value,
                                // while whitespace between tags adds nodes and causes the item to
                                // be skipped.
                                if (li2.ChildNodes.Count() == 2)
                                {
                                    currentSection.Rows.Add(new TextValueRow()
                                    {
                                        Title = li2.ChildNodes[0].TextContent.RemoveExtraWhiteSpaces(),
                                        Value = li2.ChildNodes[1].TextContent.RemoveExtraWhiteSpaces()
                                    });
                                }
                            }
                        }

                        // The first list-unstyled element is read the same way when it is a ul,
                        // and its rows follow the icons-list rows.
                        var secondUl = listDivs[0] as IHtmlUnorderedListElement;
                        if (secondUl != null)
                        {
                            foreach (var li in secondUl.Children)
                            {
                                var li2 = li as IHtmlListItemElement;
                                if (li2.ChildNodes.Count() == 2)
                                {
                                    currentSection.Rows.Add(new TextValueRow()
                                    {
                                        Title = li2.ChildNodes[0].TextContent.RemoveExtraWhiteSpaces(),
                                        Value = li2.ChildNodes[1].TextContent.RemoveExtraWhiteSpaces()
                                    });
                                }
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
            else
            {
                errorMsg = ServerErrorMsg;
            }
            return new Tuple<string, IEnumerable<Section>>(errorMsg, resultSections);
        }

        /// <summary>
        /// Parses only caller-supplied markup; without htmlSource nothing is requested and
        /// ServerErrorMsg is returned. Each span under a .col-12 element, then each under a
        /// .col-sm-12 element, holds "label: value" text that is split on ':' into one row.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetDrivingLicenseInfoFromSindh(VerificationInput input)
        {
            List<Section> resultSections = null;
            string errorMsg = null;
            IDocument document = null;
            bool isHtmlSource = !string.IsNullOrEmpty(input.htmlSource);
            if (isHtmlSource)
            {
                document = await BrowsingContext.New(Configuration.Default).OpenAsync(req => req.Content(input.htmlSource));
            }
            if (document != null)
            {
                // Both are descendant selectors, so every span anywhere inside those classes is
                // taken, in document order.
                var previewSpan = document.QuerySelectorAll(".col-12 span");
                var dlDataSpan = document.QuerySelectorAll(".col-sm-12 span");
                if (previewSpan != null && previewSpan.Count() > 0)
                {
                    // The first preview span decides whether a record exists. "Name: " splits into
                    // "Name" and " ", so a value of exactly one space means no record, while
                    // "Name: X" passes.
                    if (previewSpan[0].TextContent.Split(':')[1] != " ")
                    {
                        resultSections = new List<Section>();
                        Section currentSection = new Section()
                        {
                            Header = "Driving License Information"
                        };
                        resultSections.Add(currentSection);

                        string[] columns = null;
                        for (int i = 0; i < previewSpan.Count(); i++)
                        {
                            // Only the text before the first colon and the part between the first
                            // and second colons are used. Example: "A: b: c" gives title A and
                            // value b.
                            columns = previewSpan[i].TextContent.Split(':');
                            currentSection.Rows.Add(new TextValueRow
                            {
                                Title = columns[0].RemoveExtraWhiteSpaces(),
                                Value = columns[1].RemoveExtraWhiteSpaces()
                            });
                        }

                        string[] columns2 = null;
                        for (int i = 0; i < dlDataSpan.Count(); i++)
                        {
                            // The licence data spans are split the same way, and their rows follow
                            // the preview rows.
                            columns2 = dlDataSpan[i].TextContent.Split(':');
                            currentSection.Rows.Add(new TextValueRow
                            {
                                Title = columns2[0].RemoveExtraWhiteSpaces(),
                                Value = columns2[1].RemoveExtraWhiteSpaces()
                            });
                        }
                    }
                    else
                    {
                        errorMsg = NoRecordFoundMsg;
                    }
                }
                else
                {
                    // When the supplied markup has no preview spans, both tuple items are null, so
                    // the caller gets neither an error nor sections.
                    if (isHtmlSource)
                    {
                        errorMsg = null;
                    }
                    else
                    {
                        errorMsg = ServerErrorMsg;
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
        /// Without htmlSource, sends the number to one of two result pages and parses the reply;
        /// with htmlSource, parses that markup instead. The first table's two-cell rows become
        /// pairs, and a photo, when found, is appended last.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetDrivingLicenseInfoFromIslamabad(VerificationInput input)
        {
            List<Section> resultSections = null;
            string errorMsg = null;
            IDocument document = null;
            if (string.IsNullOrEmpty(input.htmlSource))
            {
                var handler = new HttpClientHandler();
                using (var httpClient = new HttpClient(handler))
                {
                    HttpResponseMessage response = null;
                    // Two letters followed by exactly seven digits, ending the string (\z also
                    // forbids a trailing newline), is sent as a passport number, e.g. AB1234567;
                    // anything else, such as 12345, goes as cnic. regNumber must be non-null here,
                    // which the empty-input check in GetDetailInfo ensures on that path.
                    if (Regex.IsMatch(input.regNumber, @"^[A-Za-z]{2}[0-9]{7}\z"))
                    {
                        var parameters = new List<KeyValuePair<string, string>>();
                        parameters.Add(new KeyValuePair<string, string>("pass", input.regNumber));
                        var encodedContent = new FormUrlEncodedContent(parameters);
                        // Each branch sets the Referer on a fresh client, so only one value is
                        // ever present.
                        httpClient.DefaultRequestHeaders.Referrer = new Uri("https://ict.islamabadpolice.gov.pk:8081/veri/result_pasport.php");
                        response = await httpClient.PostAsync(new Uri(Utilities.SiteUrl("https://ict.islamabadpolice.gov.pk:8081/veri/result_pasport.php")), encodedContent);
                    }
                    else
                    {
                        var parameters = new List<KeyValuePair<string, string>>();
                        parameters.Add(new KeyValuePair<string, string>("cnic", input.regNumber));
                        var encodedContent = new FormUrlEncodedContent(parameters);
                        httpClient.DefaultRequestHeaders.Referrer = new Uri("https://ict.islamabadpolice.gov.pk:8081/veri/result.php");
                        response = await httpClient.PostAsync(new Uri(Utilities.SiteUrl("https://ict.islamabadpolice.gov.pk:8081/veri/result.php")), encodedContent);
                    }

                    // Shared by both branches; a failure status throws and ends in GetDetailInfo's
                    // catch.
                    response.EnsureSuccessStatusCode();
                    var html = await response.Content.ReadAsStringAsync();
                    document = await BrowsingContext.New(Configuration.Default.WithDefaultLoader()).OpenAsync(m => m.Content(html));
                }
            }
            else
            {
                document = await BrowsingContext.New(Configuration.Default).OpenAsync(req => req.Content(input.htmlSource));
            }
            if (document != null)
            {
                var tables = document.GetElementsByTagName("table");
                if (tables != null && tables.Length > 0)
                {
                    var body = ((IHtmlTableElement)tables[0]).Bodies[0];
                    resultSections = new List<Section>();
                    Section currentSection = new Section()
                    {
                        Header = "Driving License Verification"
                    };
                    resultSections.Add(currentSection);
                    foreach (var row in body.Rows)
                    {
                        // 1 cell usually means table heading, but for Islamabad, it contains error message, so we are skipping this error message row
                        // 2 cells means label and its value
                        if (row.Cells.Length == 2)
                        {
                            currentSection.Rows.Add(new TextValueRow()
                            {
                                Title = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(),
                                Value = row.Cells[1].TextContent.RemoveExtraWhiteSpaces()
                            });
                        }
                    }

                    // The photo is the first child of the second col-md-6 element anywhere in the
                    // document, not inside the table; if that child is not an img, no image row is
                    // added.
                    var img = document.GetElementsByClassName("col-md-6")[1]?.Children?.FirstOrDefault() as IHtmlImageElement;
                    if (img != null)
                    {
                        currentSection.Rows.Add(new TextValueRow()
                        {
                            Value = img.Source,
                            Type = RowType.ImageOnly
                        });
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
        /// Parses only caller-supplied markup. A record exists when the input
        /// ContentPlaceHolder1_Name has a non-empty value; then every
        /// mdl-list__item-primary-content element gives one row, taking the title from child node 0
        /// and the value from child node 2, with the node at index 1 not read.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetDrivingLicenseInfoFromKPK(VerificationInput input)
        {
            List<Section> resultSections = null;
            string errorMsg = null;
            IDocument document = null;
            bool isHtmlSource = !string.IsNullOrEmpty(input.htmlSource);
            if (isHtmlSource)
            {
                document = await BrowsingContext.New(Configuration.Default).OpenAsync(req => req.Content(input.htmlSource));
            }
            if (document != null)
            {
                var divs = document.GetElementsByClassName("mdl-list__item-primary-content");
                var name = document.GetElementById("ContentPlaceHolder1_Name") as IHtmlInputElement;
                if (divs != null)
                {
                    // Only the empty string counts as no record.
                    if (name.Value != "")
                    {
                        resultSections = new List<Section>();
                        Section currentSection = new Section()
                        {
                            Header = "Driving License Information"
                        };
                        resultSections.Add(currentSection);
                        // ChildNodes include text nodes, so each div needs at least three child
                        // nodes of any kind.
                        for (int i = 0; i < divs.Count(); i++)
                        {
                            currentSection.Rows.Add(new TextValueRow()
                            {
                                Title = divs[i].ChildNodes[0].TextContent.RemoveExtraWhiteSpaces(),
                                Value = divs[i].ChildNodes[2].TextContent.RemoveExtraWhiteSpaces()
                            });

                        }
                    }
                    else
                    {
                        errorMsg = NoRecordFoundMsg;
                    }
                }
                else
                {
                    if (isHtmlSource)
                    {
                        errorMsg = null;
                    }
                    else
                    {
                        errorMsg = ServerErrorMsg;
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
        /// Without htmlSource, posts the number as field s and parses the reply; with htmlSource,
        /// parses that markup instead. Extraction matches the Islamabad licence parser: the
        /// two-cell rows of the first table, then the first child of the second col-md-6 element as
        /// a photo.
        /// </summary>
        private static async Task<Tuple<string, IEnumerable<Section>>> GetDrivingLicenseInfoFromBalochistan(VerificationInput input)
        {
            List<Section> resultSections = null;
            string errorMsg = null;
            IDocument document = null;
            if (string.IsNullOrEmpty(input.htmlSource))
            {
                using (var httpClient = new HttpClient())
                {
                    var parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("s", input.regNumber));
                    var encodedContent = new FormUrlEncodedContent(parameters);
                    httpClient.DefaultRequestHeaders.Referrer = new Uri("http://dlvs-balochistan.com/index.php");
                    var response = await httpClient.PostAsync(new Uri(Utilities.SiteUrl("http://dlvs-balochistan.com/index.php")), encodedContent);
                    // A failure status throws here and is reported by GetDetailInfo as
                    // ServerDownMsg.
                    response.EnsureSuccessStatusCode();

                    var html = await response.Content.ReadAsStringAsync();
                    document = await BrowsingContext.New(Configuration.Default.WithDefaultLoader()).OpenAsync(m => m.Content(html));
                }
            }
            else
            {
                document = await BrowsingContext.New(Configuration.Default).OpenAsync(req => req.Content(input.htmlSource));
            }
            if (document != null)
            {
                var tables = document.GetElementsByTagName("table");
                if (tables != null && tables.Length > 0)
                {
                    // Only the first table's first body is read.
                    var body = ((IHtmlTableElement)tables[0]).Bodies[0];
                    resultSections = new List<Section>();
                    Section currentSection = new Section()
                    {
                        Header = "Driving License Verification"
                    };
                    resultSections.Add(currentSection);
                    foreach (var row in body.Rows)
                    {
                        // 2 cells means label and its value, other rows are skipped
                        if (row.Cells.Length == 2)
                        {
                            currentSection.Rows.Add(new TextValueRow()
                            {
                                Title = row.Cells[0].TextContent.RemoveExtraWhiteSpaces(),
                                Value = row.Cells[1].TextContent.RemoveExtraWhiteSpaces()
                            });
                        }
                    }

                    // Same photo lookup as the Islamabad licence parser; it is added after all the
                    // table rows.
                    var img = document.GetElementsByClassName("col-md-6")[1]?.Children?.FirstOrDefault() as IHtmlImageElement;
                    if (img != null)
                    {
                        currentSection.Rows.Add(new TextValueRow()
                        {
                            Value = img.Source,
                            Type = RowType.ImageOnly
                        });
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

        #endregion
    }
}
