/*
 * Persists user preferences through the Plugin.Settings cross-platform store: each setting pairs a
 * private key constant with a default, the getter returns the stored value or that default when
 * the key is absent, and the setter writes through at once. All access goes through AppSettings,
 * which fetches CrossSettings.Current on each call, so no state is cached here and there is no
 * initialization order to keep.
 */
using Plugin.Settings.Abstractions;
using Plugin.Settings;


namespace NorvoLor
{
    /// <summary>
    /// This is the Settings static class that can be used in your Core solution or in any
    /// of your client applications. All settings are laid out the same exact way with getters
    /// and setters. 
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Key strings are what is stored on the device; changing one makes existing installs lose
        /// the stored value and read the default again.
        /// </summary>
        private const string FirstUseKey = "FirstUsekey";
        /// <summary>
        /// Defaults to true, so a fresh install reads FirstUse as true until code sets it false.
        /// </summary>
        private static readonly bool FirstUseDefault = true;
        public static bool FirstUse
        {
            get => AppSettings.GetValueOrDefault(FirstUseKey, FirstUseDefault);
            set => AppSettings.AddOrUpdateValue(FirstUseKey, value);
        }

        private const string InstalledVersionKey = "InstalledVersionkey";
        /// <summary>
        /// A string, not a number: "0" is returned until a version has been written.
        /// </summary>
        private static readonly string InstalledVersionDefault = "0";
        public static string InstalledVersion
        {
            get => AppSettings.GetValueOrDefault(InstalledVersionKey, InstalledVersionDefault);
            set => AppSettings.AddOrUpdateValue(InstalledVersionKey, value);
        }

        private const string UseCelciusKey = "use_celcius_key";
        private static readonly bool UseCelciusDefault = false;
        /// <summary>
        /// One switch for both units: true means Celsius and kg, false means Fahrenheit and lb, as
        /// the display properties of NorvoLorReading apply it.
        /// </summary>
        public static bool UseCelcius
        {
            get => AppSettings.GetValueOrDefault(UseCelciusKey, UseCelciusDefault);
            set => AppSettings.AddOrUpdateValue(UseCelciusKey, value);
        }

        private const string ShowHiddenDevicesKey = "show_hidden_key";
        private static readonly bool ShowHiddenDevicesDefault = false;
        public static bool ShowHiddenDevices
        {
            get => AppSettings.GetValueOrDefault(ShowHiddenDevicesKey, ShowHiddenDevicesDefault);
            set => AppSettings.AddOrUpdateValue(ShowHiddenDevicesKey, value);
        }


        private const string CloudKey = "cloud_key";
        /// <summary>
        /// "Ask" is returned as-is whenever no cloud choice has been stored.
        /// </summary>
        private static readonly string CloudDefault = "Ask";
        /// <summary>
        /// The stored key is "cloud_key"; keep the key when renaming the property.
        /// </summary>
        public static string Cloud
        {
            get => AppSettings.GetValueOrDefault(CloudKey, CloudDefault);
            set => AppSettings.AddOrUpdateValue(CloudKey, value);
        }

        private const string UpdateFirmwareKey = "update_firmware_key";
        private static readonly bool UpdateFirmwareDefault = false;
        public static bool UpdateFirmware
        {
            get => AppSettings.GetValueOrDefault(UpdateFirmwareKey, UpdateFirmwareDefault);
            set => AppSettings.AddOrUpdateValue(UpdateFirmwareKey, value);
        }

        /// <summary>
        /// Email, password and ZIP follow the same pattern with string defaults; none is checked on
        /// write, so any string is stored as given.
        /// </summary>
        private const string DefaultEmailKey = "default_email_key";
        private static readonly string DefaultEmailDefault = "";
        public static string DefaultEmail
        {
            get => AppSettings.GetValueOrDefault(DefaultEmailKey, DefaultEmailDefault);
            set => AppSettings.AddOrUpdateValue(DefaultEmailKey, value);
        }

        private const string BioPasswordKey = "BioPassword_key";
        private static readonly string BioPasswordDefault = "";
        public static string BioPassword
        {
            get => AppSettings.GetValueOrDefault(BioPasswordKey, BioPasswordDefault);
            set => AppSettings.AddOrUpdateValue(BioPasswordKey, value);
        }

        private const string DefaultZIPKey = "default_ZIP_key";
        private static readonly string DefaultZIPDefault = "";
        public static string DefaultZip
        {
            get => AppSettings.GetValueOrDefault(DefaultZIPKey, DefaultZIPDefault);
            set => AppSettings.AddOrUpdateValue(DefaultZIPKey, value);
        }

        private const string AdvertisingRateKey = "AdvertisingRateKey";
        /// <summary>
        /// Plain int stored directly; with nothing stored, the rate reads as 1.
        /// </summary>
        private static readonly int AdvertisingRateDefault = 1;
        public static int AdvertisingRate
        {
            get => AppSettings.GetValueOrDefault(AdvertisingRateKey, AdvertisingRateDefault);
            set => AppSettings.AddOrUpdateValue(AdvertisingRateKey, value);
        }

        /// <summary>
        /// Read on every getter and setter call rather than held in a field, so each access uses
        /// whatever CrossSettings.Current returns at that moment.
        /// </summary>
        private static ISettings AppSettings
        {
            get
            {
                return CrossSettings.Current;
            }
        }
     
    }
}
