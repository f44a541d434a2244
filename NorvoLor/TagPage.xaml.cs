/*
 * Screen for adding notes to a graph: it binds its layout to a new TagViewModel and adds a toolbar
 * button that shows help text. When the page leaves, it waits for the view model's cleanup before
 * broadcasting a RefreshPlot message.
 */
using System;
using Xamarin.Forms;

namespace NorvoLor
{
    public partial class TagPage : ContentPage
    {
        private readonly TagViewModel viewModel;
        private readonly IDataService _dataService;

        public TagPage()
        {
            InitializeComponent();
            viewModel = new TagViewModel();
            // This same view model instance is the one cleaned up in OnDisappearing.
            BindingContext = viewModel;
            var toolbarItem = new ToolbarItem
            {
                Icon = "question5.png"
            };
            // The handler awaits the alert, so it finishes only after the user taps OK.
            toolbarItem.Clicked += async (sender, e) => {
  
                await DisplayAlert("Tag Graph Help", "Use this screen to add notes to your HbH graph. Notes will be uploaded to beekeeping.io with the data." +
                                   "\n\nAdjust the date and time if neccessary. They will default to the" +
                                   " current time unless you pan (slide) the graph data. Then the date " +
                                   "and time will set to the middle of the graph." +
                                   "\n\nSelect any or all of the notes by touching the catagory and then " +
                                   "choosing the specific note.\n\nYou may add a custom note with the " +
                                   "CUSTOM ENTRY button", "OK");
            };
            ToolbarItems.Add(toolbarItem);
        }
        
        private void EditorCompleted(object sender, EventArgs e)
        {
        }


        protected override async void OnDisappearing()
        {   
            base.OnDisappearing();
            // Awaiting the cleanup holds back the RefreshPlot message until CleanUpToLeave
            // completes. Because this override is async void, an exception from the cleanup is not
            // passed back to the caller.
            await viewModel.CleanUpToLeave();
            MessagingCenter.Send(this, "RefreshPlot", "hello");
        }



	}
}
