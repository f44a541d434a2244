using System;
using Xamarin.Forms;

namespace NorvoLor
{
	/*
	 * Time Conversions
	 * */
    public static class TimeConverters
    {
        public static int ConvertDateTime2Unix(DateTime DotNetTime)
        {
            // A Local or Unspecified DateTime is subtracted from the UTC epoch without conversion,
            // so the result is offset by the local zone unless the input is already UTC.
            // Convert.ToInt32 rounds to the nearest whole second and throws OverflowException for
            // times past early 2038 or before late 1901.
            return Convert.ToInt32((DotNetTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
        }

		public static DateTime ConvertUnix2DateTime(int UnixTime)
		{
			// The epoch here has Unspecified kind, which ToLocalTime treats as UTC, so the
			// returned time is in the device's local zone.
			return new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(UnixTime).ToLocalTime();
		}



    }
}
