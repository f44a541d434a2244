using System.Globalization;

namespace NorvoLor
{
    /// <summary>
    /// The platform's current culture, for the resource lookups of TranslateExtension.
    /// </summary>
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
    }
}
