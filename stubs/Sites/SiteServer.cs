// Stand-ins for the ten regional sites that CarInfo calls. Each lives under the path of its own
// host ("/www.kpexcise.gov.pk/mvrecords/getmvr.php"), looks the posted number up in records.json
// and renders its pages in the shape that CarInfo's OnlineVerification and page scripts read.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CarInfo.Sites
{
    public class Record
    {
        public string Number { get; set; }
        public string Date { get; set; }
        public string District { get; set; }
        public string Type { get; set; }
        public int Wheelers { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }
        public List<RecordSection> Sections { get; set; } = new();

        public IEnumerable<List<string>> Fields => Sections.SelectMany(s => s.Fields);
    }

    public class RecordSection
    {
        public string Title { get; set; }
        public List<List<string>> Fields { get; set; } = new();
    }

    public sealed class SiteServer : IAsyncDisposable
    {
        readonly WebApplication _app;
        readonly Dictionary<string, List<Record>> _records;
        readonly ConcurrentDictionary<string, bool> _tokens = new();
        readonly string _photo;

        SiteServer(WebApplication app, string folder)
        {
            _app = app;
            _records = JsonSerializer.Deserialize<Dictionary<string, List<Record>>>(File.ReadAllText(Path.Combine(folder, "records.json")), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            _photo = "data:image/jpg;base64," + Convert.ToBase64String(File.ReadAllBytes(Path.Combine(folder, "photo.jpg")));
        }

        /// <summary>
        /// The base address, such as http://127.0.0.1:5080, that CARINFO_SITES takes.
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// Starts the sites on 127.0.0.1; port 0 takes a free one.
        /// </summary>
        public static async Task<SiteServer> StartAsync(int port = 0)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            var server = new SiteServer(builder.Build(), AppContext.BaseDirectory);
            server.Map();
            await server._app.StartAsync();
            server.Address = server._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            return server;
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        void Map()
        {
            _app.MapGet("/www.mtmis.excise-punjab.gov.pk/", () => PunjabVehicleSearch(""));
            _app.MapPost("/www.mtmis.excise-punjab.gov.pk/", async (HttpRequest request) => PunjabVehicleAnswer(await Pairs(request)));
            _app.MapGet("/www.excise.gos.pk/vehicle/vehicle_search", () => SindhVehicleSearch("", ""));
            _app.MapPost("/www.excise.gos.pk/vehicle/vehicle_search", async (HttpRequest request) => SindhVehicleAnswer(await Pairs(request)));
            _app.MapGet("/www.kpexcise.gov.pk/mvrecords/getmvr.php", (string dname, string dtype, string reg_no) => KpkVehicle(dname, dtype, reg_no));
            _app.MapPost("/58.65.128.82:8080/ovd/API_FOR_VEH_REG_DATA/VEHDATA.php", async (HttpRequest request) =>
            {
                var pairs = await Pairs(request);
                return DatedVehicle("islamabadVehicles", pairs.GetValueOrDefault("registrationNo"), pairs.GetValueOrDefault("registrationDate"), "yyyy-MM-dd");
            });
            _app.MapPost("/gbexcise.gov.pk/detailview.php", async (HttpRequest request) =>
            {
                var pairs = await Pairs(request);
                return DatedVehicle("gilgitVehicles", pairs.GetValueOrDefault("RegistrationNo"), pairs.GetValueOrDefault("RegistrationDate"), "dd.MM.yyyy");
            });
            _app.MapGet("/dlims.punjab.gov.pk/verify/", () => PunjabLicence(null));
            _app.MapPost("/dlims.punjab.gov.pk/verify/", async (HttpRequest request) => PunjabLicence((await Pairs(request)).GetValueOrDefault("verifybynumber") ?? ""));
            _app.MapGet("/dls.gos.pk/online-verification.html", () => SindhLicence(new Dictionary<string, string>()));
            _app.MapPost("/dls.gos.pk/online-verification.html", async (HttpRequest request) => SindhLicence(await Pairs(request)));
            _app.MapGet("/transport.kpdata.gov.pk/", () => KpkLicence(new Dictionary<string, string>()));
            _app.MapPost("/transport.kpdata.gov.pk/", async (HttpRequest request) => KpkLicence(await Pairs(request)));
            _app.MapPost("/dlvs-balochistan.com/index.php", async (HttpRequest request) => LicenceTable("balochistanLicences", (await Pairs(request)).GetValueOrDefault("s")));
            _app.MapPost("/ict.islamabadpolice.gov.pk:8081/veri/result.php", async (HttpRequest request) => LicenceTable("islamabadLicences", (await Pairs(request)).GetValueOrDefault("cnic")));
            _app.MapPost("/ict.islamabadpolice.gov.pk:8081/veri/result_pasport.php", async (HttpRequest request) => LicenceTable("islamabadPassportLicences", (await Pairs(request)).GetValueOrDefault("pass")));
        }

        /// <summary>
        /// The posted form's fields, as a server reads them: none unless the body is a form.
        /// </summary>
        static async Task<Dictionary<string, string>> Pairs(HttpRequest request)
        {
            if (!request.HasFormContentType)
            {
                return new Dictionary<string, string>();
            }
            return (await request.ReadFormAsync()).ToDictionary(p => p.Key, p => p.Value.ToString());
        }

        Record Find(string records, string number, Func<Record, bool> also = null)
        {
            return _records[records].FirstOrDefault(r => string.Equals(r.Number, number?.Trim(), StringComparison.OrdinalIgnoreCase) && (also == null || also(r)));
        }

        static string E(string text) => WebUtility.HtmlEncode(text);

        static IResult Html(string title, string body)
        {
            return Results.Content($"<!DOCTYPE html>\n<html>\n<head>\n  <title>{E(title)}</title>\n</head>\n<body>\n{body}\n</body>\n</html>\n", "text/html; charset=utf-8");
        }

        static string Notice(string text) => string.IsNullOrEmpty(text) ? "" : $"  <div class=\"notice\">{E(text)}</div>\n";

        static string Captcha => "    <label><input type=\"checkbox\" id=\"captcha\" name=\"captcha\" value=\"1\"> I'm not a robot</label>\n";

        static bool Ticked(Dictionary<string, string> pairs) => pairs.GetValueOrDefault("captcha") == "1";

        static string Rows(IEnumerable<List<string>> fields, int indent = 2)
        {
            return string.Concat(fields.Select(f => $"{new string(' ', indent)}<tr>\n{new string(' ', indent + 2)}<td>{E(f[0])}</td>\n{new string(' ', indent + 2)}<td>{E(f[1])}</td>\n{new string(' ', indent)}</tr>\n"));
        }

        static string NoteRow(string note) => note == null ? "" : $"  <tr>\n    <td colspan=\"2\">{E(note)}</td>\n  </tr>\n";

        IResult PunjabVehicleSearch(string notice)
        {
            return Html("MTMIS Punjab",
                "<div id=\"skip-link\"><a href=\"#main-content\">Skip to main content</a></div>\n" +
                "<div id=\"navbar\">Excise, Taxation and Narcotics Control Department, Punjab</div>\n" +
                "<div id=\"block-block-2\">Online services</div>\n" +
                "<ol class=\"breadcrumb\"><li>Home</li><li>MTMIS</li></ol>\n" +
                "<h1 id=\"page-title\">Motor Tax Management Information System</h1>\n" +
                "<div class=\"ent-main-div\">\n" +
                "  <div class=\"ent-info-div\">Enter the vehicle registration number</div>\n" +
                "  <div class=\"ent-textbox-div\">For example LEM-12A-1234</div>\n" +
                Notice(notice) +
                "  <form method=\"post\" action=\"\">\n" +
                "    <input type=\"text\" id=\"vhlno\" name=\"vhlno\" value=\"\">\n" +
                Captcha +
                "    <button type=\"submit\" id=\"search\">Search</button>\n" +
                "  </form>\n" +
                "</div>\n" +
                "<button type=\"button\" class=\"btn btn-info btn-lg\">Help</button>\n" +
                "<div class=\"modal-dialog\">Enter the number as it is written on the plate.</div>\n" +
                "<button type=\"button\" class=\"close\">Close</button>");
        }

        /// <summary>
        /// 2-cell rows are fields; a 1-cell row starts the next section. No record: one 1-cell
        /// row with the site's message.
        /// </summary>
        IResult PunjabVehicleAnswer(Dictionary<string, string> pairs)
        {
            if (!Ticked(pairs))
            {
                return PunjabVehicleSearch("Please tick the captcha before you search.");
            }
            var record = Find("punjabVehicles", pairs.GetValueOrDefault("vhlno"));
            var rows = record == null
                ? "  <tr>\n    <td>No record found against this registration number.</td>\n  </tr>\n"
                : string.Concat(record.Sections.Select((s, i) => (i == 0 ? "" : $"  <tr>\n    <td colspan=\"2\">{E(s.Title)}</td>\n  </tr>\n") + Rows(s.Fields)));
            return Html("MTMIS Punjab", $"<h1 id=\"page-title\">Vehicle Verification</h1>\n<table>\n{rows}</table>");
        }

        IResult SindhVehicleSearch(string answer, string notice)
        {
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = true;
            return Html("Vehicle Search - Excise Sindh",
                "<div class=\"header_bg_full\">Excise, Taxation and Narcotics Control Department, Sindh</div>\n" +
                "<div class=\"menu_bg_full\">Home | Vehicle Search</div>\n" +
                "<div class=\"inner_header mb-3\"><h1>Vehicle Search</h1></div>\n" +
                "<ol class=\"breadcrumb\"><li>Home</li><li>Vehicle Search</li></ol>\n" +
                "<div class=\"block_bg sidebar_height\">Quick links</div>\n" +
                Notice(notice) + answer +
                "<form method=\"post\" action=\"\">\n" +
                $"  <input type=\"hidden\" id=\"_SITE_TOKEN\" name=\"_SITE_TOKEN\" value=\"{token}\">\n" +
                "  <div class=\"col-md-6 select_vehicle\"><label><input type=\"radio\" class=\"wheelers_type\" name=\"wheelers_type\" value=\"1\" checked> Four Wheelers</label></div>\n" +
                "  <div class=\"col-md-6 select_vehicle\"><label><input type=\"radio\" class=\"wheelers_type\" name=\"wheelers_type\" value=\"2\"> Two Wheelers</label></div>\n" +
                "  <div class=\"control-group form-group\"><label for=\"reg_no\">Registration No</label></div>\n" +
                "  <input type=\"text\" id=\"reg_no\" name=\"reg_no\" value=\"\">\n" +
                Captcha +
                "  <button type=\"submit\" id=\"search\">Search</button>\n" +
                "  <button type=\"reset\" id=\"clear_data\">Clear</button>\n" +
                "</form>\n" +
                "<div class=\"footer_bg_full\">Government of Sindh</div>");
        }

        /// <summary>
        /// Answers only a post that carries a token this site issued (each is used once).
        /// </summary>
        IResult SindhVehicleAnswer(Dictionary<string, string> pairs)
        {
            if (!_tokens.TryRemove(pairs.GetValueOrDefault("_SITE_TOKEN") ?? "", out _))
            {
                return SindhVehicleSearch("", "Your session has expired, please search again.");
            }
            var number = pairs.GetValueOrDefault("reg_no");
            var record = Find("sindhVehicles", number, r => r.Wheelers.ToString() == pairs.GetValueOrDefault("wheelers_type"));
            var answer = record == null
                ? $"<div class=\"error_message\">\n  No record found for {E(number)}\n</div>\n"
                : $"<div class=\"veh_det_box1\">\n  <h3>{E(record.Sections[0].Title)}</h3>\n</div>\n" +
                  string.Concat(record.Fields.Select(f => $"<div class=\"veh_det_box\">\n  <h5>{E(f[0])}</h5>\n  <h6>{E(f[1])}</h6>\n</div>\n"));
            return SindhVehicleSearch(answer, "");
        }

        /// <summary>
        /// 1-cell heading rows, fields two to a row (4 cells, the last one 2), then the tax note
        /// after the table. No record: no table.
        /// </summary>
        IResult KpkVehicle(string district, string type, string number)
        {
            var record = Find("kpkVehicles", number, r => r.District == district && r.Type == type);
            if (record == null)
            {
                return Html("KP Excise", "<p>No record found.</p>");
            }
            var rows = new StringBuilder();
            foreach (var section in record.Sections)
            {
                rows.Append($"  <tr>\n    <td colspan=\"4\">{E(section.Title)}</td>\n  </tr>\n");
                foreach (var pair in section.Fields.Chunk(2))
                {
                    rows.Append("  <tr>\n" + string.Concat(pair.Select(f => $"    <td>{E(f[0])}</td>\n    <td>{E(f[1])}</td>\n")) + "  </tr>\n");
                }
            }
            return Html("KP Excise", $"<table>\n{rows}</table>\n<p>{E(record.Note)}</p>");
        }

        /// <summary>
        /// Islamabad and Gilgit: fields and a last 1-cell note row when number and date match.
        /// </summary>
        IResult DatedVehicle(string records, string number, string date, string dateFormat)
        {
            var record = Find(records, number, r => DateTime.ParseExact(r.Date, "yyyy-MM-dd", null).ToString(dateFormat) == date);
            if (record == null)
            {
                return Html("Vehicle Verification", "<p>No record found.</p>");
            }
            return Html("Vehicle Verification", $"<table>\n{Rows(record.Fields)}{NoteRow(record.Note)}</table>");
        }

        /// <summary>
        /// The answer is the second div.col-md-12: the photo first, then the lists, whose items
        /// hold exactly a label element and the value text.
        /// </summary>
        IResult PunjabLicence(string number)
        {
            var heading = "<div class=\"col-md-12\">\n  <h2>Driving License Verification</h2>\n</div>\n";
            var form = "<form method=\"post\" action=\"\">\n  <input type=\"text\" id=\"verifybynumber\" name=\"verifybynumber\" value=\"\">\n  <button type=\"submit\" id=\"submit-btn\">Verify</button>\n</form>";
            if (number == null)
            {
                return Html("DLIMS Punjab", heading + form);
            }
            var record = Find("punjabLicences", number);
            string List(string css, RecordSection section) => $"  <ul class=\"{css}\">\n" + string.Concat(section.Fields.Select(f => $"    <li><strong>{E(f[0])}</strong>{E(f[1])}</li>\n")) + "  </ul>\n";
            var answer = record == null
                ? "  <p>No record found against this CNIC.</p>\n"
                : $"  <div class=\"photo\"><img src=\"{_photo}\" alt=\"photo\"></div>\n" + List("icons-list", record.Sections[0]) + List("list-unstyled", record.Sections[1]);
            return Html("DLIMS Punjab", heading + $"<div class=\"col-md-12\">\n{answer}</div>\n" + form);
        }

        /// <summary>
        /// Answer spans are "Label: value"; no record: the same labels with empty values.
        /// </summary>
        IResult SindhLicence(Dictionary<string, string> pairs)
        {
            var notice = "";
            var answer = "";
            if (pairs.Count > 0 && !Ticked(pairs))
            {
                notice = "Please tick the captcha before you search.";
            }
            else if (pairs.Count > 0)
            {
                var record = Find("sindhLicences", pairs.GetValueOrDefault("inputcnic"));
                var shape = record ?? _records["sindhLicences"][0];
                string Spans(string css, RecordSection section) => $"  <div class=\"{css}\">\n" + string.Concat(section.Fields.Select(f => $"    <span>{E(f[0])}: {(record == null ? "" : E(f[1]))}</span>\n")) + "  </div>\n";
                answer = Spans("col-12", shape.Sections[0]) + Spans("col-sm-12", shape.Sections[1]);
            }
            return Html("Online Verification - Sindh Police DLS",
                "<nav class=\"navbar navbar-default navbar-fixed dark no-background bootsnav\">Sindh Police Driving Licence</nav>\n" +
                "<div class=\"sub-page-banner\">Online Verification</div>\n" +
                "<div class=\"page-header--section text-center\"><h2>Online Verification</h2></div>\n" +
                "<p>Enter your CNIC to verify your driving licence.</p>\n" +
                Notice(notice) +
                "<form method=\"post\" action=\"\">\n" +
                "  <label for=\"inputcnic\">CNIC</label>\n" +
                "  <input type=\"text\" id=\"inputcnic\" name=\"inputcnic\" value=\"\">\n" +
                Captcha +
                "  <button type=\"submit\" id=\"search\">Search</button>\n" +
                "</form>\n" +
                $"<div id=\"grd-data\">\n{answer}</div>\n" +
                "<div class=\"footer-black\">Sindh Police</div>");
        }

        /// <summary>
        /// Posts back to itself; the answer fills ContentPlaceHolder1_Name and lists "Label&lt;br&gt;Value"
        /// items. No record: the name stays empty.
        /// </summary>
        IResult KpkLicence(Dictionary<string, string> pairs)
        {
            var notice = "";
            Record record = null;
            if (pairs.Count > 0 && !Ticked(pairs))
            {
                notice = "Please tick the captcha before you search.";
            }
            else if (pairs.Count > 0)
            {
                record = Find("kpkLicences", pairs.GetValueOrDefault("ContentPlaceHolder1_searchTXT"));
            }
            var items = record == null ? "" : string.Concat(record.Fields.Select(f => $"    <li><span class=\"mdl-list__item-primary-content\">{E(f[0])}<br>{E(f[1])}</span></li>\n"));
            return Html("Driving Licence Verification - KP Transport",
                "<header class=\"mdl-layout__header mdl-layout__header--waterfall site-header\">KP Transport</header>\n" +
                "<div class=\"mdl-card__title\">Driving Licence Verification</div>\n" +
                "<div id=\"sectionData\">Enter your CNIC or licence number.</div>\n" +
                "<div id=\"ContentPlaceHolder1_infoTXT\">Verification is free of charge.</div>\n" +
                "<div id=\"ContentPlaceHolder1_infoTXT1\"></div>\n" +
                Notice(notice) +
                "<form method=\"post\" action=\"\">\n" +
                "  <div class=\"mdl-textfield mdl-js-textfield mdl-textfield--floating-label is-upgraded\"><label for=\"ContentPlaceHolder1_searchTXT\">CNIC or License Number</label></div>\n" +
                "  <input type=\"text\" id=\"ContentPlaceHolder1_searchTXT\" name=\"ContentPlaceHolder1_searchTXT\" value=\"\">\n" +
                Captcha +
                "  <input type=\"submit\" id=\"ContentPlaceHolder1_searchBTN\" value=\"Search\">\n" +
                "</form>\n" +
                "<div id=\"sectionData3\">\n" +
                $"  <input type=\"text\" id=\"ContentPlaceHolder1_Name\" value=\"{E(record?.Name)}\" readonly>\n" +
                $"  <ul>\n{items}  </ul>\n" +
                "</div>\n" +
                "<footer class=\"mdl-mini-footer\">Transport Department, Khyber Pakhtunkhwa</footer>");
        }

        /// <summary>
        /// Balochistan and Islamabad: a table of fields, then two div.col-md-6, the second's first
        /// child the photo. No record: no table.
        /// </summary>
        IResult LicenceTable(string records, string number)
        {
            var record = Find(records, number);
            if (record == null)
            {
                return Html("Driving Licence Verification", "<p>No record found.</p>");
            }
            return Html("Driving Licence Verification",
                $"<table>\n{Rows(record.Fields)}</table>\n" +
                "<div class=\"col-md-6\">\n  <p>Licence holder</p>\n</div>\n" +
                $"<div class=\"col-md-6\"><img src=\"{_photo}\" alt=\"photo\"></div>");
        }
    }
}
