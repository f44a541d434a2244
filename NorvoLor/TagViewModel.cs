using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace NorvoLor
{
    /// <summary>
    /// The note TagPage edits: its date and time, which start at the middle of the graph
    /// (App.defaultTagDateTime), and its text, saved into the device's log when the page is left.
    /// </summary>
    public class TagViewModel : BaseViewModel
    {
        readonly IDataService _dataService;

        public DateTime TagDate { get; set; } = App.defaultTagDateTime.Date;
        public DateTime MinTagDate { get; set; } = App.MinTagDateTime.Date;
        public TimeSpan TagTime { get; set; } = App.defaultTagDateTime.TimeOfDay;
        public string TagText { get; set; }

        public TagViewModel()
        {
            _dataService = DependencyService.Get<IDataService>();
        }

        public async Task CleanUpToLeave()
        {
            if (!string.IsNullOrWhiteSpace(TagText))
                await _dataService.saveTag(App.currentDeviceBeingReviewed.Address, TagDate.Date + TagTime, TagText);
        }
    }
}
