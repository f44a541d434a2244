using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace NorvoLor
{
    /// <summary>
    /// The scale calibration the Diagnostics sliders set, starting from App.desiredSettings.
    /// </summary>
    public class DiagnosticsViewModel : BaseViewModel
    {
        readonly IDataService _dataService;

        public DiagnosticsViewModel()
        {
            _dataService = DependencyService.Get<IDataService>();
        }

        public double WeightScaleFactor
        {
            get { return App.desiredSettings.WeightScaleFactor; }
            set
            {
                App.desiredSettings.WeightScaleFactor = value;
                RaisePropertyChanged("WeightScaleFactor");
            }
        }

        public double WeightTempComp
        {
            get { return App.desiredSettings.WeightTempComp; }
            set
            {
                App.desiredSettings.WeightTempComp = value;
                RaisePropertyChanged("WeightTempComp");
            }
        }

        /// <summary>
        /// Saves the reading only when a slider changed its calibration.
        /// </summary>
        public async Task UpdateCalibration(NorvoLorReading _reading)
        {
            if (_reading.WeightScaleFactor != WeightScaleFactor || _reading.WeightTempComp != WeightTempComp)
            {
                _reading.WeightScaleFactor = WeightScaleFactor;
                _reading.WeightTempComp = WeightTempComp;
                // Stamped now, so the change is the device's newest reading.
                _reading.ReadDate = DateTime.Now;
                await _dataService.SaveReading(_reading);
            }
        }
    }
}
