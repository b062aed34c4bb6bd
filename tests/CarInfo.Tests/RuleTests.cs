/*
 * Tests the pieces beneath the lookups directly, without driving the app's screens. It covers the
 * factory that turns a Section into a TableSection of ViewCells, the attached property that
 * rebuilds a TableView's root, the whitespace cleaner, the bool inverter and the message
 * OnlineVerification.GetDetailInfo picks for several page shapes. Tests that build Xamarin.Forms
 * views open an AppSession first, and the using declaration disposes it when the test ends. Read
 * sets the time zone before every GetDetailInfo call, because a different zone changes the answer,
 * as the time-zone test in StartAndDirectLookupTests shows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CarInfo.Converters;
using CarInfo.Extensions;
using CarInfo.Models;
using CarInfo.Utils;
using Xamarin.Forms;
using Xunit;

namespace CarInfo.Tests
{
    /// <summary>
    /// The rules that the lookups rest on: how sections become table cells, how the table is
    /// refilled, how site text is cleaned and which message a page gives.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// A row type the factory does not handle, so it gets no cell.
        /// </summary>
        class OtherRow : ISectionRow
        {
        }

        [Fact]
        public void SectionsFactoryMakesACellForEachTextValueRowByItsType()
        {
            using var app = new AppSession();
            var section = new Section { Header = "Owner" };
            section.Rows.Add(new TextValueRow { Title = "Heading", Type = RowType.TitleOnly });
            section.Rows.Add(new TextValueRow { Title = "Name", Value = "Ali" });
            section.Rows.Add(new OtherRow());
            section.Rows.Add(new TextValueRow { Value = "Paid", Type = RowType.ValueOnly });
            section.Rows.Add(new TextValueRow { Value = "data:image/jpg;base64,AAAA", Type = RowType.ImageOnly });
            // A RowType value outside the named ones still gets a cell, but that cell is an empty
            // grid with no children and no column definitions.
            section.Rows.Add(new TextValueRow { Type = (RowType)9 });

            var tableSection = SectionsFactory.CreateSection(section);
            Assert.Equal("Owner", tableSection.Title);
            var grids = tableSection.Cast<ViewCell>().Select(cell => (Grid)cell.View).ToList();
            // Six rows go in and five grids come out, because only the OtherRow is skipped.
            Assert.Equal(5, grids.Count);

            var title = (Label)grids[0].Children.Single();
            Assert.Equal(("Heading", FontAttributes.Bold, TextAlignment.Center, 16d), (title.Text, title.FontAttributes, title.HorizontalTextAlignment, title.FontSize));
            // A title-and-value row uses two columns with widths 2 and 3, and its value label is
            // placed in column 1.
            Assert.Equal(new[] { 2d, 3d }, grids[1].ColumnDefinitions.Select(c => c.Width.Value));
            Assert.Equal(new[] { "Name", "Ali" }, grids[1].Children.Cast<Label>().Select(l => l.Text));
            Assert.Equal(1, Grid.GetColumn(grids[1].Children[1]));
            var value = (Label)grids[2].Children.Single();
            Assert.Equal(("Paid", FontAttributes.None), (value.Text, value.FontAttributes));
            // Every text row asks for height 45 and the image row for 200, and the empty cell for
            // the unknown type also asks for 45.
            Assert.Equal(new[] { 45d, 45d, 45d, 200d, 45d }, grids.Select(g => g.HeightRequest));
            Assert.IsType<Image>(grids[3].Children.Single());
            Assert.Empty(grids[4].Children);
            Assert.Empty(grids[4].ColumnDefinitions);
        }

        [Fact]
        public void NewSectionsReplaceTheTableAndNullLeavesItEmpty()
        {
            using var app = new AppSession();
            var table = new TableView();
            // Setting the attached property builds table.Root from the list, with one TableSection
            // per Section titled by its Header.
            table.SetValue(DynamicTableSections.SectionsProperty, new List<Section> { new Section { Header = "A" }, new Section { Header = "B" } });
            Assert.Equal(new[] { "A", "B" }, table.Root.Select(s => s.Title));
            // A second list replaces the first rather than adding to it, so only C remains.
            table.SetValue(DynamicTableSections.SectionsProperty, new List<Section> { new Section { Header = "C" } });
            Assert.Equal(new[] { "C" }, table.Root.Select(s => s.Title));
            // A null list empties the root.
            table.SetValue(DynamicTableSections.SectionsProperty, null);
            Assert.Empty(table.Root);
        }

        [Fact]
        public void RemoveExtraWhiteSpacesDropsEscapedBreaksAndRunsOfSpaces()
        {
            // The input holds literal backslash-n and backslash-t pairs, not control characters.
            // These are removed, runs of spaces shrink to one and both ends are trimmed.
            Assert.Equal("Owner Name: Ali Khan", "\\n   Owner Name:\\t\\tAli        Khan  \\n".RemoveExtraWhiteSpaces());
            Assert.Null(((string)null).RemoveExtraWhiteSpaces());
        }

        [Fact]
        public void InvertBoolInvertsBothWays()
        {
            var converter = new InvertBoolConverter();
            Assert.Equal(false, converter.Convert(true, typeof(bool), null, null));
            Assert.Equal(true, converter.ConvertBack(false, typeof(bool), null, null));
        }

        /// <summary>
        /// Wraps the arguments in a VerificationInput. Item1 of the result is a message and Item2
        /// the parsed sections. The number defaults to a non-empty value, so only the first case
        /// below trips the empty-number check.
        /// </summary>
        static Task<System.Tuple<string, IEnumerable<Section>>> Read(VerificationType mode, TerritoryRegion region, string html, string number = "X-1")
        {
            AppSession.SetTimeZone("Asia/Karachi");
            return OnlineVerification.GetDetailInfo(new VerificationInput
            {
                verificationMode = new VerificationMode { Type = mode },
                hub = new Hub { Region = region },
                regNumber = number,
                htmlSource = html
            });
        }

        [Fact]
        public async Task EachPageGivesItsMessage()
        {
            // The empty number is caught before the HTML is looked at.
            Assert.Equal(OnlineVerification.EnterRegNoMsg, (await Read(VerificationType.Vehicle, TerritoryRegion.Punjab, "<p></p>", "")).Item1);

            // A Punjab vehicle page with no table gives the server error and no sections.
            var noTable = await Read(VerificationType.Vehicle, TerritoryRegion.Punjab, "<p>Please tick the captcha</p>");
            Assert.Equal((OnlineVerification.ServerErrorMsg, null), (noTable.Item1, noTable.Item2));

            // A one-cell table counts as the site's own message, returned cleaned and with no
            // sections.
            var siteMessage = await Read(VerificationType.Vehicle, TerritoryRegion.Punjab, "<table><tr><td>\\n  Invalid number  </td></tr></table>");
            Assert.Equal(("Invalid number", null), (siteMessage.Item1, siteMessage.Item2));

            // A Sindh licence page that still shows the CNIC input is the search form, not an
            // answer, so both parts are null.
            var searchPage = await Read(VerificationType.DrivingLicense, TerritoryRegion.Sindh, "<form><input id=\"inputcnic\"></form>");
            Assert.Equal((null, null), (searchPage.Item1, searchPage.Item2));

            // A result block whose labels carry no values counts as no record.
            var emptyValues = await Read(VerificationType.DrivingLicense, TerritoryRegion.Sindh, "<div class=\"col-12\"><span>Name: </span></div>");
            Assert.Equal(OnlineVerification.NoRecordFoundMsg, emptyValues.Item1);
        }
    }
}
