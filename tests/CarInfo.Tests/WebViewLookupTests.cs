/*
 * Each test checks three things: which page fields the app fills before the user acts, that the
 * web view is gone once the answer page has been read, and what a no-record or bad-number case
 * shows. The screen lists the web view's fields as "|" lines, such as a text field's id and value
 * or a radio's value and checked state. Tick and Search do by hand what the user would do: they
 * tick the captcha box and press the page's search button. KPK licences spell out their own button
 * id.
 */
using Xunit;

namespace CarInfo.Tests
{
    /// <summary>
    /// The lookups that go through the site's page in the web view: the user ticks the captcha
    /// and presses search with "web" commands.
    /// </summary>
    public class WebViewLookupTests
    {
        /// <summary>
        /// Both scripts find elements by id in the page shown, and the KPK licence page uses a
        /// different search button id.
        /// </summary>
        const string Tick = "web document.getElementById('captcha').checked = true";
        const string Search = "web document.getElementById('search').click()";

        [Fact]
        public void PunjabVehicleFillsTheNumberAndReadsTheAnsweredPage()
        {
            using var app = new AppSession();
            // GO puts the number into the page's vhlno field and shows the captcha prompt, and the
            // page stays open until search is pressed.
            var screen = app.Do("type LEM-12A-1234", "tap GO");
            Assert.Contains("Please satisfy reCaptcha and then press search button", screen);
            Assert.Contains("| text vhlno = LEM-12A-1234", screen);

            // Once the answer page loads, the app reads it into sections and closes the web view.
            screen = app.Do(Tick, Search);
            Assert.DoesNotContain("web view:", screen);
            Assert.Contains("# Vehicle Information\n    Registration No | LEM-12A-1234\n", screen);
            Assert.Contains("# Owner Information\n    Owner Name | AHMED RAZA\n", screen);

            // A number with no record shows the site's message and no sections.
            screen = app.Do("type LEM-99", "tap GO", Tick, Search);
            Assert.Contains("No record found against this registration number.", screen);
            Assert.DoesNotContain("# Vehicle Information", screen);
        }

        [Fact]
        public void SindhVehiclePostsAgainWithTheAnswerPagesToken()
        {
            using var app = new AppSession();
            var screen = app.Do("pick Sindh", "pick Two Wheelers", "type KDA-4521", "tap GO");
            // The Two Wheelers pick sets the page's radio to value 2 and checks it.
            Assert.Contains("| radio wheelers_type = 2 (checked)", screen);
            Assert.Contains("| text reg_no = KDA-4521", screen);

            screen = app.Do(Tick, Search);
            Assert.DoesNotContain("web view:", screen);
            Assert.Contains("# Vehicle Information\n    Vehicle Details\n    Registration No | KDA-4521\n", screen);
            Assert.Contains("    Maker | HONDA CD 70\n", screen);

            // The same number under Four Wheelers gives the site's no-record text.
            screen = app.Do("pick Four Wheelers", "tap GO", Tick, Search);
            Assert.Contains("No record found for KDA-4521", screen);
        }

        [Fact]
        public void SindhVehicleReadsThePageWhenTheWebViewIsClosed()
        {
            using var app = new AppSession();
            // Closing with X still reads the page that is loaded, so the owner rows appear without
            // a captcha or search.
            var screen = app.Do("pick Sindh", "type AAA-123", "tap GO", "tap X");
            Assert.DoesNotContain("web view:", screen);
            Assert.Contains("    Owner Name | FAHAD ALI\n", screen);
        }

        [Fact]
        public void PunjabLicenceIsBrowsedSilently()
        {
            using var app = new AppSession();
            // Punjab licences never show a web view, and the answer appears straight after GO.
            var screen = app.Do("pick Driving License", "type 3520212345671", "tap GO");
            Assert.DoesNotContain("web view:", screen);
            Assert.Contains("# Driving License Information\n    (image)\n    Name | AHMED RAZA\n", screen);
            Assert.Contains("    Licence No | LHR-123456\n", screen);
        }

        [Fact]
        public void SindhLicenceFillsTheCnicWithDashes()
        {
            using var app = new AppSession();
            var screen = app.Do("pick Driving License", "pick Sindh", "type 4210112345671", "tap GO");
            // The 13-digit CNIC is filled as 5-7-1 groups with dashes, so 4210112345671 becomes
            // 42101-1234567-1.
            Assert.Contains("| text inputcnic = 42101-1234567-1", screen);

            screen = app.Do(Tick, Search);
            Assert.DoesNotContain("web view:", screen);
            Assert.Contains("# Driving License Information\n    Name | FAHAD ALI\n", screen);
            Assert.Contains("    Expiry Date | 04-01-2024\n", screen);

            // A five-digit number gives the error text and opens no web view.
            screen = app.Do("type 42101", "tap GO");
            Assert.Contains("Issue in site", screen);
            Assert.DoesNotContain("web view:", screen);
        }

        [Fact]
        public void SindhLicencePageClosedWithXOpensAgainOnGo()
        {
            using var app = new AppSession();
            // Closing with X before searching gives no answer, and the main page returns with the
            // number still typed.
            var screen = app.Do("pick Driving License", "pick Sindh", "type 4210112345671", "tap GO", Tick, "tap X");
            Assert.DoesNotContain("web view:", screen);
            Assert.Contains("  [entry: 4210112345671]\n  [GO]\n", screen);

            // GO opens the page again and fills in the dashed CNIC again.
            screen = app.Do("tap GO");
            Assert.Contains("| text inputcnic = 42101-1234567-1", screen);

            screen = app.Do(Tick, Search);
            Assert.Contains("    Licence No | KHI-778899\n", screen);
        }

        [Fact]
        public void KpkLicenceReadsTheAnswerOrSaysNoRecord()
        {
            using var app = new AppSession();
            var screen = app.Do("pick Driving License", "pick KPK", "type 1730112345671", "tap GO");
            // KPK fills the number exactly as typed, without dashes.
            Assert.Contains("| text ContentPlaceHolder1_searchTXT = 1730112345671", screen);
            Assert.Contains("| [button ContentPlaceHolder1_searchBTN: Search]", screen);

            screen = app.Do(Tick, "web document.getElementById('ContentPlaceHolder1_searchBTN').click()");
            Assert.Contains("# Driving License Information\n    Licence No | PSH-556677\n    Father Name | GUL KHAN\n", screen);

            // An unknown CNIC gives the no-record message and clears the earlier licence from the
            // screen.
            screen = app.Do("type 1730199999999", "tap GO", Tick, "web document.getElementById('ContentPlaceHolder1_searchBTN').click()");
            Assert.Contains("No Record Found !", screen);
            Assert.DoesNotContain("PSH-556677", screen);
        }
    }
}
