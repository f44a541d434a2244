/*
 * Turns raw packets from a connected sensor into readable text while updating the app's device
 * objects and its log, choosing the decoding from the packet's first byte and from the model text
 * and firmware version of App.currentlyConnectedNorvoLor. Status and calibration packets set
 * fields on the connected device and arm a tare. Live packets then take weightTare from the second
 * reading after that arming, and write battery, temperature and weight into
 * App.currentDeviceBeingReviewed. Log packets are cut into fixed-size entries: control entries
 * update fields such as UnixTODFirstHalf, logPeriod and the jib zero values that later entries,
 * possibly in later packets, rely on, and data entries are appended to NorvoLorLog. A final byte-6
 * packet hands the collected log to PostProcess47Data or PostProcessData.
 */
using System;
using System.Linq;
using System.Text;
using System.Reactive.Linq;

namespace NorvoLor
{
    public partial class HiveDetailViewModel : BaseViewModel
    {
        /// <summary>
        /// Decodes one sensor packet, chosen by its first byte, and returns a readable line.
        /// Several of the branches also update the connected device, the device under review, the
        /// tare state or NorvoLorLog. An empty or unknown packet returns an empty string. A packet
        /// too short for its type also returns an empty string, before any state is changed.
        /// </summary>
        private string ConvertDataPacket2String(byte[] data)
        {
            // Each early return hands back this value unchanged, which is why short packets yield
            // "" rather than partial text. The other locals below start at zero for every call;
            // values that must survive from one packet to the next, such as the tare, the first
            // half of a timestamp and the jib zero offsets, are kept in fields instead.
            String results = "";
            int UnixTOD;
            int SampleNumber = 0;
            string Note ="";
            string logTypePart = "";
            int Battery =0;
            int Signal = 0;
            double Temperature =0;
            int Humidity =0;
            double liveTemperature = 0.0;
            double Weight = 0.0;
            double TempWeight = 0.0;
            int Elapsed = 0;
            int TS1 = 0;
            int TS2 = 0;
            int W1 = 0;
            int W2 = 0;
            int loggedSample = 0;
            double batteryLevel = 0;
            double humid = 0;
            double weightL = 0;
            double weightR = 0;
            double weightL2 = 0;
            double weightR2 = 0;
            double percentLeft = 0;
            double percentRight = 0;
            // The dump is built before the empty check, so even an empty packet is echoed, as an
            // empty string. The capacity is only a starting size; each byte adds four characters,
            // for example {0x01, 0xAB} becomes "01  ab  ", and the builder grows as needed.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(data.Length * 2);
            int rawLeft = 0;
            int rawRight = 0;
            int rawTemperature = 0;
            foreach (byte b in data)
            {
                sb.AppendFormat("{0:x2}  ", b);
            }
            // consoleOutput prints the dump without a newline so decoded text can follow on the
            // same line; consoleViewXfer prints it on its own line only when consoleOutput is off,
            // so the dump is written at most once.
            if (consoleOutput)
            {
                System.Console.Write(sb.ToString());
            }
            if (!consoleOutput & consoleViewXfer)
            {
                System.Console.WriteLine(sb.ToString());
            }
            // This must precede every data[0] read, since indexing an empty array throws
            // IndexOutOfRangeException.
            if (data.Length == 0)
            {
                return results;
            }

            // Byte 1 is a status packet. Byte 2 is read with the same status layout only for
            // firmware below 2 when CurrentReading.Model contains none of "49", "52", "57" or
            // "58"; in every other case byte 2 falls through to the calibration branch below, so
            // this test has to stay ahead of that one.
            if (data[0] == 1 || (data[0] == 2 && App.currentlyConnectedNorvoLor.FirmwareVersion < 2 && !CurrentReading.Model.Contains("49") && !CurrentReading.Model.Contains("52") && !CurrentReading.Model.Contains("57") && !CurrentReading.Model.Contains("58")))
            {
                // Twenty bytes are needed because the reads below reach index 19 and the first 20
                // bytes are decoded as text.
                if (data.Length < 20)
                {
                    return results;
                }
                fwVersion = "";
                // Arming the tare here makes the following live packets (first byte 3 or 7) count
                // again and capture a fresh weightTare; see the counter in those branches.
                weightTareNow = true;
                // The same old-firmware condition picks between two layouts: the older one keeps
                // the version text at characters 3 to 8 of the decoded text, the newer one at
                // characters 7 to 12.
                if (App.currentlyConnectedNorvoLor.FirmwareVersion < 2 & !CurrentReading.Model.Contains("49") && !CurrentReading.Model.Contains("52") && !CurrentReading.Model.Contains("57") && !CurrentReading.Model.Contains("58"))
                {
                    fwVersion = System.Text.Encoding.UTF8.GetString(data, 0, 20).Substring(3, 6);
                }
                else
                {
                    fwVersion = System.Text.Encoding.UTF8.GetString(data, 0, 20).Substring(7, 6);
                }
                if (App.currentlyConnectedNorvoLor.FirmwareVersion < 2 & !CurrentReading.Model.Contains("49") && !CurrentReading.Model.Contains("52") && !CurrentReading.Model.Contains("57") && !CurrentReading.Model.Contains("58"))
                {
                    // The logging period is a little-endian 16-bit value, low byte first: data[17]
                    // = 0x2C and data[18] = 0x01 give 0x2C + 0x100 = 300. The newer layout reads
                    // bytes 18 and 19 instead.
                    App.currentlyConnectedNorvoLor.LoggingPeriod = data[17] + (data[18] << 8);
                }
                else
                {
                    App.currentlyConnectedNorvoLor.LoggingPeriod = data[18] + (data[19] << 8);
                }
                // This cut-off is 2.08 rather than 2, so firmware from 2 up to just below 2.08, on
                // models outside the listed ones, takes the newer offsets for version and period
                // above but still copies RefreshedElapsed from the device's Elapsed property
                // instead of reading bytes 14 and 15.
                if (App.currentlyConnectedNorvoLor.FirmwareVersion < 2.08 & !CurrentReading.Model.Contains("49") && !CurrentReading.Model.Contains("52") && !CurrentReading.Model.Contains("57") && !CurrentReading.Model.Contains("58"))
                {
                    App.currentlyConnectedNorvoLor.RefreshedElapsed = App.currentlyConnectedNorvoLor.Elapsed;
                }
                else
                {
                    App.currentlyConnectedNorvoLor.RefreshedElapsed = data[14] + (data[15] << 8);
                }
                // These two diagnostics print on every status packet regardless of consoleOutput.
                Console.WriteLine("RefreshedElapsed 1: " + App.currentlyConnectedNorvoLor.RefreshedElapsed);
                Console.WriteLine("Elapsed 1: " + App.currentlyConnectedNorvoLor.Elapsed);
                // DeviceModel must hold at least two characters for Substring(0, 2); shorter text
                // throws ArgumentOutOfRangeException. Many of the model tests below use the same
                // two-character prefix.
                results = "DataPacket Status UUID: " + App.currentlyConnectedNorvoLor.UUID + "  Mdl: " + App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2)
                          + "  FW: " + fwVersion + " Logging Period: " + App.currentlyConnectedNorvoLor.LoggingPeriod + "  # " + App.currentlyConnectedNorvoLor.RefreshedElapsed + "\n";
                if (consoleOutput)
                {
                    System.Console.Write("\n"+ results);
                }
                // The status text is written once unconditionally, and a second time with a
                // leading newline when consoleOutput is set.
                System.Console.WriteLine(results);
                return results;
            }
            // Calibration packet: five 16-bit little-endian fields at bytes 1 to 10 plus a raw
            // calibration temperature at 11 to 12, hence the 13-byte minimum. Each field is
            // centred by subtracting 32767, so a raw 32767 reads as 0 and a raw 0 reads as -32767.
            if (data[0] == 2)
            {
                if (data.Length < 13)
                {
                    return results;
                }
                 // The offsets (the B values) are also multiplied by 10: data[1] = 0x10 and
                 // data[2] = 0x80 give 0x8010 = 32784, minus 32767 is 17, so LeftB becomes 170.
                 // The M values and Tempco keep the centred value unscaled.
                 App.currentlyConnectedNorvoLor.LeftB = ((data[1] + (data[2] << 8)) - 32767) * 10;
                 App.currentlyConnectedNorvoLor.LeftM = (data[3] + (data[4] << 8)) - 32767;
                 App.currentlyConnectedNorvoLor.RightB = ((data[5] + (data[6] << 8)) - 32767)*10;
                 App.currentlyConnectedNorvoLor.RightM = (data[7] + (data[8] << 8)) - 32767;
                 App.currentlyConnectedNorvoLor.Tempco = (data[9] + (data[10] << 8)) - 32767;
                var calRaw = (data[11] + (data[12] << 8));
                // Maps calRaw linearly from 0..65535 onto -49..266: calRaw 0 gives -49, 65535
                // gives 266, and 32768 gives about 108.5.
                App.currentlyConnectedNorvoLor.CalTemperature = -49 + 315 * ((double)calRaw / (Math.Pow(2, 16) - 1));
                // A LeftM of zero on the device under review triggers copying the connected
                // device's offsets, slopes and calibration temperature across and saving them
                // through SaveReadingCmd; once LeftM is non-zero, later calibration packets leave
                // the reviewed device unchanged. Tempco is not among the copied values.
                if (App.currentDeviceBeingReviewed.LeftM == 0)
                {
                   
                    App.currentDeviceBeingReviewed.LeftB = App.currentlyConnectedNorvoLor.LeftB;
                    App.currentDeviceBeingReviewed.LeftM = App.currentlyConnectedNorvoLor.LeftM;
                    App.currentDeviceBeingReviewed.RightB = App.currentlyConnectedNorvoLor.RightB;
                    App.currentDeviceBeingReviewed.RightM = App.currentlyConnectedNorvoLor.RightM;
                    App.currentDeviceBeingReviewed.CalTemperature = App.currentlyConnectedNorvoLor.CalTemperature;
                    SaveReadingCmd.Execute(App.currentDeviceBeingReviewed);
                }
                results = "DataPacket Cal Cal L: " + App.currentlyConnectedNorvoLor.LeftB+ "/" + App.currentlyConnectedNorvoLor.LeftM + " R: " + App.currentlyConnectedNorvoLor.RightB + "/" + 
                    App.currentlyConnectedNorvoLor.RightM + " T: " + App.currentlyConnectedNorvoLor.Tempco + "  Cal Temp: " + App.currentlyConnectedNorvoLor.CalTemperature.ToString("0.0")+ "\n";
                if (consoleOutput)
                {
                    System.Console.Write(results);
                }
                // Like the status packet, a calibration packet re-arms the tare for the live
                // readings that follow.
                weightTareNow = true;
                return results;
            }
            // Live reading packet. The 18-byte minimum covers W2 at bytes 16 to 17; byte 3 is not
            // read.
            if (data[0] == 3)
            {
                if (data.Length < 18)
                {
                    return results;
                }
                // Elapsed, battery and raw temperature are each 16-bit little-endian, at bytes 1
                // to 2, 4 to 5 and 6 to 7.
                Elapsed = data[1] + (data[2] << 8);
                batteryLevel = Convert.ToDouble(data[4] + (data[5] << 8));
                liveTemperature = Convert.ToDouble(data[6] + (data[7] << 8));
                // For a model prefix containing "41", bytes 8 to 9 are ignored and Signal stays 0;
                // because Humidity is copied from Signal below, that model also reports humidity
                // 0.
                if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("41"))
                {
                    Signal = 0;
                }
                else 
                {
                    Signal = data[8] + (data[9] << 8);
                }
                // Bytes 10 to 17 are read two ways and the model decides which set is used:
                // rawLeft and rawRight are 24-bit little-endian values at 10 to 12 and 13 to 15,
                // while TS1, TS2, W1 and W2 are 16-bit values at 10 to 11, 12 to 13, 14 to 15 and
                // 16 to 17.
                rawLeft = data[10] + (data[11] << 8) + (data[12] << 16);
                rawRight = data[13] + (data[14] << 8) + (data[15] << 16);
                TS1 = data[10] + (data[11] << 8);
                TS2 = data[12] + (data[13] << 8);
                W1 = data[14] + (data[15] << 8);
                W2 = data[16] + (data[17] << 8);
                Humidity = Signal;
                humid = Convert.ToDouble(Humidity);
                // Three temperature encodings are chosen by model prefix and firmware. For the
                // listed prefixes the raw value is hundredths of a degree offset by 50, then
                // converted from Celsius to Fahrenheit: raw 7500 gives 75 - 50 = 25, and 25 × 9 /
                // 5 + 32 = 77. The single | operators evaluate every Contains call but give the
                // same result as ||.
                if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("47") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))
                {
                    liveTemperature = (((liveTemperature / 100) - 50) * 9) / 5 + 32;
                }
                else if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("41") || App.currentlyConnectedNorvoLor.FirmwareVersion < 2)
                {
                    // For prefix "41" or firmware below 2, raw / 65536 is scaled to 0..165 and
                    // shifted by -40 before the Fahrenheit conversion: raw 32768 gives 0.5 × 165 -
                    // 40 = 42.5, then 108.5.
                    liveTemperature = (((liveTemperature / Math.Pow(2, 16)) * (165) - 40) * 9) / 5 + 32;
                }
                else
                {
                    // Any other model uses the same linear -49..266 mapping as CalTemperature,
                    // with no further conversion.
                    liveTemperature = -49.0 + 315 * (liveTemperature / (Math.Pow(2, 16) - 1));
                }
                // Zeroing here means models outside the weight group below report 0 for each
                // channel and percentage, and Weight and TempWeight keep their initial 0.
                weightL = 0;
                weightR = 0;
                weightL2 = 0;
                weightR2 = 0;
                percentLeft = 0;
                percentRight = 0;
                if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("43") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))
                {
                    // Prefix "43" carries signed 24-bit counts. Values above 8388608 (0x800000)
                    // are shifted down by 0x1000000 to make them negative: 0xFFFFFF = 16777215
                    // becomes -1.
                    if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("43"))
                    {
                        if (rawLeft > 8388608)
                        {
                            rawLeft = rawLeft - 0x1000000;
                        }
                        // Weight is (raw + offset) × slope, divided by 100000 and then by 100:
                        // rawLeft 100000 with LeftB 0 and LeftM 1000 gives 100000 × 1000 / 100000
                        // / 100 = 10.
                        weightL = ((((double)(rawLeft + App.currentlyConnectedNorvoLor.LeftB) * (double)App.currentlyConnectedNorvoLor.LeftM) / 100000) / 100);

                        if (rawRight > 8388608)
                        {
                            rawRight = rawRight - 0x1000000;
                        }
                        weightR = ((((double)(rawRight + App.currentlyConnectedNorvoLor.RightB) * (double)App.currentlyConnectedNorvoLor.RightM) / 100000) / 100);
                        // Each side's share of the combined weight, for example 30 and 10 give 75
                        // and 25. When the two sides sum to zero the double division yields NaN or
                        // an infinity instead of throwing.
                        percentLeft = (weightL / (weightL + weightR)) * 100;
                        percentRight = (weightR / (weightL + weightR)) * 100;
                    }
                    // Prefixes "49", "57" and "58" replace the first pair with centred 16-bit
                    // channels in hundredths: TS1 = 33767 gives (33767 - 32767) / 100 = 10.0. The
                    // second pair comes from W1 and W2.
                    if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))
                    {
                        weightL = (TS1 - 32767) / 100.0f;
                        weightR = (TS2 - 32767) / 100.0f;
                        weightL2 = (W1 - 32767) / 100.0f;
                        weightR2 = (W2 - 32767) / 100.0f;
                    }
                    // Prefix "57" keeps only the first pair of channels.
                    if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57"))
                    {
                        weightL2 = 0;
                        weightR2 = 0;
                    }
                    // Tare capture waits for the second live packet after arming. With the count
                    // at 0, the first packet raises it to 1 and is skipped; the second raises it
                    // to 2, stores weightL + weightR as weightTare, disarms and resets the count.
                    if (weightTareNow == true)
                    {
                        weightTareCount++;
                        if (weightTareCount > 1)
                        {
                            weightTare = weightL + weightR;
                            weightTareNow = false;
                            weightTareCount = 0;
                        }
                    }
                    // Both the full weight and the weight less weightTare go through
                    // CorrectedWeight with the reviewed device's scale factor and temperature
                    // compensation, the live temperature just computed and the constant 60. In
                    // this packet type only the first pair of channels is summed.
                    Weight = CorrectedWeight((weightL + weightR), App.currentDeviceBeingReviewed.WeightScaleFactor, App.currentDeviceBeingReviewed.WeightTempComp, liveTemperature, 60) ;
                    TempWeight = CorrectedWeight(((weightL + weightR)-weightTare), App.currentDeviceBeingReviewed.WeightScaleFactor, App.currentDeviceBeingReviewed.WeightTempComp, liveTemperature, 60) ;

            }
                // Battery becomes a percentage of the range 23548..26912: raw 25230 gives (25230 -
                // 23548) × 100 / 3364 = 50. Raw values below 23548 give a negative percentage and
                // values above 26912 exceed 100, and the int cast below drops the fraction.
                batteryLevel = (batteryLevel - 23548) * 100 / 3364;

                System.Text.StringBuilder results1 = new StringBuilder();
                // The decoded reading is stored on the device under review. ScaledWeight receives
                // the corrected weight while Weight is set to 0, and SamplePeriod comes from
                // LoggingPeriodBeforeRealTime rather than from this packet.
                App.currentDeviceBeingReviewed.Battery = (int)batteryLevel;
                App.currentDeviceBeingReviewed.Elapsed = Elapsed;
                App.currentDeviceBeingReviewed.Temperature = (int)liveTemperature;
                App.currentDeviceBeingReviewed.Humidity = (int)humid;
                App.currentDeviceBeingReviewed.ScaledWeight = Weight;
                App.currentDeviceBeingReviewed.Weight = 0;
                App.currentDeviceBeingReviewed.SamplePeriod = LoggingPeriodBeforeRealTime;
                App.currentDeviceBeingReviewed.ReadDate = DateTime.Now;

                // The display format is chosen from App.currentDeviceBeingReviewed.Model, not from
                // the connected device's prefix, and the first matching test wins. Every format
                // receives the same eight arguments; String.Format ignores arguments its format
                // string never references, so the first two formats show only count, battery and
                // temperature.
                if (App.currentDeviceBeingReviewed.Model.Contains("47"))
                {
                    // This is the one format that prints temperature with two decimals.
                    results1.AppendFormat("#:{0} B:{1} T:{2}", Elapsed.ToString(), batteryLevel.ToString("00"), liveTemperature.ToString("00.00"), humid.ToString("00"), Weight.ToString("000.0"),
                             percentLeft.ToString("00"), percentRight.ToString("00"), TempWeight.ToString("000.0")); // BL SA47
                }
                else if (App.currentDeviceBeingReviewed.Model.Contains("41") || App.currentDeviceBeingReviewed.Model.Contains("52"))
                {
                    results1.AppendFormat("#:{0} B:{1} T:{2}", Elapsed.ToString(), batteryLevel.ToString("00"), liveTemperature.ToString("00"), humid.ToString("00"), Weight.ToString("000.0"),
                             percentLeft.ToString("00"), percentRight.ToString("00"), TempWeight.ToString("000.0")); // BL SA45 and RLB
                }
                else if (App.currentDeviceBeingReviewed.Model.Contains("42") | App.currentDeviceBeingReviewed.Model.Contains("56-"))
                {
                    // Adds humidity as H. The "56-" test includes the hyphen, so it matches the
                    // full model text rather than a two-character prefix.
                    results1.AppendFormat("#:{0} B:{1} T:{2} H:{3}", Elapsed.ToString(), batteryLevel.ToString("00"), liveTemperature.ToString("00"), humid.ToString("00"), Weight.ToString("000.0"),
                             percentLeft.ToString("00"), percentRight.ToString("00"), TempWeight.ToString("000.0")); // BM42
                }
                else if (App.currentDeviceBeingReviewed.Model.Contains("43") | App.currentDeviceBeingReviewed.Model.Contains("57"))
                {
                    // Shows the left and right percentages, the corrected weight, and the
                    // tare-adjusted weight after Δ.
                    results1.AppendFormat("#:{0} B:{1} T:{2} L/R:{5}/{6}% W:{4} Δ:{7}", Elapsed.ToString(), batteryLevel.ToString("00"), liveTemperature.ToString("00"), humid.ToString("00"), Weight.ToString("000.0"),
                             percentLeft.ToString("00"), percentRight.ToString("00"), TempWeight.ToString("000.0")); // BM43
                }
                else
                {
                    // This fallback passes a different argument list: {3} weightL, {4} weightR,
                    // {5} weightL2, {6} weightR2 and {7} Weight. The placeholders show J1 =
                    // weightL, J2 = weightL2, J3 = weightR and J4 = weightR2, and Weight is not
                    // shown.
                    results1.AppendFormat("#:{0} B:{1} T:{2} J1:{3} J2:{5} J3:{4} J4:{6} ", Elapsed.ToString(), batteryLevel.ToString("00"), liveTemperature.ToString("00"), weightL.ToString("000.0"), weightR.ToString("000.0"),
                             weightL2.ToString("000.0"), weightR2.ToString("000.0"), Weight.ToString("000.0"));
                }
                if (consoleOutput)
                {
                    System.Console.WriteLine(results1.ToString());
                }
                return results1.ToString();
            }

            // Second live packet type, with the same byte layout, length check and temperature
            // handling as type 3. It differs in the weight step: the tare and corrected weight sum
            // all four channels, and prefix "57" also computes left and right percentages from the
            // first pair.
            if (data[0] == 7)
            {
                if (data.Length < 18)
                {
                    return results;
                }
                Elapsed = data[1] + (data[2] << 8);
                batteryLevel = Convert.ToDouble(data[4] + (data[5] << 8));
                liveTemperature = Convert.ToDouble(data[6] + (data[7] << 8));
                if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("41"))
                {
                    Signal = 0;
                }
                else
                {
                    Signal = data[8] + (data[9] << 8);
                }
                rawLeft = data[10] + (data[11] << 8) + (data[12] << 16);
                rawRight = data[13] + (data[14] << 8) + (data[15] << 16);
                TS1 = data[10] + (data[11] << 8);
                TS2 = data[12] + (data[13] << 8);
                W1 = data[14] + (data[15] << 8);
                W2 = data[16] + (data[17] << 8);
                Humidity = Signal;
                humid = Convert.ToDouble(Humidity);
                if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("47") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))
                {
                    liveTemperature = (((liveTemperature / 100) - 50) * 9) / 5 + 32;
                }
                else if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0,2).Contains("41") || App.currentlyConnectedNorvoLor.FirmwareVersion < 2)
                {
                    liveTemperature = (((liveTemperature / Math.Pow(2, 16)) * (165) - 40) * 9) / 5 + 32;
                }
                else
                {
                    liveTemperature = -49.0 + 315 * (liveTemperature / (Math.Pow(2, 16) - 1));
                }
                weightL = 0;
                weightR = 0;
                weightL2 = 0;
                weightR2 = 0;
                percentLeft = 0;
                percentRight = 0;
                if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("43") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))
                {
                    if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("43"))
                    {
                        if (rawLeft > 8388608)
                        {
                            rawLeft = rawLeft - 0x1000000;
                        }
                        weightL = ((((double)(rawLeft + App.currentlyConnectedNorvoLor.LeftB) * (double)App.currentlyConnectedNorvoLor.LeftM) / 100000) / 100);

                        if (rawRight > 8388608)
                        {
                            rawRight = rawRight - 0x1000000;
                        }
                        weightR = ((((double)(rawRight + App.currentlyConnectedNorvoLor.RightB) * (double)App.currentlyConnectedNorvoLor.RightM) / 100000) / 100);
                        percentLeft = (weightL / (weightL + weightR)) * 100;
                        percentRight = (weightR / (weightL + weightR)) * 100;
                    }
                    if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))
                    {
                        weightL = (TS1 - 32767) / 100.0f;
                        weightR = (TS2 - 32767) / 100.0f;
                        weightL2 = (W1 - 32767) / 100.0f;
                        weightR2 = (W2 - 32767) / 100.0f;
                    }
                    if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57"))
                    {
                        weightL2 = 0;
                        weightR2 = 0;
                        // For "57" the percentages are taken after the second pair is cleared, so
                        // they split weightL and weightR only.
                        percentLeft = (weightL / (weightL + weightR)) * 100;
                        percentRight = (weightR / (weightL + weightR)) * 100;
                    }
                    if (weightTareNow == true)
                    {
                        weightTareCount++;
                        if (weightTareCount > 1)
                        {
                            // Here the tare covers all four channels, so it matches the
                            // four-channel sum corrected below.
                            weightTare = weightL + weightR + weightL2 + weightR2;
                            weightTareNow = false;
                            weightTareCount = 0;
                        }
                    }
                    Weight = CorrectedWeight(weightL + weightR + weightL2 + weightR2, App.currentDeviceBeingReviewed.WeightScaleFactor, App.currentDeviceBeingReviewed.WeightTempComp, liveTemperature, 60);
                    TempWeight = CorrectedWeight((weightL + weightR + weightL2 + weightR2) - weightTare, App.currentDeviceBeingReviewed.WeightScaleFactor, App.currentDeviceBeingReviewed.WeightTempComp, liveTemperature, 60);
                }
                // Same battery scaling as the type 3 branch; for example, raw 26912 gives 100.
                batteryLevel = (batteryLevel - 23548) * 100 / 3364;

                // From here to the return the steps mirror the type 3 branch: the reviewed device
                // is updated and the display format is chosen from its Model.
                System.Text.StringBuilder results1 = new StringBuilder();
                App.currentDeviceBeingReviewed.Battery = (int)batteryLevel;
                App.currentDeviceBeingReviewed.Elapsed = Elapsed;
                App.currentDeviceBeingReviewed.Temperature = (int)liveTemperature;
                App.currentDeviceBeingReviewed.Humidity = (int)humid;
                App.currentDeviceBeingReviewed.ScaledWeight = Weight;
                App.currentDeviceBeingReviewed.Weight = 0;
                App.currentDeviceBeingReviewed.SamplePeriod = LoggingPeriodBeforeRealTime;
                App.currentDeviceBeingReviewed.ReadDate = DateTime.Now;

                if (App.currentDeviceBeingReviewed.Model.Contains("47"))
                {
                    results1.AppendFormat("#:{0} B:{1} T:{2}", Elapsed.ToString(), batteryLevel.ToString("00"), liveTemperature.ToString("00.00"), humid.ToString("00"), Weight.ToString("000.0"),
                             percentLeft.ToString("00"), percentRight.ToString("00"), TempWeight.ToString("000.0")); // BL SA47
                }
                else if (App.currentDeviceBeingReviewed.Model.Contains("41") || App.currentDeviceBeingReviewed.Model.Contains("52"))
                {
                    results1.AppendFormat("#:{0} B:{1} T:{2}", Elapsed.ToString(), batteryLevel.ToString("00"), liveTemperature.ToString("00"), humid.ToString("00"), Weight.ToString("000.0"),
                             percentLeft.ToString("00"), percentRight.ToString("00"), TempWeight.ToString("000.0")); // BL SA45 and RLB
                }
                else if (App.currentDeviceBeingReviewed.Model.Contains("42") | App.currentDeviceBeingReviewed.Model.Contains("56-"))
                {
                    results1.AppendFormat("#:{0} B:{1} T:{2} H:{3}", Elapsed.ToString(), batteryLevel.ToString("00"), liveTemperature.ToString("00"), humid.ToString("00"), Weight.ToString("000.0"),
                             percentLeft.ToString("00"), percentRight.ToString("00"), TempWeight.ToString("000.0")); // BM42
                }
                else if (App.currentDeviceBeingReviewed.Model.Contains("43") | App.currentDeviceBeingReviewed.Model.Contains("57"))
                {
                    results1.AppendFormat("#:{0} B:{1} T:{2} L/R:{5}/{6}% W:{4} Δ:{7}", Elapsed.ToString(), batteryLevel.ToString("00"), liveTemperature.ToString("00"), humid.ToString("00"), Weight.ToString("000.0"),
                             percentLeft.ToString("00"), percentRight.ToString("00"), TempWeight.ToString("000.0")); // BM43
                }
                else
                {
                    results1.AppendFormat("#:{0} B:{1} T:{2} J1:{3} J2:{5} J3:{4} J4:{6} ", Elapsed.ToString(), batteryLevel.ToString("00"), liveTemperature.ToString("00"), weightL.ToString("000.0"), weightR.ToString("000.0"),
                             weightL2.ToString("000.0"), weightR2.ToString("000.0"), Weight.ToString("000.0"));
                }
                if (consoleOutput)
                {
                    System.Console.WriteLine(results1.ToString());
                }
                return results1.ToString();
            }
            // Log packets. Type 5 is an intermediate block. Type 6 is parsed here as a final block
            // only for connected-model prefixes "47", "49", "52", "56", "57" and "58"; for other
            // models type 6 skips parsing and goes to the end-of-log branch further down. Because
            // | and & do not short-circuit, DeviceModel.Substring runs even for type 5.
            if (data[0] == 5 | (data[0] == 6 & (
          App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("47") |
              App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") |
              App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52") |
              App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56") |
              App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") |
              App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))))
            {
                // Four bytes are the minimum because the block's starting sample index sits in
                // bytes 1 to 3.
                if (data.Length < 4)
                {
                    return results;
                }
                bool startSample = true;
                results = "Log Data ";
                // In real-time mode Note starts as RealTimeNote, and the entries that follow
                // replace or clear it.
                if (BLESequence == SEQ_REAL_TIME)
                {
                    Note = RealTimeNote;
                }
                // start is the 24-bit little-endian sample index of the block's first entry, and
                // entry i becomes sample start + i. For example, bytes 0x78, 0x00, 0x00 give 120,
                // and the third entry is sample 122.
                int start = data[1] + (data[2] << 8) + (data[3] << 16);
                int ptr = 0;
                int numData = 0;
                int numEntries = 0;
                // Entry size and count depend on model prefix and firmware, and the first matching
                // test wins. "47", "56", or "49" below .26 use four 4-byte entries. "49"
                // otherwise, and "52", "57" or "58" from .26, use one 16-byte entry. Remaining
                // firmware below 2, which includes "52", "57" and "58" below .26, uses five 3-byte
                // entries. Everything else uses two 8-byte entries.
                if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("47") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56") | (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") & App.currentlyConnectedNorvoLor.FirmwareVersion < .26)) 
                {
                    numEntries = 4;  // how many entries in the packet
                    numData = 4;    // How many bytes is one entry long.
                }
                else if ((App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49")))
                {
                    numEntries = 1;  // how many entries in the packet
                    numData = 16;    // How many bytes is one entry long.
                }
                else if ((App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58")) & App.currentlyConnectedNorvoLor.FirmwareVersion >= .26)
                {
                    numEntries = 1;  // how many entries in the packet
                    numData = 16;    // How many bytes is one entry long.
                }
                else if (App.currentlyConnectedNorvoLor.FirmwareVersion < 2)
                {
                    numEntries = 5;  // how many entries in the packet
                    numData = 3;    // How many bytes is one entry long.
                }
                else
                {
                    numEntries = 2;  // how many entries in the packet
                    numData = 8;    // How many bytes is one entry long.
                }
                // received keeps the length as sent. packetLength is 16 + (numEntries - 1) ×
                // numData, for example 28 for four 4-byte entries or 24 for two 8-byte ones. A
                // shorter packet is padded with zero bytes by Array.Resize, which replaces only
                // the local array, so reads just past an entry return 0 instead of throwing, while
                // the loop still stops by the original length.
                int received = data.Length;
                int packetLength = 16 + (numEntries - 1) * numData;
                if (data.Length < packetLength)
                {
                    Array.Resize(ref data, packetLength);
                }
                if (consoleOutput)
                {
                    System.Console.WriteLine(" ");
                }
                // Entries start at byte 4 and lie numData bytes apart; an entry that would end
                // past the received length stops the loop. With four 4-byte entries and 14 bytes
                // received, entries 0 and 1 end at 8 and 12, and entry 2 would end at 16, so only
                // two are read.
                for (int i = 0; i < numEntries; i++)
                {
                    if (4 + ptr + numData > received)
                    {
                        break;
                    }
                    int recType;
                    // Old firmware on models whose CurrentReading.Model contains neither "49" nor
                    // "52" has no type byte, so recType is 0 and the entry's first byte is data;
                    // otherwise byte 4 + ptr holds the entry type.
                    if (App.currentlyConnectedNorvoLor.FirmwareVersion < 2 & (!CurrentReading.Model.Contains("49") && !CurrentReading.Model.Contains("52")))
                    {
                        recType = 0;
                    }
                    else
                    {
                        recType = data[4 + ptr];
                    }
                    // Control entries carry settings rather than measurements. startSample is
                    // reset to true for each one; the TimeStamp branch and the four jib-zero
                    // branches set it false so they add no log record, while the rest add one
                    // carrying their Note.
                    if (recType == (int)LogDataByte.TimeStamp2 || recType == (int)LogDataByte.SamplePeriod || recType == (int)LogDataByte.CalLeft ||
                            recType == (int)LogDataByte.CalRight || recType == (int)LogDataByte.CalTC || recType == (int)LogDataByte.AdvRate ||
                            recType == (int)LogDataByte.TimeStamp || recType == (int)LogDataByte.JibZeroLeftFront ||
                            recType == (int)LogDataByte.JibZeroLeftRear || recType == (int)LogDataByte.JibZeroRightFront ||
                            recType == (int)LogDataByte.JibZeroRightRear || recType == (int)LogDataByte.W2Status)
                    {
                        // this is a control packet
                        startSample= true;
                        // Before a control entry is handled, the measurement locals are refilled
                        // from the newest NorvoLorLog entry, so the record it produces repeats the
                        // last measured values. With an empty log they keep whatever earlier
                        // entries in this packet set, or their initial zeros.
                        if (NorvoLorLog.Count > 0)
                        {
                            int BMcnt = NorvoLorLog.Count - 1;
                            Battery = NorvoLorLog[BMcnt].Battery;
                            Temperature = NorvoLorLog[BMcnt].Temperature;
                            Humidity = NorvoLorLog[BMcnt].Humidity;
                            rawLeft = (int)NorvoLorLog[BMcnt].WeightLRaw;
                            rawRight = (int)NorvoLorLog[BMcnt].WeightRRaw;
                            weightL = NorvoLorLog[BMcnt].WeightL;
                            weightR = NorvoLorLog[BMcnt].WeightR;
                            weightL2 = NorvoLorLog[BMcnt].WeightL2;
                            weightR2 = NorvoLorLog[BMcnt].WeightR2;
                            Weight = NorvoLorLog[BMcnt].Weight;
                        }
                        if (recType == (int)LogDataByte.TimeStamp)
                        {                    // Time_Stamp
                            logTypePart = "Time_Stamp";
                            // First half of a split timestamp: bytes 7 and 6 become the top 16
                            // bits, so 0x12 and 0x34 give 0x12340000. The value is held in a field
                            // until a TimeStamp2 entry, possibly in a later packet, supplies the
                            // low half.
                            UnixTODFirstHalf = (data[7 + ptr] << 24) + (data[6 + ptr] << 16);
                            SampleNumber = start + i;
                            startSample = false;
                            if (consoleOutput)
                            {
                                System.Console.WriteLine("     TS-1:" + UnixTODFirstHalf.ToString());
                            }
                        }
                        else if (recType == (int)LogDataByte.TimeStamp2)
                        {                    // Time_Stamp
                            if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("47") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))
                            {
                                logTypePart = "Time_Stamp";
                                // Completes the timestamp: with the upper half 0x12340000, byte 7
                                // = 0x56 and byte 6 = 0x78 give 0x12345678. If no TimeStamp entry
                                // came first, UnixTODFirstHalf holds whatever it was last set to.
                                UnixTOD = UnixTODFirstHalf + (data[7 + ptr] << 8) + data[6 + ptr];
                                currentUnixSampleTime = UnixTOD;
                                Note = "Time_Stamp: " + UnixTOD.ToString();
                                SampleNumber = start + i;
                                if (consoleOutput)
                                {
                                    System.Console.WriteLine("     " + Note);
                                }
                            }
                            else
                            {
                                logTypePart = "Time_Stamp";
                                // Other models send the whole timestamp in one entry, big-endian
                                // in bytes 5 to 8. Byte 5 is shifted into the sign bit, so a value
                                // of 0x80 or more there makes UnixTOD negative.
                                UnixTOD = (data[5 + ptr] << 24) + (data[6 + ptr] << 16) + (data[7 + ptr] << 8) + data[8 + ptr];
                                currentUnixSampleTime = UnixTOD;
                                Note = "Time_Stamp: " + UnixTOD.ToString();
                                SampleNumber = start + i;
                                if (consoleOutput)
                                {
                                    System.Console.WriteLine("     " + Note);
                                }
                            }
                        }
                        else if (recType == (int)LogDataByte.SamplePeriod)
                        {                   // Sample_Period   
                            logTypePart = "Sample_Period";
                            if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("47") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))
                            {
                                // The listed prefixes send the period high byte first, with byte 6
                                // high and byte 7 low, so 0x01 and 0x2C give 300. Other models
                                // send it low byte first in bytes 5 to 6.
                                logPeriod = data[7 + ptr] + (data[6 + ptr] << 8);
                            }
                            else
                            {
                                logPeriod = data[5 + ptr] + (data[6 + ptr] << 8);
                            }
                            SampleNumber = start + i;
                            Note = "Sample_Period: " + logPeriod.ToString();
                            if (consoleOutput)
                            {
                                System.Console.WriteLine("     " + Note);
                            }
                        }
                        else if (recType == (int)LogDataByte.CalLeft)
                        {                           // Cal_Left
                            logTypePart = "Cal_Left";
                            // Same encoding as the calibration packet (centred, with the offset ×
                            // 10), but the values only go into Note; the connected device's
                            // calibration is not changed.
                            int offset = (data[5 + ptr] + (data[6 + ptr] << 8) - 32767) * 10;
                            int rate = (data[7 + ptr] + (data[8 + ptr] << 8) - 32767);
                            SampleNumber = start + i;
                            Note = "Cal_Left M: " + rate.ToString() + " B:" + offset.ToString();
                            if (consoleOutput)
                            {
                                System.Console.WriteLine("     " + Note);
                            }
                        }
                        else if (recType == (int)LogDataByte.CalRight)
                        {                          // Cal_Right
                            logTypePart = "Cal_Right";
                            int offset = (data[5 + ptr] + (data[6 + ptr] << 8) - 32767)*10;
                            int rate = (data[7 + ptr] + (data[8 + ptr] << 8) - 32767);
                            SampleNumber = start + i;
                            Note = "Cal_Right M: " + rate.ToString() + " B:" + offset.ToString();
                            if (consoleOutput)
                            {
                                System.Console.WriteLine("     " + Note);
                            }
                        }
                        else if (recType == (int)LogDataByte.CalTC)
                        {                             // Cal_TC
                            logTypePart = "Cal_TC";
                            // The tempco is centred without scaling and, like the calibration
                            // entries, is only reported in Note.
                            int tempco = (data[5 + ptr] + (data[6 + ptr] << 8) - 32767);
                            SampleNumber = start + i;
                            Note = "Cal_TC: " + tempco.ToString();
                            if (consoleOutput)
                            {
                                System.Console.WriteLine("     " + Note);
                            }
                        }
                        else if (recType == (int)LogDataByte.AdvRate)
                        {                          // Adv rate
                            logTypePart = "Adv_rate";
                            int advRate = 0;
                            // The listed prefixes hold the advertising rate little-endian at bytes
                            // 6 to 7; other models hold it at bytes 5 to 6.
                            if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("47") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))
                            {
                                advRate = data[6 + ptr] + (data[7 + ptr] << 8);
                            }
                            else
                            {
                                advRate = data[5 + ptr] + (data[6 + ptr] << 8);
                            }
                            SampleNumber = start + i;
                            // Labels are set by threshold, with the later test overriding the
                            // earlier one. 6000 or more is labelled battery life, 1000 to 5999
                            // balanced, and below 1000 fast connection; for example 800 passes
                            // both tests and ends as fast connection.
                            string rate = " (optimize battery life)";
                            if (advRate < 6000)
                            {
                                rate = " (balanced)";
                            }
                            if (advRate < 1000)
                            {
                                rate = " (fast connection)";
                            }
                            Note = "Adv_rate: " + advRate.ToString() + rate;
                            if (consoleOutput)
                            {
                                System.Console.WriteLine("     " + Note);
                            }
                        }
                        else if (recType == (int)LogDataByte.JibZeroLeftFront)
                        {
                            // Jib zero values are centred and divided by 100 as doubles, so bytes
                            // 0x10 and 0x80 give 17 / 100 = 0.17. They are kept in fields for
                            // later data entries on "49", "57" or "58" below firmware .26, which
                            // use them as the four channel weights.
                            leftFront = ((Convert.ToDouble(data[5 + ptr]) + (data[6 + ptr] << 8)) - 32767)/100;
                            startSample = false;
                            SampleNumber = start + i;
                        }
                        else if (recType == (int)LogDataByte.JibZeroRightFront)
                        {
                            // The right-front entry clears all four zero values before storing its
                            // own, so left-front, left-rear and right-rear values survive only if
                            // their entries arrive after this one.
                            leftFront = 0;
                            rightFront = 0;
                            leftRear = 0;
                            rightRear = 0;
                            rightFront = ((Convert.ToDouble(data[5 + ptr]) + (data[6 + ptr] << 8)) - 32767)/100;
                            startSample = false;
                            SampleNumber = start + i;
                        }
                        else if (recType == (int)LogDataByte.JibZeroLeftRear)
                        {
                            leftRear = ((Convert.ToDouble(data[5 + ptr]) + (data[6 + ptr] << 8)) - 32767)/100;
                            startSample = false;
                            SampleNumber = start + i;
                        }
                        else if (recType == (int)LogDataByte.JibZeroRightRear)
                        {
                            rightRear = ((Convert.ToDouble(data[5 + ptr]) + (data[6 + ptr] << 8)) - 32767)/100;
                            startSample = false;
                            SampleNumber = start + i;
                        }
                        else
                        {
                            // Reached for the one listed type no branch above handles, W2Status,
                            // which bundles three settings in one entry, all relative to ptr: the
                            // period with byte 6 high and byte 7 low, a 32-bit little-endian
                            // timestamp at bytes 8 to 11, and the advertising rate little-endian
                            // at bytes 14 to 15.
                            logTypePart = "W2_Status";
                            logPeriod = data[7 + ptr] + (data[6 + ptr] << 8);
                            Note = "Sample_Period: " + logPeriod.ToString();
                            UnixTOD = (data[11 + ptr] << 24) + (data[10 + ptr] << 16) + (data[9 + ptr] << 8) + data[8 + ptr];
                            currentUnixSampleTime = UnixTOD;
                            Note = Note + " Time_Stamp: " + UnixTOD.ToString();
                            int advRate = 0;
                            advRate = data[14 + ptr] + (data[15 + ptr] << 8);
                            SampleNumber = start + i;
                            string rate = " (optimize battery life)";
                            if (advRate < 6000)
                            {
                                rate = " (balanced)";
                            }
                            if (advRate < 1000)
                            {
                                rate = " (fast connection)";
                            }
                            Note = Note + " Adv_rate: " + advRate.ToString() + rate;
                            if (consoleOutput)
                            {
                                System.Console.WriteLine("     " + Note);
                            }
                        }
                        // Each control entry advances ptr by one entry, so the next entry starts
                        // numData bytes later.
                        ptr = ptr + numData;
                    }
                    else
                    {
                        // Measurement entry, labelled Logged_Data with an empty Note.
                        startSample = true;
                        logTypePart = "Logged_Data";
                        Note = "";
                        // Old firmware outside the listed CurrentReading.Model prefixes has no
                        // battery byte. Temperature comes from bytes 4 to 5 with the 165 / -40
                        // scaling, and humidity from byte 6.
                        if (App.currentlyConnectedNorvoLor.FirmwareVersion < 2 & (!CurrentReading.Model.Substring(0, 2).Contains("49") && !CurrentReading.Model.Substring(0, 2).Contains("52") && !CurrentReading.Model.Substring(0, 2).Contains("56") && !CurrentReading.Model.Substring(0, 2).Contains("57") && !CurrentReading.Model.Substring(0, 2).Contains("58")))
                        {
                            Battery = 0;
                            rawTemperature = data[4 + ptr] + (data[5 + ptr] << 8);
                            Temperature = (((double)rawTemperature / Math.Pow(2, 16)) * (165) - 40) * 9 / 5 + 32;
                            Humidity = data[6 + ptr];
                        }
                        else
                        {
                            // Newer layout: battery is byte 4, temperature is bytes 5 to 6 decoded
                            // with the same three formulas as the live packets, and humidity is
                            // byte 7.
                            Battery = data[4 + ptr];
                            rawTemperature = data[5 + ptr] + (data[6 + ptr] << 8);
                            if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("47") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56") || App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))
                            {
                                Temperature = (((Convert.ToDouble(rawTemperature) / 100) - 50) * 9) / 5 + 32;
                            }
                            else if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("41") || App.currentlyConnectedNorvoLor.FirmwareVersion <2)
                            {
                                Temperature = (((Convert.ToDouble(rawTemperature) / Math.Pow(2, 16)) * (165) - 40) * 9) / 5 + 32;
                            }
                            else
                            {
                                Temperature = -49.0 + 315 * (Convert.ToDouble(rawTemperature) / (Math.Pow(2, 16) - 1));
                            }
                            Humidity = data[7 + ptr];
                            // Prefix "56" multiplexes byte 7. With the top bit set, the low seven
                            // bits are humidity and the weight repeats tstate_prior; with it
                            // clear, the byte itself is the weight and humidity repeats
                            // humidity_prior. For example, 0xC2 (194) gives humidity 66, and 0x05
                            // gives weight 5. The two fields carry each value across entries and
                            // packets.
                            if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56"))
                            {
                                if (Humidity > 127)
                                {
                                    Humidity = Humidity - 128;
                                    humidity_prior = Humidity;
                                    Weight = tstate_prior;
                                }
                                else
                                {
                                    Weight = Humidity;
                                    tstate_prior = Weight;
                                    Humidity = humidity_prior;
                                }
                            }
                        }

                        // Exact prefix "43": two centred 16-bit counts at bytes 8 to 11. weightL
                        // and weightR are the counts in hundredths, so 1234 gives 12.34. rawLeft
                        // and rawRight invert the live formula with integer arithmetic, so LeftM
                        // and RightM must be non-zero.
                        if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2) == "43")
                        {
                            int countsLeft = data[8 + ptr] + (data[9 + ptr] << 8) - 32767;
                            int countsRight = data[10 + ptr] + (data[11 + ptr] << 8) - 32767;
                            rawLeft = countsLeft * 100000 / App.currentlyConnectedNorvoLor.LeftM - App.currentlyConnectedNorvoLor.LeftB;
                            rawRight = countsRight * 100000 / App.currentlyConnectedNorvoLor.RightM - App.currentlyConnectedNorvoLor.RightB;
                            weightL = countsLeft / 100.0;
                            weightR = countsRight / 100.0;
                            Weight = weightL + weightR;
                        }
                        // Prefixes "49", "57" and "58" below firmware .26 take their four channels
                        // from the jib zero fields set by earlier control entries. From .26 the
                        // 16-byte entry carries its own battery, temperature, humidity and four
                        // centred channels.
                        if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2) == "49" | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2) == "57" | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2) == "58")
                        {
                            if (App.currentlyConnectedNorvoLor.FirmwareVersion < .26)
                            {
                                weightL = leftFront;
                                weightR = rightFront;
                                weightL2 = leftRear;
                                weightR2 = rightRear;
                            }
                            else
                            {
                                Battery = data[4 + ptr];
                                rawTemperature = data[5 + ptr] + (data[6 + ptr] << 8);
                                Temperature = (((Convert.ToDouble(rawTemperature) / 100) - 50) * 9) / 5 + 32;
                                Humidity = data[7 + ptr];

                                // Within the entry the right channel comes first: bytes 8 to 9 are
                                // weightR and 10 to 11 weightL, then 12 to 13 weightR2 and 14 to
                                // 15 weightL2. Bytes 0x10 and 0x80 give (32784 - 32767) / 100 =
                                // 0.17.
                                weightR = ((Convert.ToDouble(data[8 + ptr]) + (data[9 + ptr] << 8)) - 32767) / 100.0;
                                weightL = ((Convert.ToDouble(data[10 + ptr]) + (data[11 + ptr] << 8)) - 32767) / 100.0;
                                weightR2 = ((Convert.ToDouble(data[12 + ptr]) + (data[13 + ptr] << 8)) - 32767) / 100.0;
                                weightL2 = ((Convert.ToDouble(data[14 + ptr]) + (data[15 + ptr] << 8)) - 32767) / 100.0;

                            }
                            if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2) == "57")
                            {
                                weightL2 = 0;
                                weightR2 = 0;
                            }
                            // The logged weight is the plain channel sum; unlike the live packets,
                            // no tare or CorrectedWeight is applied here.
                            Weight = weightL + weightR + weightL2 + weightR2;
                        }
                        if (consoleOutput)
                        {
                            System.Console.WriteLine(SampleNumber.ToString() + "     B:" + Battery.ToString() + " T:" + Temperature.ToString() + " W:" + Weight.ToString() + " WL:" + weightL.ToString() +
                                                          " WR:" + weightR.ToString() + " WL2:" + weightL2.ToString() + " WR2:" + weightR2.ToString());
                        }
                        // Data entries take their sample index from their position in the block
                        // and advance ptr by one entry.
                        SampleNumber = start + i;
                        ptr = ptr + numData;
                    }
                    loggedSample = SampleNumber;
                    // Only prefix "41" with firmware strictly between 2.7 and 2.8 is shifted, and
                    // only for positive sample numbers: firmware 2.75 with SampleNumber 10 gives
                    // 9, while 0 stays 0.
                    if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2) == "41" && App.currentlyConnectedNorvoLor.FirmwareVersion > 2.7 && App.currentlyConnectedNorvoLor.FirmwareVersion < 2.8 && SampleNumber > 0)
                    {                         // these firmware versions number their samples off by one
                        loggedSample = SampleNumber - 1;
                    }

                    // A record is built only when startSample is true and Temperature is below
                    // 200. For example, a raw hundredths reading of 65535 gives (655.35 - 50) × 9
                    // / 5 + 32 ≈ 1121.6 and is dropped. Control entries reuse the carried-forward
                    // Temperature, so they follow the same rule.
                    if (Temperature < 200.0 & startSample == true)
                    {
                        NorvoLorLogReading r = new NorvoLorLogReading();
                        r.ApplicationVersion = AppVersion;
                        r.UUID =  App.currentlyConnectedNorvoLor.UUID.ToString();
                        r.Model = App.currentlyConnectedNorvoLor.DeviceModel;
                        r.RecordType = logTypePart;
                        r.secondsDownloaded = secondsDownloaded;
                        r.Sample = loggedSample;
                        r.Signal = Signal;
                        r.Battery = Battery;
                        r.Metric = false;
                        r.Temperature = Temperature;
                        r.Humidity = Humidity;
                        r.WeightLRaw = rawLeft;
                        r.WeightRRaw = rawRight;
                        r.WeightL = weightL;
                        r.WeightR = weightR;
                        r.WeightL2 = weightL2;
                        r.WeightR2 = weightR2;
                        r.Weight = Weight;
                        r.WeightScaleFactor = App.currentDeviceBeingReviewed.WeightScaleFactor;
                        // ScaledWeight here is the plain product with the scale factor, without
                        // the temperature compensation used for live readings.
                        r.ScaledWeight = r.Weight * r.WeightScaleFactor;
                        r.Notes = Note;
                        // Samples numbered below newDataStart are built but not added to
                        // NorvoLorLog.
                        if (r.Sample >= newDataStart)
                        {
                            NorvoLorLog.Add(r);
                        }
                    }
                }
                // When the last record is received you should see a packet with 6 at [0]
                if (data[0] == 6)
                {
                    // A final block is parsed like any other before the transfer is closed. The
                    // progress text goes to the top of the message when verboseBLE is set;
                    // otherwise the completion message names xferLength when it is positive.
                    if (verboseBLE)
                    {
                        PasteMessageToTop("\n100% ");
                    }
                    else if (xferLength > 0)
                    {
                        MessageUser = "Retrieving data 100% complete of " + xferLength.ToString() + " samples";
                    }
                    else
                    {
                        MessageUser = "Retrieving data ";
                    }
                    results = " End of Log";
                    if (consoleOutput)
                    {
                        System.Console.Write(results + "\n");
                    }
                    // Post-processing is chosen by the full model text containing a prefix with a
                    // hyphen, such as "47-", rather than by the two-character prefix used
                    // elsewhere.
                    if (App.currentlyConnectedNorvoLor.DeviceModel.Contains("47-") | App.currentlyConnectedNorvoLor.DeviceModel.Contains("56-") | App.currentlyConnectedNorvoLor.DeviceModel.Contains("49-") | App.currentlyConnectedNorvoLor.DeviceModel.Contains("57-") | App.currentlyConnectedNorvoLor.DeviceModel.Contains("58-"))
                    {
                        PostProcess47Data();
                    }
                    else
                    {
                        PostProcessData();
                    }
                    return results;
                }
                // Non-final blocks return "Log Data " followed by the starting sample, for example
                // "Log Data 120".
                results = results + "" + start.ToString();
                return results;
            }
            // Reached for type 6 from models outside the list above: no entries are parsed, but
            // the progress message and post-processing are the same.
            if (data[0] == 6)
            {
                if (verboseBLE)
                {
                    PasteMessageToTop("\n100% ");
                }
                else if (xferLength > 0)
                {
                    MessageUser = "Retrieving data 100% complete of " + xferLength.ToString() + " samples";
                }
                else
                {
                    MessageUser = "Retrieving data ";
                }
                results = " End of Log";
                if (consoleOutput)
                {
                    System.Console.Write(results + "\n");
                }
                if (App.currentlyConnectedNorvoLor.DeviceModel.Contains("47-") | App.currentlyConnectedNorvoLor.DeviceModel.Contains("56-") | App.currentlyConnectedNorvoLor.DeviceModel.Contains("49-") | App.currentlyConnectedNorvoLor.DeviceModel.Contains("57-") | App.currentlyConnectedNorvoLor.DeviceModel.Contains("58-"))
                {
                    PostProcess47Data();
                }
                else
                {
                    PostProcessData();
                }
                return results;
            }
            // First bytes other than 1, 2, 3, 5, 6 and 7 end here with the empty string and change
            // no state.
            return results;
        }
    }
}
