/*
 * Loads the page's XAML, then binds it to a new ImportCsvViewModel for each page created.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NorvoLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImportCsvPage : ContentPage
    {
        public ImportCsvPage()
        {
            InitializeComponent();

            BindingContext = new ImportCsvViewModel();
        }
    }
}
