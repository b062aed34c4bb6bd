/*
 * Converts Section models into Xamarin.Forms TableSections for DynamicTableSections. CreateSection
 * keeps the header and turns each TextValueRow into a ViewCell holding a white grid; rows of any
 * other ISectionRow type are dropped. GetTextValueRow chooses the layout from RowType: a centered
 * bold title, a centered value, a bold title and a value side by side in a 2:3 split, or an image
 * decoded from base64.
 */
using System;
using Xamarin.Forms;
using CarInfo.Models;
using System.IO;

namespace CarInfo.Utils
{
    public static class SectionsFactory
    {
        public static TableSection CreateSection(Section section)
        {
            var tableSection = new TableSection(section.Header);
            foreach (var row in section.Rows)
            {
                // Rows that are not TextValueRow are skipped silently, so a section can end up
                // with fewer cells than rows, or none.
                if (row is TextValueRow)
                {
                    tableSection.Add(GetTextValueRow(row as TextValueRow));
                }
            }
            return tableSection;
        }

        static Cell GetTextValueRow(TextValueRow row)
        {
            // Each cell starts 45 units tall with 15 units of horizontal padding; only ImageOnly
            // raises the height.
            var grid = new Grid { BackgroundColor = Color.White, Padding = new Thickness(15, 0), HeightRequest = 45 };
            if (row.Type == RowType.TitleOnly)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                Label titleLabel = new Label { Text = row.Title, FontAttributes = FontAttributes.Bold, TextColor = Color.Black, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center };
                // Font sizes are set only on iOS and Android; other platforms keep the default
                // label size.
                if(Device.RuntimePlatform == Device.iOS)
                {
                    titleLabel.FontSize = 14;
                }
                else if (Device.RuntimePlatform == Device.Android)
                {
                    titleLabel.FontSize = 16;
                }

                grid.Children.Add(titleLabel, 0, 0);
            }
            else if (row.Type == RowType.ValueOnly)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                Label valueLabel = new Label { Text = row.Value, TextColor = Color.Black, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center };
                if (Device.RuntimePlatform == Device.iOS)
                {
                    valueLabel.FontSize = 14;
                }
                else if (Device.RuntimePlatform == Device.Android)
                {
                    valueLabel.FontSize = 16;
                }

                grid.Children.Add(valueLabel, 0, 0);
            }
            else if (row.Type == RowType.TitleAndValue)
            {
                // The width left after padding and column spacing is divided 2:3; for example 250
                // units gives 100 to the title and 150 to the value.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
                Label titleLabel = new Label { Text = row.Title, FontAttributes = FontAttributes.Bold, TextColor = Color.Black, VerticalTextAlignment = TextAlignment.Center };
                Label valueLabel = new Label { Text = row.Value, TextColor = Color.Black, VerticalTextAlignment = TextAlignment.Center };
                if (Device.RuntimePlatform == Device.iOS)
                {
                    titleLabel.FontSize = 14;
                    valueLabel.FontSize = 14;
                }
                else if (Device.RuntimePlatform == Device.Android)
                {
                    titleLabel.FontSize = 16;
                    valueLabel.FontSize = 16;
                }

                // Title goes in column 0 and value in column 1 of the single row.
                grid.Children.Add(titleLabel, 0, 0);
                grid.Children.Add(valueLabel, 1, 0);
            }
            else if (row.Type == RowType.ImageOnly)
            {
                grid.HeightRequest = 200;
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                // Only that exact jpg prefix is removed, and the rest must be plain base64; a null
                // Value throws here, at the Replace call.
                var imageBase64Data = row.Value.Replace("data:image/jpg;base64,", "");
                // The stream factory runs when the image loads, not here, so a base64 decoding
                // error surfaces at display time, and each load decodes the string again into a
                // new stream.
                var imageView = new Image
                {
                    Source = ImageSource.FromStream(
                                () => new MemoryStream(System.Convert.FromBase64String(imageBase64Data)))
                };
                grid.Children.Add(imageView, 0, 0);
            }

            // A new TextValueRow is TitleAndValue by default, the enum's zero value; a Type
            // outside the four cases yields an empty 45-unit cell.
            return new ViewCell { View = grid };
        }
    }
}
