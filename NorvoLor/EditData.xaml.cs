/*
 * Shows a page listing the readings in App.UUIDSpecificLogReadings, newest first, one row per
 * reading, together with three dates that the XAML binds to. The constructor makes the page its
 * own binding context and fills one ObservableCollection through LoadTable. It then gives that
 * same collection to both list views, so they always show the same rows. Each row is an
 * EditDataViewModel used only for its Name and Type text.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using OxyPlot.Xamarin.Forms;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Series;
using Plugin.Settings;


namespace NorvoLor
{
    public partial class EditData : ContentPage
    {
        private readonly EditDataViewModel viewModel;
        public ObservableCollection<EditDataViewModel> samples { get; set; }
        /// <summary>
        /// The initial edit date and the minimum date are read from App's static fields once, when
        /// the page is built; the maximum is today at midnight.
        /// </summary>
        private DateTime EditDate = App.defaultEditDateTime.Date;

		private DateTime EditMinDate = App.MinEditDateTime;
		private DateTime EditMaxDate = DateTime.Today;
		


		public EditData()
        {
            InitializeComponent();

            // Binding to the page itself lets the XAML reach editDate, editMinDate and editMaxDate
            // directly.
            BindingContext = this;

			// The collection must exist before LoadTable adds to it.
			samples = new ObservableCollection<EditDataViewModel>();
            LoadTable(App.MinEditDateTime, App.defaultEditDateTime);
            lstView.ItemsSource = samples;
            lstView2.ItemsSource = samples;
        }


        /// <summary>
        /// Appends to samples without clearing it, so rows added by an earlier call stay in the
        /// list.
        /// </summary>
        public void LoadTable(DateTime start, DateTime end)
        {
            for (int i = 0; i < App.UUIDSpecificLogReadings.Count; i++)
            {

                // Walks the list from its last entry to its first. With three readings, ii is 2,
                // then 1, then 0, so the latest-added reading is listed first.
                int ii = App.UUIDSpecificLogReadings.Count - i - 1;

                // Logged_Data records show the sample number, battery and temperature plus a
                // model-dependent field; any other record shows its notes.
                if (App.UUIDSpecificLogReadings[ii].RecordType.Contains("Logged_Data"))
                {
                    // Models are matched by substring anywhere in the string, not by prefix, and
                    // every matching branch adds its own row. A logged record whose model matches
                    // none of the branches adds nothing.
                    if (App.UUIDSpecificLogReadings[ii].Model.Contains("41-") | App.UUIDSpecificLogReadings[ii].Model.Contains("52-"))
                    {
                        // Battery is padded to two digits and temperature is rounded to one
                        // decimal. For example, sample 12, battery 7 and 21.36 degrees give "
                        // #:12 B:07 T:21.4".
                        samples.Add(new EditDataViewModel()
                        {
                            Name = App.UUIDSpecificLogReadings[ii].TimeStamp.ToString(),
                            Type = "     #:" + App.UUIDSpecificLogReadings[ii].Sample.ToString() + " B:" + App.UUIDSpecificLogReadings[ii].Battery.ToString("00") + " T:" + App.UUIDSpecificLogReadings[ii].Temperature.ToString("0.0")
                        });
                    }
                    if (App.UUIDSpecificLogReadings[ii].Model.Contains("42-"))
                    {
                        samples.Add(new EditDataViewModel()
                        {
                            Name = App.UUIDSpecificLogReadings[ii].TimeStamp.ToString(),
                            Type = "     #:" + App.UUIDSpecificLogReadings[ii].Sample.ToString() + " B:" + App.UUIDSpecificLogReadings[ii].Battery.ToString("00") + " T:" + App.UUIDSpecificLogReadings[ii].Temperature.ToString("0.0") + " RH:" + App.UUIDSpecificLogReadings[ii].Humidity.ToString()
                        });
                    }
                    if (App.UUIDSpecificLogReadings[ii].Model.Contains("43-") | App.UUIDSpecificLogReadings[ii].Model.Contains("57-"))
                    {
                        samples.Add(new EditDataViewModel()
                        {
                            Name = App.UUIDSpecificLogReadings[ii].TimeStamp.ToString(),
                            Type = "     #:" + App.UUIDSpecificLogReadings[ii].Sample.ToString() + " B:" + App.UUIDSpecificLogReadings[ii].Battery.ToString("00") + " T:" + App.UUIDSpecificLogReadings[ii].Temperature.ToString("0.0") + " W:" + App.UUIDSpecificLogReadings[ii].Weight.ToString()
                        });
                    }
                    if (App.UUIDSpecificLogReadings[ii].Model.Contains("47-"))
                    {
                        // Models 47- and 56- show temperature with two decimals. 47- labels its
                        // Humidity value SM, while 56- shows Humidity as RH and Weight as SM.
                        samples.Add(new EditDataViewModel()
                        {
                            Name = App.UUIDSpecificLogReadings[ii].TimeStamp.ToString(),
                            Type = "     #:" + App.UUIDSpecificLogReadings[ii].Sample.ToString() + " B:" + App.UUIDSpecificLogReadings[ii].Battery.ToString("00") + " T:" + App.UUIDSpecificLogReadings[ii].Temperature.ToString("0.00") + " SM:" + App.UUIDSpecificLogReadings[ii].Humidity.ToString()
                        });
                    }
                    if (App.UUIDSpecificLogReadings[ii].Model.Contains("56-"))
                    {
                        samples.Add(new EditDataViewModel()
                        {
                            Name = App.UUIDSpecificLogReadings[ii].TimeStamp.ToString(),
                            Type = "     #:" + App.UUIDSpecificLogReadings[ii].Sample.ToString() + " B:" + App.UUIDSpecificLogReadings[ii].Battery.ToString("00") + " T:" + App.UUIDSpecificLogReadings[ii].Temperature.ToString("0.00") + " RH:" + App.UUIDSpecificLogReadings[ii].Humidity.ToString() + " SM:" + App.UUIDSpecificLogReadings[ii].Weight.ToString()
                        });
                    }
                    if (App.UUIDSpecificLogReadings[ii].Model.Contains("49-") | App.UUIDSpecificLogReadings[ii].Model.Contains("58"))
                    {
                        samples.Add(new EditDataViewModel()
                        {
                            Name = App.UUIDSpecificLogReadings[ii].TimeStamp.ToString(),
                            Type = "     #:" + App.UUIDSpecificLogReadings[ii].Sample.ToString() + " B:" + App.UUIDSpecificLogReadings[ii].Battery.ToString("00") + " T:" + App.UUIDSpecificLogReadings[ii].Temperature.ToString("0.0") + " W:" + App.UUIDSpecificLogReadings[ii].Weight.ToString()
                        });
                    }
                }
                else
                {
                    // Note rows use a shorter padded prefix with the N: tag in place of the sample
                    // fields.
                    samples.Add(new EditDataViewModel()
                    {
                        Name = App.UUIDSpecificLogReadings[ii].TimeStamp.ToString(),
                        Type = "    N:" + App.UUIDSpecificLogReadings[ii].Notes
                    });
                }
			}
		}

        /// <summary>
        /// These three properties raise no change notification, so a binding picks up a new value
        /// only when the binding is applied again.
        /// </summary>
        public DateTime editDate
        {
            get {return EditDate;}
            set { EditDate = value;}
        }

		public DateTime editMinDate
		{
			get { return EditMinDate; }
			set { EditMinDate = value; }
		}

		public DateTime editMaxDate
		{
			get { return EditMaxDate; }
			set { EditMaxDate = value; }
		}
    }





}
