/*
 * Drives the running app through AppSession commands and checks three side features: the share
 * text, the About page and the rating prompt. Share, open, alert and store actions appear as "=="
 * blocks in app.Output, not on the screen string that Do returns. The rating test keeps
 * properties.xml in a fresh temporary folder across ten app starts. It reads the start counter and
 * the review flag straight from that file, so the starts must run one after another in the same
 * folder.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CarInfo.Tests
{
    public class ShareAboutRatingTests
    {
        /// <summary>
        /// The fixed text that closes every share, after the shown sections if there are any.
        /// </summary>
        const string AppLine = "Check your car/bike registration details with free #CarInfo app.\nhttps://play.google.com/store/apps/details?id=local.carinfo.host\n";

        [Fact]
        public void ShareSendsTheShownSectionsWithTheAppLineAndStoreLink()
        {
            using var app = new AppSession();
            // Sharing before any lookup sends only the app line.
            app.Do("tap ShareIcon.png");
            Assert.Contains("== Share: CarInfo Application\n" + AppLine + "== end of share", app.Output.ToString());

            // After a lookup, the shared text gives the section header, then each row's title and
            // value joined by a space, then the note line, a blank line and the app line.
            app.Do("pick Gilgit", "type GLT-1", "date 10/05/2018", "tap GO", "tap ShareIcon.png");
            Assert.Contains("== Share: CarInfo Application\n\nVehicle Information\nRegistration No GLT-1\nOwner Name KARIM BAIG\n"
                + "Maker TOYOTA HILUX\nModel 2018\nVehicle is registered in Gilgit.\n\n" + AppLine + "== end of share", app.Output.ToString());
        }

        [Fact]
        public void AboutShowsTheAppAndBackReturnsToTheMainPage()
        {
            using var app = new AppSession();
            // The typed entry is checked again after back, to show the main page keeps its state.
            app.Do("type GLT-1");
            var screen = app.Do("tap CarLogo.png");
            Assert.StartsWith("---- About Us\n", screen);
            Assert.Contains("  CarInfo\n  - Version\n  1.0.0\n", screen);
            Assert.Contains("  [tap www.appmaker.example]\n", screen);
            Assert.Contains("- AngleSharp\n", screen);

            // The link opens through the output channel, and the About page stays on screen.
            screen = app.Do("tap www.appmaker.example");
            Assert.Contains("== Open: http://www.appmaker.example/\n", app.Output.ToString());
            Assert.StartsWith("---- About Us\n", screen);

            screen = app.Do("back");
            Assert.StartsWith("---- MainPage\n", screen);
            Assert.Contains("[entry: GLT-1]", screen);
        }

        /// <summary>
        /// Reads the start counter the app stores in properties.xml. A missing file or key counts
        /// as 0, so a fresh folder gives 0.
        /// </summary>
        static int Starts(string folder)
        {
            var file = Path.Combine(folder, "properties.xml");
            var match = File.Exists(file) ? Regex.Match(File.ReadAllText(file), @"AppOpenedNoOfTimes</Key><Value[^>]*>(\d+)<") : Match.Empty;
            return match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }

        /// <summary>
        /// Starts the app in the folder and waits for it to count the start.
        /// </summary>
        static AppSession Start(string folder)
        {
            var before = Starts(folder);
            var app = new AppSession(folder);
            // Polls up to 100 times at 100 ms each, about ten seconds, until the stored count
            // moves from its earlier value. On timeout the session is returned anyway, and later
            // assertions catch the problem.
            for (var i = 0; i < 100 && Starts(folder) == before; i++)
            {
                Thread.Sleep(100);
            }
            return app;
        }

        [Fact]
        public void EveryFifthStartAsksForARating()
        {
            // A fresh folder makes the counter start from zero.
            var folder = Directory.CreateTempSubdirectory("carinfo-").FullName;
            // Starts one to four each raise the counter by one and show no alert.
            foreach (var start in Enumerable.Range(1, 4))
            {
                using var app = Start(folder);
                Assert.Equal(start, Starts(folder));
                Assert.DoesNotContain("== Alert", app.Output.ToString());
            }
            using (var app = Start(folder))
            {
                // The fifth start shows the rating alert, and answering Rate It opens the store
                // and stores true in the review flag.
                app.Do("answer Rate It");
                Assert.Contains("== Alert: Rate CarInfo App\n", app.Output.ToString());
                Assert.Contains("== Store: opens market://details?id=local.carinfo.host", app.Output.ToString());
            }
            Assert.Contains("DidUserOpenAppPageForReview</Key><Value i:type=\"a:boolean\" xmlns:a=\"http://www.w3.org/2001/XMLSchema\">true<", File.ReadAllText(Path.Combine(folder, "properties.xml")));

            // Starts six to nine stay silent, and the tenth asks again.
            foreach (var start in Enumerable.Range(6, 4))
            {
                using var app = Start(folder);
                Assert.DoesNotContain("== Alert", app.Output.ToString());
            }
            using (var app = Start(folder))
            {
                // Not Now opens no store page, and the flag is stored as false.
                app.Do("answer Not Now");
                Assert.Contains("== Alert: Rate CarInfo App\n", app.Output.ToString());
                Assert.DoesNotContain("== Store", app.Output.ToString());
            }
            Assert.Contains("DidUserOpenAppPageForReview</Key><Value i:type=\"a:boolean\" xmlns:a=\"http://www.w3.org/2001/XMLSchema\">false<", File.ReadAllText(Path.Combine(folder, "properties.xml")));
        }
    }
}
