/*
 * Hands DependencyService the UI culture of the thread that calls it.
 */
using System.Globalization;

[assembly: Xamarin.Forms.Dependency(typeof(NorvoLor.Droid.Localize))]
namespace NorvoLor.Droid
{
    public class Localize : ILocalize
    {
        public CultureInfo GetCurrentCultureInfo()
        {
            return CultureInfo.CurrentUICulture;
        }
    }
}
