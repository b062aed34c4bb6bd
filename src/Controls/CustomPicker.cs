/*
 * A picker whose read-only Image property returns the same fixed resource name for every instance.
 */
using Xamarin.Forms;

namespace CarInfo.Controls
{
    public class CustomPicker : Picker
    {
        public string Image
        {
            get
            {
                return "ic_arrow_drop_down";
            }
        }
    }
}
