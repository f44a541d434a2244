/*
 * Shows the diagnostics page, backed by a DiagnosticsViewModel, with a help toolbar button that
 * explains the scale calibration sliders. When the page disappears, the view model applies its
 * calibration to App.currentDeviceBeingReviewed.
 */
using System;
using Xamarin.Forms;

namespace NorvoLor
{
    public partial class Diagnostics : ContentPage
    {
        DiagnosticsViewModel _viewModel;

        public Diagnostics()
        {
            InitializeComponent();

            // A fresh view model is made for each page instance, and this same object later
            // receives UpdateCalibration.
            _viewModel = new DiagnosticsViewModel ();
            BindingContext = _viewModel;

            var toolbarItem_Question = new ToolbarItem
            {
                Icon = "question5.png" ,
            };
            // The handler awaits the alert, so the page stays usable while the message is shown.
            toolbarItem_Question.Clicked += async (s, e) =>
            {
                await DisplayAlert("Calibrate Scale", "You can adjust the scale factor and temperature compensation using the" +
                    " sliders at the bottom of this screen.\n\nTypically the scale factor is set to 2.0 " +
                    "because the NorvoLor scale is only supporting 1/2 of the hive weight.\n\n" +
                    "We suggest that you read the scale factor & temperature compensation section in the manual for more complete information","OK");
            };
            ToolbarItems.Add(toolbarItem_Question);
        }

        /// <summary>
        /// The method is async void because it overrides a void method, but it awaits nothing; the
        /// calibration update runs after the base call finishes.
        /// </summary>
        protected async override void OnDisappearing()
        {
            base.OnDisappearing();
            _viewModel.UpdateCalibration(App.currentDeviceBeingReviewed);
        }
    }
}
