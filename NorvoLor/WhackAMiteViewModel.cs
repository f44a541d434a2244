/*
 * Runs a whack-a-mole style game with four mites on a staggered 8 by 8 grid. A 400 ms timer moves
 * one mite per tick in turn, picking a random column and a row whose range shrinks as difficulty
 * grows, so mites land on the board more often over time. placeMites turns game coordinates into
 * grid row and column properties and hides any mite that is off the board. The Mite commands hide
 * a tapped mite and update Killed and Live. ImageSizeUpdated fits margins and cell sizes to the
 * board image, and LeaveWhackAMite must be called to stop the timer.
 */
using System;
using Xamarin.Forms;
using System.Windows.Input;
using System.Threading.Tasks;
using Plugin.SimpleAudioPlayer;
using System.Timers;

namespace NorvoLor
{
	/*
	 * Whack-a-Mite!   
	 * Every time the Timer ticks, one of the 4 mites is moved to a random row and column.
	 * Mites outside the game boundaries are hidden.
	 */
	public class WhackAMiteViewModel : BaseViewModel
    {
		/// <summary>
		/// RM1 to RM4 and CM1 to CM4 hold each mite's game row and column, and the row may lie far
		/// outside 1 to 8. rowM1 to colM4 below hold the layout grid positions derived from them.
		/// </summary>
		Timer _MiteTimer;
		int row;
		int col;
		/// <summary>
		/// Counts 1 to 4 to pick which mite the next tick moves.
		/// </summary>
		int tickNumber;
		int RM1, RM2, RM3, RM4;
		int CM1, CM2, CM3, CM4;
		/// <summary>
		/// Grows by 10 per tick and sets how far off the board a random row may fall.
		/// </summary>
		int difficulty;

		

		/// <summary>
		/// Fits the layout to a board image 396 wide by 636 high inside the given height and width.
		/// For example, height 600 and width 400 give fullWidth 600 × 396/636 ≈ 373.6 and moveUnit
		/// ≈ 373.6/18.9 ≈ 19.8. The left margin is then (400 − 373.6)/2 + 9.9 ≈ 23.
		/// </summary>
		public void ImageSizeUpdated(double height, double width)
		{
			double width2height = 396d / 636d;
			double height2width = 1 / width2height;

			// first, the image is 396 wide and 636 high, so 
			// graph a relationship
			double fullWidth = height * width2height;
			// If the width implied by the full height would exceed the screen width in layout
			// units, the given width is used instead; the height branch below does the same.
			if (fullWidth > App.ScreenWidth / App.ScreenDensity)
			{
				fullWidth = width;
			}
			double moveUnit = fullWidth / (18 + .9d);

			double fullHeight = width * height2width;
			if (fullHeight > App.ScreenHeight / App.ScreenDensity)
			{
				fullHeight = height;
			}
			double moveUnit2 = fullHeight / (16 + 1 + 0.5d);

			// Convert.ToInt16 rounds to the nearest whole number and throws OverflowException
			// above 32767.
			int LMAdj = Convert.ToInt16((width - fullWidth) / 2 + moveUnit / 2);
			int MWAdj = Convert.ToInt16(moveUnit);
			int RMAdj = 0;

			int TMAdj = Convert.ToInt16((height - fullHeight) / 2 + moveUnit2 / 2);
			int MHAdj = Convert.ToInt16(moveUnit2);
			int BMAdj = Convert.ToInt16(MHAdj * 3);
			int LHAdj = Convert.ToInt16(moveUnit2 * 0.7d);
			int SHAdj = Convert.ToInt16(moveUnit2 * 0.7d);
			int VBMAdj = 0;

			// Only positive results are applied, so a zero or negative size keeps the property's
			// previous value.
			if (LMAdj > 0)
			{
				LeftMargin = LMAdj;
			}
			if (MWAdj > 0)
			{
				MiteWidth = MWAdj;
			}
			if (RMAdj > 0)
			{
				RightMargin = RMAdj;
			}
			if (TMAdj > 0)
			{
				TopMargin = TMAdj;
			}
			if (MHAdj > 0)
			{
				MiteHeight = MHAdj;
			}
			if (BMAdj > 0)
			{
				BottomMargin = BMAdj;
			}
			if (LHAdj > 0)
			{
				LabelHeight = LHAdj;
			}
			if (SHAdj > 0)
			{
				ScoreHeight = SHAdj;
			}
			if (VBMAdj > 0)
			{
				VeryBottomMargin = VBMAdj;
			}
		}
		Random random = new Random();
		int leftMargin, rightMargin, miteWidth, topMargin, bottomMargin, veryBottomMargin, miteHeight, labelHeight, scoreHeight;
		int killed, live;
		/// <summary>
		/// All four mites start enabled, so they show until the first placeMites call hides any
		/// that are off the board.
		/// </summary>
		bool enM1 = true, enM2 = true, enM3 = true, enM4 = true;
		int rowM1, rowM2, rowM3, rowM4;
		int colM1, colM2, colM3, colM4;

		 

		public WhackAMiteViewModel()
        {
			// Ticks every 400 ms; Elapsed runs on a thread-pool thread, so each tick is handed to
			// the UI thread, where the bound properties change and the taps run too.
			_MiteTimer = new Timer(400);
			_MiteTimer.Elapsed += (sender, e) => Device.BeginInvokeOnMainThread(() => TimerElapsed(sender, e));
			_MiteTimer.Start();
			// The integer division happens before the conversion, so 1731 / 2 gives 865, not
			// 865.5.
			double screenHeight = Convert.ToDouble(App.ScreenHeight / App.ScreenDensity);
			double screenWidth = Convert.ToDouble(App.ScreenWidth / App.ScreenDensity);
			Console.WriteLine("screen? height: " + screenHeight.ToString());
			Console.WriteLine("screen? width: " + screenWidth.ToString());

		}

		/// <summary>
		/// Maps game rows and columns 1 to 8 to layout cells. The row moves down one, and each
		/// column spans two cells, with odd rows starting one cell left of even ones. For example,
		/// row 2, column 3 gives RowM 3 and ColM 3 × 2 − 1 + 1 = 6, while row 3, column 3 gives
		/// RowM 4 and ColM 5. A mite with either value outside 1 to 8 is only disabled and keeps
		/// its last grid position.
		/// </summary>
		void placeMites(int r1, int c1, int r2, int c2, int r3, int c3, int r4, int c4)
		{
			//to change grid size, change here...
			int rowM = 1;
			int colM = -1;
			int rLow = 1;
			int rHi = 8;
			int cLow = 1;
			int cHi = 8;
			if (r1 >= rLow && r1 <= rHi && c1 >= cLow && c1 <= cHi)
			{
				RowM1 = r1 + rowM;
				if (r1%2 != 0)
				{
					ColM1 = c1 * 2 + colM;
				}
				else
				{
					ColM1 = c1 * 2 + colM + 1;
				}
				EnM1 = true;
			}
			else
			{
				EnM1 = false;
			}
			if (r2 >= rLow && r2 <= rHi && c2 >= cLow && c2 <= cHi)
			{
				RowM2 = r2 + rowM;
				if (r2 % 2 != 0)
				{
					ColM2 = c2 * 2 + colM;
				}
				else
				{
					ColM2 = c2 * 2 + colM + 1;
				}
				EnM2 = true;
			}
			else
			{
				EnM2 = false;
			}
			if (r3 >= rLow && r3 <= rHi && c3 >= cLow && c3 <= cHi)
			{
				RowM3 = r3 + rowM;
				if (r3 % 2 != 0)
				{
					ColM3 = c3 * 2 + colM;
				}
				else
				{
					ColM3 = c3 * 2 + colM + 1;
				}
				EnM3 = true;
			}
			else
			{
				EnM3 = false;
			}
			if (r4 >= rLow && r4 <= rHi && c4 >= cLow && c4 <= cHi)
			{
				RowM4 = r4 + rowM;
				if (r4 % 2 != 0)
				{
					ColM4 = c4 * 2 + colM;
				}
				else
				{
					ColM4 = c4 * 2 + colM + 1;
				}
				EnM4 = true;
			}
			else
			{
				EnM4 = false;
			}
		}

		public int LeftMargin
		{
			get
			{
				return leftMargin;
			}
			
			set
			{
				
				leftMargin = value;
				RaisePropertyChanged("LeftMargin");
				
			}
		}

		public int MiteWidth
		{
			get
			{
				return miteWidth;
			}

			set
			{

				miteWidth = value;
				RaisePropertyChanged("MiteWidth");

			}
		}

		public int RightMargin
		{
			get
			{
				return rightMargin;
			}

			set
			{

				rightMargin = value;
				RaisePropertyChanged("RightMargin");

			}
		}

		public int TopMargin
		{
			get
			{
				return topMargin;
			}

			set
			{

				topMargin = value;
				RaisePropertyChanged("TopMargin");

			}
		}

		public int MiteHeight
		{
			get
			{
				return miteHeight;
			}

			set
			{

				miteHeight = value;
				RaisePropertyChanged("MiteHeight");

			}
		}

		public int BottomMargin
		{
			get
			{
				return bottomMargin;
			}

			set
			{

				bottomMargin = value;
				RaisePropertyChanged("BottomMargin");

			}
		}
		public int LabelHeight
		{
			get
			{
				return labelHeight;
			}

			set
			{

				labelHeight = value;
				RaisePropertyChanged("LabelHeight");

			}
		}
		public int ScoreHeight
		{
			get
			{
				return scoreHeight;
			}

			set
			{

				scoreHeight = value;
				RaisePropertyChanged("ScoreHeight");

			}
		}

		public int VeryBottomMargin
		{
			get
			{
				return veryBottomMargin;
			}

			set
			{

				veryBottomMargin = value;
				RaisePropertyChanged("VeryBottomMargin");

			}
		}

		public int Killed
		{
			get
			{
				return killed;
			}

			set
			{

				killed = value;
				RaisePropertyChanged("Killed");
			}
		}

		public int Live
		{
			get
			{
				return live;
			}

			set
			{
				// Values below 1 are stored as 0, so smashing a mite when Live is 0 leaves it at
				// 0.
				if (value < 1)
				{
					value = 0;
				}
				live = value;
				RaisePropertyChanged("Live");
			}
		}

		public Boolean EnM1
		{
			get
			{
				return enM1;
			}

			set
			{

				enM1 = value;
				RaisePropertyChanged("EnM1");
			}
		}

		public Boolean EnM2
		{
			get
			{
				return enM2;
			}

			set
			{

				enM2 = value;
				RaisePropertyChanged("EnM2");
			}
		}

		public Boolean EnM3
		{
			get
			{
				return enM3;
			}

			set
			{

				enM3 = value;
				RaisePropertyChanged("EnM3");
			}
		}

		public Boolean EnM4
		{
			get
			{
				return enM4;
			}

			set
			{

				enM4 = value;
				RaisePropertyChanged("EnM4");
			}
		}
		/*
		 * row and column for mites
		 * */
		public int RowM1
		{
			get
			{
				return rowM1;
			}

			set
			{

				rowM1 = value;
				RaisePropertyChanged("RowM1");
			}
		}

		public int RowM2
		{
			get
			{
				return rowM2;
			}

			set
			{

				rowM2 = value;
				RaisePropertyChanged("RowM2");
			}
		}

		public int RowM3
		{
			get
			{
				return rowM3;
			}

			set
			{

				rowM3 = value;
				RaisePropertyChanged("RowM3");
			}
		}

		public int RowM4
		{
			get
			{
				return rowM4;
			}

			set
			{

				rowM4 = value;
				RaisePropertyChanged("RowM4");
			}
		}

		public int ColM1
		{
			get
			{
				return colM1;
			}

			set
			{

				colM1 = value;
				RaisePropertyChanged("ColM1");
			}
		}

		public int ColM2
		{
			get
			{
				return colM2;
			}

			set
			{

				colM2 = value;
				RaisePropertyChanged("ColM2");
			}
		}

		public int ColM3
		{
			get
			{
				return colM3;
			}

			set
			{

				colM3 = value;
				RaisePropertyChanged("ColM3");
			}
		}

		public int ColM4
		{
			get
			{
				return colM4;
			}

			set
			{

				colM4 = value;
				RaisePropertyChanged("ColM4");
			}
		}

		/*
		 * commands for the mites
		 * */
		public ICommand Mite1Command
        {
            get
            {
				
				// Each read of the property builds a new Command, so a binding that reads it once
				// keeps that instance.
				return (new Command
                (async () =>
                {
                    await SmashMite(1);
                }));
            }
        }

		public ICommand Mite2Command
		{
			get
			{

				return (new Command
				(async () =>
				{
					await SmashMite(2);
				}));
			}
		}

		public ICommand Mite3Command
		{
			get
			{

				return (new Command
				(async () =>
				{
					await SmashMite(3);
				}));
			}
		}

		public ICommand Mite4Command
		{
			get
			{

				return (new Command
				(async () =>
				{
					await SmashMite(4);
				}));
			}
		}


		/// <summary>
		/// Plays a hit sound, moves the tapped mite's row off the board, counts the kill and lowers
		/// Live. It then re-places all four mites so the tapped one disappears at once.
		/// </summary>
		private async Task SmashMite(int miteNumber)
        {
			
			var AudioPlayer = CrossSimpleAudioPlayer.Current;
			AudioPlayer.Load("Left Hook.mp3");
			AudioPlayer.Play();
			if (miteNumber == 1)
			{
				// Row 20 is outside 1 to 8, so placeMites below hides this mite until its turn
				// comes round again.
				RM1 = 20;
			}
			if (miteNumber == 2)
			{
				RM2 = 20;
			}
			if (miteNumber == 3)
			{
				RM3 = 20;
			}
			if (miteNumber == 4)
			{
				RM4 = 20;
			}
			Killed++;
			Live -= 1;
			placeMites(RM1, CM1, RM2, CM2, RM3, CM3, RM4, CM4);

		}

		/// <summary>
		/// Each tick moves only the mite whose turn it is. The other three keep their game
		/// coordinates, and all four are re-placed together.
		/// </summary>
		protected async void TimerElapsed(object sender, ElapsedEventArgs e)
		{
			// what's row and col maximums?
			int rowMax = 0;
			// tickNumber runs 1, 2, 3, 4, 1 and so on, so each mite moves every fourth tick, or
			// every 1.6 s.
			tickNumber++;
			if(tickNumber >= 5)
			{
				
				tickNumber = 1;
			}
			/*
			 * adjust row for elapse high/low
			 * */
			if (difficulty > 0)
			{
				// The last matching threshold wins. Difficulty 0 leaves rowMax at 0, 10 to 200
				// give 80, and anything above 800 gives 8. The chance of landing on rows 1 to 8
				// therefore rises from 8 in 80 to 7 in 8.
				rowMax = 80; // 9 x 8 = 72 everywhere
			}
			if (difficulty > 200)
			{
				rowMax = 40;// 9 x 4 = 36
			}
			if (difficulty > 400)
			{
				rowMax = 20;//9 x 2 = 18
			}
			if (difficulty > 600)
			{
				rowMax = 12;//9 x 1 = 9
			}
			if (difficulty > 800)
			{
				rowMax = 8;
			}
			// Difficulty rises by 10 per tick. Once it passes 1000 it is set back to 1000, so it
			// alternates between 1000 and 1010 and the row range stays at 8.
			if (difficulty > 1000)
			{
				difficulty = 1000;
			}
			else
			{
				difficulty += 10;
			}
			if (tickNumber == 1)
			{
				// Mite 1's turn always uses rows 0 to 7, so it lands on the board unless the row
				// is 0. This also covers the very first tick, when difficulty is still 0.
				rowMax = 8;
			}

			// Random.Next excludes the upper bound, so col is 1 to 8.
			col = random.Next(1, 9);
			row = random.Next(0, rowMax);
			if (row > 0 && row < 9)
			{
				// Live counts every mite that lands on the board, whether or not an earlier mite
				// in the same slot was still showing.
				Live += 1;
			}
			if(tickNumber == 1)
			{
				RM1 = row;
				CM1 = col;
				Console.WriteLine("Mite 1 " + RM1.ToString() + "," + CM1.ToString());
				
			}
			else if(tickNumber == 2)
			{
				RM2 = row;
				CM2 = col;
				Console.WriteLine("Mite 2 " + RM2.ToString() + "," + CM2.ToString());
				
			}
			else if (tickNumber == 3)
			{
				RM3 = row;
				CM3 = col;
				Console.WriteLine("Mite 3 " + RM3.ToString() + "," + CM3.ToString());
				
			}
			else
			{
				RM4 = row;
				CM4 = col;
				Console.WriteLine("Mite 4 " + RM4.ToString() + "," + CM4.ToString());
				
			}
			placeMites(RM1, CM1,RM2, CM2,RM3,CM3,RM4,CM4);

		}

		/// <summary>
		/// Stops the timer; until this runs, ticks keep firing and changing the bound properties.
		/// </summary>
		public async Task LeaveWhackAMite()
		{
			_MiteTimer.Stop();
		}
    }
}
