/*
 * A row item for the EditData lists that holds display text, with a firmware-version property that
 * notifies bindings when it changes.
 */
using System;
using Xamarin.Forms;
using PCLStorage;
using System.Net.Http;
using OxyPlot;



namespace NorvoLor
{
	/*
	 * Edit Data
	 * */
    public class EditDataViewModel : BaseViewModel
    {
        private readonly IDataService _dataService;
        public string Name { get; set; }
        public string Type { get; set; }
        public string Image { get; set; }

        private string fWVer = "FW Version";

        public string FWVer
        {
            get { return fWVer; }
            set { fWVer = value; RaisePropertyChanged("FWVer"); }
        }


		public EditDataViewModel()
        {
			// The data service is fetched through DependencyService each time a row is built.
			_dataService = DependencyService.Get<IDataService>();
			
		}
    }
}
