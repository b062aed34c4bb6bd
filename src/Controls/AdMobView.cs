/*
 * A view that carries an ad unit identifier as a bindable string property, empty by default, for a
 * platform renderer to read.
 */
using Xamarin.Forms;

namespace CarInfo.Controls
{
    public class AdMobView : View
    {
        public static readonly BindableProperty AdUnitIdProperty =
            BindableProperty.Create(
                "AdUnitId",
                typeof(string),
                typeof(AdMobView),
                string.Empty);

		public string AdUnitId
		{
			get { return (string) GetValue(AdUnitIdProperty); }
			set { SetValue(AdUnitIdProperty, value); }
		}
	}
}
