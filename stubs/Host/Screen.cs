// Part of the stand-in host: the phone's screen as text. It prints the shown page's title and
// each visible element in order, and finds the visible elements that the commands act on.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CarInfo.Controls;
using Xamarin.Forms;

namespace CarInfo.Host
{
    static class Screen
    {
        /// <summary>
        /// The page's title view first, then its content; invisible elements are skipped with
        /// what they hold.
        /// </summary>
        public static IEnumerable<Element> VisibleElements(Page page) => Elements(page, true);

        public static IEnumerable<Element> Elements(Page page, bool visibleOnly)
        {
            var roots = new List<Element>();
            var titleView = NavigationPage.GetTitleView(page);
            if (titleView != null)
            {
                roots.Add(titleView);
            }
            roots.Add(page);
            return roots.SelectMany(root => Walk(root, visibleOnly));
        }

        static IEnumerable<Element> Walk(Element element, bool visibleOnly)
        {
            if (visibleOnly && element is VisualElement visual && !visual.IsVisible)
            {
                yield break;
            }
            yield return element;
            // A table view's cells are not walked, so no command can reach them; Render prints
            // them from the table instead.
            if (element is TableView)
            {
                yield break;
            }
            foreach (var child in ((IElementController)element).LogicalChildren.SelectMany(child => Walk(child, visibleOnly)))
            {
                yield return child;
            }
        }

        public static string Render(Page page, IDictionary<WebView, WebViewEngine> webViews)
        {
            var text = new StringBuilder();
            text.AppendLine($"---- {(string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title)}");
            // Only the element kinds below add a line; any other, such as an Image without a tap
            // or a Label with no text, leaves nothing on the screen text.
            foreach (var element in VisibleElements(page))
            {
                switch (element)
                {
                    case Label label when HasTap(label):
                        text.AppendLine($"  [tap {label.Text}]");
                        break;
                    case Label label when !string.IsNullOrEmpty(label.Text):
                        text.AppendLine($"  {label.Text}");
                        break;
                    case Image image when HasTap(image):
                        text.AppendLine($"  [tap {SourceName(image)}]");
                        break;
                    case Picker picker:
                        text.AppendLine($"  [{picker.Title}: {picker.SelectedItem switch { null => "", _ => picker.Items[picker.SelectedIndex] }}] ({string.Join(" | ", picker.Items)})");
                        break;
                    case DatePicker datePicker:
                        text.AppendLine($"  [date {datePicker.Date.ToString(datePicker.Format)}]");
                        break;
                    case Entry entry:
                        text.AppendLine(string.IsNullOrEmpty(entry.Text) ? $"  [entry: ({entry.Placeholder})]" : $"  [entry: {entry.Text}]");
                        break;
                    case Button button:
                        text.AppendLine($"  [{button.Text}]");
                        break;
                    case ActivityIndicator indicator when indicator.IsRunning:
                        text.AppendLine("  (busy...)");
                        break;
                    case TableView table:
                        foreach (var section in table.Root)
                        {
                            text.AppendLine($"  # {section.Title}");
                            foreach (var cell in section.OfType<ViewCell>())
                            {
                                var parts = ((Layout<View>)cell.View).Children.Select(view => view is Image ? "(image)" : ((Label)view).Text);
                                text.AppendLine($"    {string.Join(" | ", parts)}");
                            }
                        }
                        break;
                    case AdMobView ad:
                        text.AppendLine($"  (ad banner {ad.AdUnitId})");
                        break;
                    case WebView webView when webViews.TryGetValue(webView, out var engine):
                        text.Append(engine.Describe());
                        break;
                }
            }
            return text.ToString();
        }

        public static bool HasTap(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        public static string SourceName(Image image) => (image.Source as FileImageSource)?.File;
    }
}
