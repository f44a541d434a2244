/*
 * Decodes a Bluetooth advertisement packet held in AdvertisementData into sensor readings. Each
 * computed property reads fixed byte offsets from AdvertisementDataLocation, combining multi-byte
 * values little-endian. A property picks its conversion by the model byte at offset 10, and for
 * temperature also by the firmware version. The auto-properties (RSSI, names, weights, calibration
 * values) are plain storage filled by callers. AdvertisementData must be set before any computed
 * property is read, and must be at least 31 bytes long, because the highest offset read is 30.
 */
using Acr.UserDialogs;
using System;
using Xamarin.Forms;
using Math = System.Math;

namespace NorvoLor
{
	public class BroodToothDevice
	{
		/// <summary>
		/// Byte offsets into AdvertisementData. A _1 suffix marks the low byte of a little-endian
		/// value and _2 to _4 the higher bytes; a _3 weight offset holds a low byte whose high byte
		/// sits at the next index. Several offsets overlap, and the Cell offsets reuse bytes 15 to
		/// 26, so which constants apply depends on the kind of packet being read.
		/// </summary>
		private struct AdvertisementDataLocation
		{
			public const int DeviceModel = 10;
			public const int VersionMinor = 11;
			public const int VersionMajor = 12;
			public const int ID = 13;
			public const int Battery = 14;
            public const int Elapsed_1 = 15;
            public const int Elapsed_2 = 16;
			public const int Temperature_1 = 17;
            public const int Temperature_2 = 18;
			public const int TemperatureAverage_1 = 19;
			public const int TemperatureAverage_2 = 19;
			public const int TemperatureLow_1 = 20;
			public const int TemperatureLow_2 = 20;
			public const int TemperatureLow_3 = 21;
			public const int TemperatureHigh_1 = 22;
			public const int TemperatureHigh_2 = 22;
			public const int TemperatureHigh_3 = 23;
			public const int Humidity = 24;

			public const int HumidityAverage = 25;
			public const int HumidityLow_1 = 26;
			public const int HumidityLow_2 = 27;
			public const int HumidityHigh_1 = 28;
			public const int HumidityHigh_2 = 29;
			public const int WeightL_3 = 20;
			public const int WeightR_3 = 22;


			public const int WeightL2_3 = 25;
			public const int WeightR2_3 = 27;
			public const int RealTimeWeight_2 = 29;
			public const int RealTimeTemperature_1 = 13;
			public const int RealTimeTemperature_2 = 19;
			public const int UUID2_3 = 25;

			public const int CellEpoch_1 = 15;
			public const int CellEpoch_2 = 16;
			public const int CellEpoch_3 = 17;
			public const int CellEpoch_4 = 18;
			public const int CellEpochOfNextSend_1 = 19;
			public const int CellEpochOfNextSend_2 = 20;
			public const int CellEpochOfNextSend_3 = 21;
			public const int CellEpochOfNextSend_4 = 22;
			public const int CellKnownDevices_1 = 23;
			public const int CellRecordsToTransfer_1 = 24;
			public const int CellRecordsToTransfer_2 = 25;
			public const int CellJumpTo_1 = 26;

		}

		public BroodToothDevice()
		{
		}



		public int RSSI { get; set; }

		public string FullUUID { get; set; }

		public string UUID { get; set; }

		/// <summary>
		/// Joins bytes 13, 19 and 30 as two-digit uppercase hex, e.g. 0x0A, 0xFF and 0x03 give
		/// "0A:FF:03".
		/// </summary>
		public string UUID2
		{
			get
			{
				var id0 = AdvertisementData[AdvertisementDataLocation.ID];
				var id1 = AdvertisementData[AdvertisementDataLocation.RealTimeTemperature_2];
				var id2 = AdvertisementData[AdvertisementDataLocation.RealTimeWeight_2 + 1];

				return id0.ToString("X2") + ":" +
					   id1.ToString("X2") + ":" +
					   id2.ToString("X2");
			}
		}

		public byte[] AdvertisementData { get; set; }

		public string Info
		{
			get
			{
				return string.Format($"Battery: {Battery} Temp: {Temperature} Humidity: {Humidity}");


			}
		}

		public string DeviceName { get; set; }

		/// <summary>
		/// Model, major and zero-padded minor: bytes 47, 5 and 2 at offsets 10, 11 and 12 give
		/// "47-2v05".
		/// </summary>
		public string DeviceModel
		{
			get
			{
				var model = AdvertisementData[AdvertisementDataLocation.DeviceModel];
				var minor = AdvertisementData[AdvertisementDataLocation.VersionMinor];
				var major = AdvertisementData[AdvertisementDataLocation.VersionMajor];

				return String.Format(model.ToString() + "-" + major.ToString() + "v" + minor.ToString("00"));

			}
		}

		/// <summary>
		/// Major plus minor divided by 100, so major 2 and minor 5 give 2.05.
		/// </summary>
		public double FirmwareVersion
		{
			get
			{

				var minor = AdvertisementData[AdvertisementDataLocation.VersionMinor];
				var major = Convert.ToDouble(AdvertisementData[AdvertisementDataLocation.VersionMajor]);

				return major + (Convert.ToDouble(minor) / 100);
			
			}
		}

		/// <summary>
		/// Raw byte 14, 0 to 255, returned without scaling.
		/// </summary>
		public int Battery
		{
			get
			{

				return AdvertisementData[AdvertisementDataLocation.Battery];
			}
		}

		/// <summary>
		/// Little-endian 16-bit value from bytes 15 and 16, e.g. 0x10 and 0x02 give 0x0210 = 528;
		/// range 0 to 65535.
		/// </summary>
		public int Elapsed
		{
			get
			{


				var low = AdvertisementData[AdvertisementDataLocation.Elapsed_1];
				var high = AdvertisementData[AdvertisementDataLocation.Elapsed_2] << 8;

				return low + high;
			}
		}


        public int BioMaxSample { get; set; }

		public int LoggingPeriod { get; set; }

		public int RefreshedElapsed { get; set; }




		/// <summary>
		/// Raw 16-bit value from bytes 17 and 18. Model 41 uses TempConverter and the listed models
		/// use TempConverterBRM47. Any other model uses TempConverter below firmware 2.0 and
		/// TempConverterSenserion from 2.0 on. Every path rounds to one decimal.
		/// </summary>
		public double Temperature
		{
			get
			{

				var rawTemperature = AdvertisementData[AdvertisementDataLocation.Temperature_1]
						+ (AdvertisementData[AdvertisementDataLocation.Temperature_2] << 8);
				var model = AdvertisementData[AdvertisementDataLocation.DeviceModel];


				if (model == 41)
				{
					return Math.Round(TempConverter(rawTemperature), 1);
					 
				}
				else if (model == 47 | model == 49 | model == 52 | model == 56 | model == 57 | model == 58)
				{
					return Math.Round(TempConverterBRM47(rawTemperature), 1);
				}

				var minor = AdvertisementData[AdvertisementDataLocation.VersionMinor];

				// Same major + minor/100 computation as FirmwareVersion, so 1.99 still takes the
				// older converter and 2.00 the newer one.
				double version = System.Convert.ToDouble(AdvertisementData[AdvertisementDataLocation.VersionMajor]) + (System.Convert.ToDouble(minor) / 100);
				if (version < 2.0)
				{
					return Math.Round(TempConverter(rawTemperature), 1);
				}
				else
				{
					return Math.Round(TempConverterSenserion(rawTemperature), 1);
				}

			}
		}




		/// <summary>
		/// Low byte at offset 13 and high byte at offset 19; only models 49, 52, 57 and 58 decode
		/// this value, all others return 0.0.
		/// </summary>
		public double RealTimeTemperature
		{
			get
			{

				var rawTemperature = AdvertisementData[AdvertisementDataLocation.RealTimeTemperature_1]
						+ (AdvertisementData[AdvertisementDataLocation.RealTimeTemperature_2] << 8);
				var model = AdvertisementData[AdvertisementDataLocation.DeviceModel];

				if (model == 49 | model == 52 | model == 57 | model == 58)
				{
					return Math.Round(TempConverterBRM47(rawTemperature), 1);
				}
				return 0.0;
			}
		}


		public double TemperatureAvg
		{
			get { return 0.0; }
		}
		public double TemperatureLow
		{
			get { return 0.0; }
		}
		public double TemperatureHigh
		{
			get { return 0.0; }
		}
		public int Humidity
		{
			// Raw byte 24 as an integer, with no conversion.
			get { return AdvertisementData[AdvertisementDataLocation.Humidity]; }
		}
		public int HumidityLow
		{
			get { return 0; }
		}
		public int HumidityHigh
		{
			get { return 0; }
		}
		public int HumidityAvg
		{
			get { return 0; }
		}

		/// <summary>
		/// Little-endian 16-bit value from bytes 20 and 21, minus 32767, divided by 100. Bytes 0x63
		/// and 0x80 give 32867, so (32867 - 32767) / 100 = 1.00, and raw 0 gives -327.67. Models
		/// outside the list return 0.
		/// </summary>
		public double WeightLeft
		{
			get
			{


				double l1;

				var model = AdvertisementData[AdvertisementDataLocation.DeviceModel];

				if (model == 43 | model == 49 | model == 57 | model == 58)
				{
					l1 = ((AdvertisementData[AdvertisementDataLocation.WeightL_3 + 1] << 8)
						+ AdvertisementData[AdvertisementDataLocation.WeightL_3] - 32767) / 100.0;
				}
				else
				{
					l1 = 0;

				}

				return l1;

			}
		}
        /// <summary>
        /// Same decoding as WeightLeft, read from bytes 22 and 23.
        /// </summary>
        public double WeightRight
		{
			get
			{
				double r1;

				var model = AdvertisementData[AdvertisementDataLocation.DeviceModel];

				if (model == 43 | model == 49 | model == 57 | model == 58)
				{
					r1 = ((AdvertisementData[AdvertisementDataLocation.WeightR_3 + 1] << 8)
						+ AdvertisementData[AdvertisementDataLocation.WeightR_3] - 32767) / 100.0;
				}
				else
				{
					r1 = 0;

				}

				return r1;

			}
		}




		/// <summary>
		/// Decoded like WeightLeft from bytes 25 and 26, but only for models 49 and 58.
		/// </summary>
		public double WeightLeft2
		{
			get
			{
				double l1;

				var model = AdvertisementData[AdvertisementDataLocation.DeviceModel];

				if (model == 49 |model == 58)
				{
					l1 = ((AdvertisementData[AdvertisementDataLocation.WeightL2_3 + 1] << 8)
						+ AdvertisementData[AdvertisementDataLocation.WeightL2_3] - 32767) / 100.0;
				}
				else
				{
					l1 = 0;

				}
 
				return l1;
			}
		}
		/// <summary>
		/// Decoded like WeightLeft from bytes 27 and 28, for models 49 and 58 only.
		/// </summary>
		public double WeightRight2
		{
			get
			{
				double r1;

				var model = AdvertisementData[AdvertisementDataLocation.DeviceModel];

				if (model == 49 |model == 58)
				{
					r1 = ((AdvertisementData[AdvertisementDataLocation.WeightR2_3 + 1] << 8)
						+ AdvertisementData[AdvertisementDataLocation.WeightR2_3] - 32767) / 100.0;
				}
				else
				{
					r1 = 0;

				}
				return r1;
			}
		}


		/// <summary>
		/// Bytes 29 and 30 with the same offset and divide as WeightLeft, for models 49, 57 and 58.
		/// </summary>
		public double RealTimeWeight
		{
			get
			{
				double rwl1;

				var model = AdvertisementData[AdvertisementDataLocation.DeviceModel];

				if (model == 49 | model == 57 | model == 58)
				{
					rwl1 = ((AdvertisementData[AdvertisementDataLocation.RealTimeWeight_2 + 1] << 8)
								+ AdvertisementData[AdvertisementDataLocation.RealTimeWeight_2] - 32767) / 100.0;
				}
				else
				{
					rwl1 = 0;
				}

				return rwl1;
			}
		}

		public int WeightL { get; set; }

		public int WeightR { get; set; }

		public int WeightL2 { get; set; }

		public int WeightR2 { get; set; }

		public int LeftB { get; set; }
		public int LeftM { get; set; }
		public int RightB { get; set; }
		public int RightM { get; set; }
		public int Left2B { get; set; }
		public int Left2M { get; set; }
		public int Right2B { get; set; }
		public int Right2M { get; set; }

		public int Tempco { get; set; }
		public double CalTemperature { get; set; }





		/// <summary>
		/// Bytes 6 through 11 in ascending order as two-digit hex joined by colons; the last two
		/// are the model and minor-version bytes.
		/// </summary>
		public string ComputedHex
		{
			get
			{
				var id1 = AdvertisementData[AdvertisementDataLocation.VersionMinor].ToString("X2");
				var id2 = AdvertisementData[AdvertisementDataLocation.DeviceModel].ToString("X2");
				var id3 = AdvertisementData[AdvertisementDataLocation.DeviceModel - 1].ToString("X2");
				var id4 = AdvertisementData[AdvertisementDataLocation.DeviceModel - 2].ToString("X2");
				var id5 = AdvertisementData[AdvertisementDataLocation.DeviceModel - 3].ToString("X2");
				var id6 = AdvertisementData[AdvertisementDataLocation.DeviceModel - 4].ToString("X2");


				return String.Format(id6 + ":" + id5 + ":" + id4 + ":" + id3 + ":" + id2 + ":" + id1);

			}
		}

		/// <summary>
		/// Scales a 16-bit raw value onto -40 to 125 °C (raw / 65536 * 165 - 40), then converts to
		/// Fahrenheit; raw 32768 gives 42.5 °C, i.e. 108.5.
		/// </summary>
		private double TempConverter(int rawTemp)
		{
			return (rawTemp / Math.Pow(2.0, 16.0) * 165.0 - 40.0) * 9.0 / 5.0 + 32.0;
		}

		/// <summary>
		/// Linear map of 0 to 65535 onto -49 to 266; raw 0 gives -49.0 and raw 65535 gives 266.0.
		/// </summary>
		private double TempConverterSenserion(int rawTemp)
		{
			return -49.0 + 315.0 * (rawTemp / (Math.Pow(2.0, 16.0) - 1.0));
		}

		/// <summary>
		/// raw / 100 - 50 gives Celsius, then converts to Fahrenheit; raw 7500 gives 25 °C, i.e.
		/// 77.0.
		/// </summary>
		private double TempConverterBRM47(int rawTemp)
		{
			return (rawTemp / 100.0 - 50.0) * 9.0 / 5.0 + 32.0;
		}

		private double TempConverter2(int rawTemp)
		{
			return rawTemp;
		}

		/// <summary>
		/// Little-endian 32-bit value from bytes 15 to 18. Byte 18 is shifted into the sign bit of
		/// an int, so a top byte of 0x80 or more gives a negative result.
		/// </summary>
		public int CellCurrentTime
		{
			get
			{

				var byte0 = AdvertisementData[AdvertisementDataLocation.CellEpoch_1];
				var byte1 = AdvertisementData[AdvertisementDataLocation.CellEpoch_2] << 8;
				var byte2 = AdvertisementData[AdvertisementDataLocation.CellEpoch_3] << 16;
				var byte3 = AdvertisementData[AdvertisementDataLocation.CellEpoch_4] << 24;


				return byte0 + byte1 + byte2 + byte3;
			}
		}
		/// <summary>
		/// Same 32-bit little-endian decoding, from bytes 19 to 22.
		/// </summary>
		public int CellNextTransmitTime
		{
			get
			{
				var byte0 = AdvertisementData[AdvertisementDataLocation.CellEpochOfNextSend_1];
				var byte1 = AdvertisementData[AdvertisementDataLocation.CellEpochOfNextSend_2] << 8;
				var byte2 = AdvertisementData[AdvertisementDataLocation.CellEpochOfNextSend_3] << 16;
				var byte3 = AdvertisementData[AdvertisementDataLocation.CellEpochOfNextSend_4] << 24;

				return byte0 + byte1 + byte2 + byte3;
			}
		}
		public int CellKnownDevices
		{
			get
			{
				return AdvertisementData[AdvertisementDataLocation.CellKnownDevices_1];
			}
		}
		/// <summary>
		/// Little-endian 16-bit value from bytes 24 and 25.
		/// </summary>
		public int CellRecordsToTransfer
		{
			get
			{
				var byte0 = AdvertisementData[AdvertisementDataLocation.CellRecordsToTransfer_1];
				var byte1 = AdvertisementData[AdvertisementDataLocation.CellRecordsToTransfer_2] << 8;

				return byte0 + byte1;
			}
		}
		/// <summary>
		/// Single byte at offset 26 as decimal text, e.g. 7 gives "7".
		/// </summary>
		public string CellJumpTo
		{
			get
			{
				return AdvertisementData[AdvertisementDataLocation.CellJumpTo_1].ToString();
			}
		}

	}
}
