/*
 * A table view that adds a bindable GroupHeaderColor property, white by default, stored through
 * the bindable-property system so XAML or bindings can set it.
 */
using Xamarin.Forms;

namespace CarInfo.Controls
{
    public class CustomTableView : TableView
    {
        public static readonly BindableProperty GroupHeaderColorProperty =
            BindableProperty.Create(
                                    "GroupHeaderColor", typeof(Color),
                                    typeof(CustomTableView),
                                    Color.White);

        public Color GroupHeaderColor
        {
            get { return (Color)GetValue(GroupHeaderColorProperty); }
            set { SetValue(GroupHeaderColorProperty, value); }
        }
    }
}
