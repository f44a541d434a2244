/*
 * Shows one reading's graph page, with HiveDetailViewModel as binding context doing the data work.
 * A single flag, GoingToChildPage, separates leaving for a child page (tags or device settings)
 * from leaving for good. It is set before each push and read in OnDisappearing to decide whether
 * the view model's event handlers are dropped. OnAppearing clears it after replotting. While
 * visible, the page keeps the Android screen awake.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using OxyPlot;
using OxyPlot.Xamarin.Forms;
using OxyPlot.Series;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PCLStorage;
using Plugin.Messaging;
using Plugin.Permissions;
using Xamarin.Forms.StyleSheets;

namespace NorvoLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GraphPage : ContentPage
    {
        /// <summary>
        /// True from just before a child page is pushed until the page reappears. While true,
        /// disappearing keeps the view model's handlers registered.
        /// </summary>
        bool GoingToChildPage = false;
        readonly HiveDetailViewModel viewModel;
        public GraphPage(NorvoLorReading bmr)
        {
            InitializeComponent();
            
            BindingContext = viewModel = new HiveDetailViewModel(bmr, this);
            var infoButton = new ToolbarItem { Icon = "question5.png" };
            infoButton.Clicked += async (sender, e) =>
            {
                await DisplayAlert("Device Help", "SYNC - Retrieves HbH (Hour by Hour) data from your NorvoLor.\n\nHIVE NOTES - Lets you add notes to the graph. \n\nREAL TIME - Displays NorvoLor readings at a 5 second update rate\n\nSETTINGS (gear) has additional device controls and data e-mailing.", "OK");
            };
            ToolbarItems.Add(infoButton);

            // The title follows the view model's CurrentReading.DisplayName path instead of being
            // set once.
            this.SetBinding(ContentPage.TitleProperty, "CurrentReading.DisplayName");

            // Only "Tag" messages sent by this page's own viewModel are handled, and the string
            // payload is ignored.
            MessagingCenter.Subscribe<HiveDetailViewModel, string>(this, "Tag", async (hlc, addr) =>
            {
                GoingToChildPage = true;

                await Navigation.PushAsync(new TagPage(), true);
            }, viewModel);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (GoingToChildPage)
            {
                // Replotting happens only on return from a child page, not on the first
                // appearance.
                viewModel.PlotData();
                GoingToChildPage = false;

            }

            AllowSleep(false);
        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            // The flag must already be set here, which is why it is assigned before PushAsync, not
            // after.
            viewModel.GoToIdle(GoingToChildPage);
            if (!GoingToChildPage)
            {
                viewModel.unregisterEventHandlers();
            }
            AllowSleep(true);
        }

        async void OnClick(object sender, EventArgs e)
        {
            GoingToChildPage = true;
            await Navigation.PushAsync(new DeviceSettingsPage(), true);
        }

        public void AllowSleep(Boolean allow)
        {
            try
            {
                // Any failure, such as Forms.Context not being an Android Activity, is caught and
                // written to the console, so the page still works without the screen flag.
                var activity = (Android.App.Activity)Xamarin.Forms.Forms.Context;
                if (allow)
                {
                    activity.Window.ClearFlags(Android.Views.WindowManagerFlags.KeepScreenOn);

                }
                else
                {
                    activity.Window.AddFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
                }
            }
            catch (Exception ex) { System.Console.Write(ex); }
        }







    }
    public enum GraphMode
    {
        Sync,
        Idle,
        HBH,
        RealTime
    }
}
