/*
 * Drives the main page with pick, type, date and tap commands and checks the screen text that Do
 * returns. The first tests check how the mode and region pickers swap the other controls and
 * hints. The rest run lookups that are answered without a web view and check the sections, notes
 * and messages shown. Two tests change process-wide state, the CARINFO_SITES environment variable
 * and the time zone, so their effects reach past the session they run in.
 */
using System;
using System.Threading.Tasks;
using CarInfo.Sites;
using Xunit;

namespace CarInfo.Tests
{
    public class StartAndDirectLookupTests
    {
        [Fact]
        public void StartShowsTheModesAndEachRegionSwapsItsOptions()
        {
            using var app = new AppSession();
            // Host.Screen gives the current screen without running a command, here the start
            // state.
            var screen = app.Host.Screen;
            Assert.Contains("  CarInfo\n", screen);
            Assert.Contains("[Select Mode: Vehicle Registration] (Vehicle Registration | Driving License)", screen);
            Assert.Contains("[Select Region: Punjab] (Punjab | Sindh | KPK | Islamabad | Gilgit)", screen);
            Assert.Contains("(LEM-12A-1234 or LXZ 1234)", screen);
            Assert.Contains("[GO]", screen);

            // For Driving License the region list gains Balochistan and drops Gilgit, and the hint
            // asks for a CNIC.
            screen = app.Do("pick Driving License");
            Assert.Contains("[Select Region: Punjab] (Punjab | Sindh | KPK | Balochistan | Islamabad)", screen);
            Assert.Contains("(CNIC without dashes)", screen);
            // Islamabad licences accept three kinds of number, and licence lookups show no date
            // field.
            screen = app.Do("pick Islamabad");
            Assert.Contains("(CNIC or License or Passport Number)", screen);
            Assert.DoesNotContain("[date", screen);

            // Sindh vehicles get a wheeler-type picker but no district picker.
            screen = app.Do("pick Vehicle Registration", "pick Sindh");
            Assert.Contains("[: Four Wheelers] (Four Wheelers | Two Wheelers)", screen);
            Assert.DoesNotContain("Select District", screen);

            // KPK replaces the wheeler picker with a district picker and a registered-or-temporary
            // picker.
            screen = app.Do("pick KPK");
            Assert.Contains("[Select District: Abbottabad]", screen);
            Assert.Contains("[: Registered] (Registered | Temporary)", screen);
            Assert.DoesNotContain("Wheelers", screen);

            // Islamabad vehicles need a date, which starts as today in dd/MM/yyyy.
            screen = app.Do("pick Islamabad");
            Assert.Contains("Registration Date:", screen);
            Assert.Contains($"[date {DateTime.Now:dd/MM/yyyy}]", screen);
            Assert.DoesNotContain("Select District", screen);
        }

        [Fact]
        public void GoWithoutANumberAsksForIt()
        {
            using var app = new AppSession();
            // GO without a number shows the prompt and never enters the busy state.
            var screen = app.Do("pick KPK", "tap GO");
            Assert.Contains("Please enter registration number and press GO", screen);
            Assert.DoesNotContain("(busy...)", screen);
        }

        [Fact]
        public void KpkVehicleShowsItsSectionsAndTheTaxNote()
        {
            using var app = new AppSession();
            // Commands run in order, each on the screen the previous one left.
            var screen = app.Do("pick KPK", "pick Peshawar", "pick Registered", "type B 9838", "tap GO");
            Assert.Contains("# Vehicle Information\n    Vehicle Details\n    Registration No | B 9838\n    Chassis No | GB3-1023456\n", screen);
            Assert.Contains("    Owner Details\n    Owner Name | BILAL KHAN\n", screen);
            Assert.Contains("    Token tax is paid up to 30-06-2024.\n", screen);

            // Only the registration type changes; the typed number and the district stay, and the
            // Temporary list has no matching record.
            screen = app.Do("pick Temporary", "tap GO");
            Assert.Contains("No Record Found !", screen);
            Assert.DoesNotContain("# Vehicle Information", screen);
        }

        [Fact]
        public void IslamabadVehicleNeedsItsRegistrationDate()
        {
            using var app = new AppSession();
            var screen = app.Do("pick Islamabad", "type idm-9921", "date 21/03/2015", "tap GO");
            Assert.Contains("    Owner Name | ZAINAB HUSSAIN\n", screen);
            Assert.Contains("    Token tax paid up to 30-06-2024.\n", screen);

            // The same number with the next day's date finds nothing, so the date is part of what
            // the lookup matches.
            screen = app.Do("date 22/03/2015", "tap GO");
            Assert.Contains("No Record Found !", screen);
            Assert.DoesNotContain("ZAINAB", screen);
        }

        [Fact]
        public void GilgitVehicleByNumberAndDate()
        {
            using var app = new AppSession();
            var screen = app.Do("pick Gilgit", "type GLT-1", "date 10/05/2018", "tap GO");
            Assert.Contains("# Vehicle Information\n    Registration No | GLT-1\n    Owner Name | KARIM BAIG\n", screen);
            Assert.Contains("    Vehicle is registered in Gilgit.\n", screen);
        }

        [Fact]
        public void BalochistanLicenceShowsItsFieldsAndPhoto()
        {
            using var app = new AppSession();
            var screen = app.Do("pick Driving License", "pick Balochistan", "type 5440012345671", "tap GO");
            Assert.Contains("# Driving License Verification\n    Name | NASEER AHMED\n", screen);
            Assert.Contains("    Valid Up To | 01-09-2027\n    (image)\n", screen);
        }

        [Fact]
        public void IslamabadLicenceByCnicAndByPassport()
        {
            using var app = new AppSession();
            var screen = app.Do("pick Driving License", "pick Islamabad", "type 6110112345671", "tap GO");
            Assert.Contains("    Licence No | ICT-445566\n", screen);
            Assert.Contains("(image)", screen);

            // A passport number typed in lower case comes back upper-cased, and the earlier
            // licence's rows are gone.
            screen = app.Do("type ab1234567", "tap GO");
            Assert.Contains("    Passport No | AB1234567\n", screen);
            Assert.DoesNotContain("ICT-445566", screen);
        }

        [Fact]
        public async Task StoppedSitesGiveServerIsDown()
        {
            // Starting and then disposing a site server leaves an address that nothing listens on.
            var stopped = await SiteServer.StartAsync();
            await stopped.DisposeAsync();
            using var app = new AppSession();
            // This is set after the session starts, so the test relies on the lookup reading it
            // when GO is tapped.
            Environment.SetEnvironmentVariable("CARINFO_SITES", stopped.Address);
            var screen = app.Do("pick Driving License", "pick Balochistan", "type 5440012345671", "tap GO");
            Assert.Contains("Server is down", screen);
        }

        [Fact]
        public void OutsidePakistansTimeZoneTheAppDoesNotAnswer()
        {
            using var app = new AppSession();
            // The zone is process-wide, so the finally block restores the zone the other tests
            // expect.
            AppSession.SetTimeZone("Europe/London");
            try
            {
                var screen = app.Do("pick Gilgit", "type GLT-1", "date 10/05/2018", "tap GO");
                Assert.Contains("Sorry, this feature is not accessible outside Pakistan.", screen);
                Assert.DoesNotContain("KARIM", screen);
            }
            finally
            {
                AppSession.SetTimeZone("Asia/Karachi");
            }
        }
    }
}
