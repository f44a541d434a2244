/*
 * Plain data record pairing an identifier and Unix timestamp with a temperature and humidity
 * value.
 */
using Xamarin.Forms;
using NorvoLor;

namespace NorvoLor
{
    public class BIOItem
    {
        public string UUID { get; set; }

        public int UnixTimestamp { get; set; }

        public double Temperature { get; set; }

        public int Humidity { get; set; }
    }
}
