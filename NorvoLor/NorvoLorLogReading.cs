/*
 * Holds one logged device sample as a SQLite table row. Each row carries sensor values
 * (temperature, humidity, battery, signal, left and right weights in raw, computed and scaled
 * forms), timing fields in several formats, and logging metadata. ReadingId is an auto-incremented
 * primary key assigned on insert, and UUID is indexed for lookups. Two [Ignore] properties build
 * display text that is never stored, and Copy duplicates every stored value except the key.
 */
using SQLite;
namespace NorvoLor
{
    public class NorvoLorLogReading
    {

        /// <summary>
        /// A parameterless constructor lets sqlite-net create instances when it reads rows back.
        /// </summary>
        public NorvoLorLogReading()
        {
        }

        /// <summary>
        /// Stays 0 on new objects until SQLite assigns a value on insert.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int ReadingId { get; set; }

        /// <summary>
        /// The index speeds queries that filter rows by UUID.
        /// </summary>
        [Indexed]
        public string UUID { get; set; }

        public string Model { get; set; }

        public string RecordType { get; set; }

        public int DownloadTimeStamp { get; set; }

        public string TimeStamp { get; set; }
        public double Excel_Time { get; set; }

        public int Unix_Time { get; set; }

        public int Sample { get; set; }

        public int Signal { get; set; }

        public int Battery { get; set; }

        public bool Metric { get; set; }

        public double Temperature { get; set; }

        public int Humidity { get; set; }

        public double WeightLRaw { get; set; }

        public double WeightRRaw { get; set; }
        public double WeightL { get; set; }

        public double WeightR { get; set; }
        public double Weight { get; set; }
        public double WeightScaleFactor { get; set; }
        public double ScaledWeight { get; set; }
 
        public int loggingPeriod { get; set; }
        public int secondsDownloaded { get; set; }
        public string ApplicationVersion { get; set; }
        public string Notes { get; set; }

        public double WeightL2 { get; set; }
        public double WeightR2 { get; set; }
        /// <summary>
        /// [Ignore] keeps this computed text out of the table. Temperature uses the "00.0" pattern,
        /// so 7.4 with Humidity 55 gives "07.4°F  55%RH ". Values of 100 or more still show every
        /// integer digit, such as "123.5". The unit text is fixed as °F whatever Metric holds.
        /// </summary>
        [Ignore]
        public string ResultsDisplay
        {
            get
            {
                string temp = Temperature.ToString("00.0");
                return string.Format("{0}°F  {1}%RH ", temp, Humidity);
            }
        }

        [Ignore]
        public string TimeDisplay
        {
            get
            {
                string output;
                string temp = Temperature.ToString("00.0");
                
                    // With TimeStamp "t" and Sample 12, this yields "t - Log sample 12 ", trailing
                    // space included.
                    output = string.Format("{0} - Log sample {1} ", TimeStamp, Sample);
             
                return output;
            }
        }
        /// <summary>
        /// Copies each stored property but not ReadingId, which stays 0, so inserting the copy
        /// gives it a new key of its own. String properties point to the same immutable string
        /// objects.
        /// </summary>
        public NorvoLorLogReading Copy()
        {
            NorvoLorLogReading copyOfBMLR = new NorvoLorLogReading();
            copyOfBMLR.UUID = this.UUID;
            copyOfBMLR.Model = this.Model;
            copyOfBMLR.RecordType = this.RecordType;
            copyOfBMLR.DownloadTimeStamp = this.DownloadTimeStamp;
            copyOfBMLR.TimeStamp = this.TimeStamp;
            copyOfBMLR.Excel_Time = this.Excel_Time;
            copyOfBMLR.Unix_Time = this.Unix_Time;
            copyOfBMLR.Sample = this.Sample;
            copyOfBMLR.Signal = this.Signal;
            copyOfBMLR.Battery = this.Battery;
            copyOfBMLR.Metric = this.Metric;
            copyOfBMLR.Temperature = this.Temperature;
            copyOfBMLR.Humidity = this.Humidity;
            copyOfBMLR.WeightLRaw = this.WeightLRaw;
            copyOfBMLR.WeightRRaw = this.WeightRRaw;
            copyOfBMLR.WeightL = this.WeightL;
            copyOfBMLR.WeightR = this.WeightR;
            copyOfBMLR.Weight = this.Weight;
            copyOfBMLR.WeightScaleFactor = this.WeightScaleFactor;
            copyOfBMLR.ScaledWeight = this.ScaledWeight;
            copyOfBMLR.loggingPeriod = this.loggingPeriod;
            copyOfBMLR.secondsDownloaded = this.secondsDownloaded;
            copyOfBMLR.ApplicationVersion = this.ApplicationVersion;
            copyOfBMLR.Notes = this.Notes;
            copyOfBMLR.WeightL2=this.WeightL2;
            copyOfBMLR.WeightR2=this.WeightR2;
            return copyOfBMLR;
        }
    }
    
}
