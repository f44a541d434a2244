/*
 * Creates one view model in the constructor and sets it as the binding context, so the XAML
 * bindings and these handlers share that instance. Image resizes are passed to it. Leaving the
 * page awaits its exit step, then shows a confirm dialog that can open a video.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;


namespace NorvoLor.Views
{
    public partial class WhackAMitePage : ContentPage
    {
        readonly WhackAMiteViewModel viewModel;

        public WhackAMitePage()
        {
            InitializeComponent();

            viewModel = new WhackAMiteViewModel();
            BindingContext = viewModel;
        }
        void Handle_SizeChanged(object sender, System.EventArgs e)
        {
            // The cast throws if this handler is attached to anything other than an Image.
            var img = (Image)sender;
            viewModel.ImageSizeUpdated(img.Height, img.Width);
        }

        protected override async void OnDisappearing()
        {
            await viewModel.LeaveWhackAMite();

            // ConfirmAsync returns true only for the "VIDEO" button, which opens the video; "OK"
            // just closes the dialog.
            if (await UserDialogs.Instance.ConfirmAsync("Sorry, but while it feels good to get rid of a few mites, there is no winning. They will keep coming back.\n\nBee a great beekeeper and check your mite levels monthly.\n\nTesting is quite easy. Watch the video below if you don't know how.\n\nhttps://honeybeehealthcoalition.org/varroa has an excellent tool to suggest control options.\n\nThanks, your neighbors will appreciate it.", "HOPE IS NOT A STRATEGY", "VIDEO", "OK"))

            {
                Device.OpenUri(new Uri("https://www.youtube.com/watch?v=oiu_dIZu7Uk"));
            }
        }
    }
}
