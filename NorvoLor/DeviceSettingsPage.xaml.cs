/*
 * Shows device settings bound to a new DeviceSettingsViewModel, offers a help button, and opens
 * the edit-data or diagnostics page when the view model sends the matching message. Two flags mark
 * that the page is being hidden only because one of those pages was pushed on top. In that case
 * OnDisappearing keeps the subscriptions so the messages still work on return; otherwise it saves
 * the device and unsubscribes.
 */
using System;
using System.Linq;

using Xamarin.Forms;

namespace NorvoLor
{
    public partial class DeviceSettingsPage : ContentPage
    {
        private readonly DeviceSettingsViewModel viewModel;
        /// <summary>
        /// Set just before Diagnostics is pushed, so that the resulting OnDisappearing is not
        /// treated as leaving the page.
        /// </summary>
        private bool goingToScaleCal = false;
        private bool goingToEditData = false;

        public DeviceSettingsPage()
        {
            InitializeComponent();

            viewModel = new DeviceSettingsViewModel();
            BindingContext = viewModel;

            var helpItem = new ToolbarItem()
            {
                Icon = "question5.png" 
            };

            helpItem.Clicked += async (sender, e) =>
            {
                await DisplayAlert("Device Help", "SHOW/HIDE this device from the main list" +
                    "\n\nSAMPLE DURATION duration may be 60, 15, or 5 minutes" +
                    "\n\nVIEW the data as text" +
                    "\n\nE-MAIL HbH (hour by hour) DATA to yourself or others." +
                    "\n\nREBUILD GRAPH DATA will run a process to remove duplicate data. Try this if your graph load times become very long." +
                    "\n\nFULL CLOUD SYNC will send any missing data to your account at hivedata.example" +
                    "\n\nDEVICE DIAGNOSTICS allows you test connections and to adjust the NorvoLor-W scale factor and temperature compensation", 
                    "OK");
            };
            this.ToolbarItems.Add(helpItem);

            // The sender and argument types here must match the Unsubscribe calls below, or those
            // calls will not remove this handler; the address argument is ignored.
            MessagingCenter.Subscribe(this, "EditData", async (DeviceSettingsViewModel hlc, string addr) =>
            {
                goingToEditData = true;
                await Navigation.PushAsync(new EditData());
            });

            MessagingCenter.Subscribe(this, "Diagnostics", async (DeviceSettingsViewModel hlc, string addr) =>
            {
                goingToScaleCal = true;
                await Navigation.PushAsync(new Diagnostics());
            });

        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();

            if (!goingToScaleCal && !goingToEditData)
            {
                viewModel.UpdateNorvoLorDevice(App.currentDeviceBeingReviewed);

                MessagingCenter.Unsubscribe<DeviceSettingsViewModel, string>(this, "EditData");
                MessagingCenter.Unsubscribe<DeviceSettingsViewModel, string>(this, "Diagnostics");
            }
            // Cleared every time, so the next disappearance after returning from a child page is
            // judged afresh.
            goingToEditData = false;
            goingToScaleCal = false;
        }
	}
}
