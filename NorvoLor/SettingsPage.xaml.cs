/*
 * Loads its XAML, then binds it to a new SettingsViewModel for each page created.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NorvoLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        public SettingsPage()
        {
            InitializeComponent();

            BindingContext = new SettingsViewModel();
        }
    }
}
