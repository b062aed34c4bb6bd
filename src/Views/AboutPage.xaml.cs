/*
 * Backs a Xamarin.Forms page whose layout is defined in paired XAML.
 */
using System;
using Xamarin.Forms;

namespace CarInfo.Views
{
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            // Must run before any named XAML elements are used.
            InitializeComponent();
        }

        void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
           
        }
    }
}
