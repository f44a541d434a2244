/*
 * A markup extension that lets XAML give a resource key as Text and receive the matching string
 * from the AppResources assembly, for the culture the platform reports.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NorvoLor.il8n
{
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        readonly CultureInfo ci;
        const string ResourceId = "AppResources.AppResources";

        public TranslateExtension()
        {
            // The culture is read once per instance, when XAML creates the extension.
            ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
        }

        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
            {
                return "";
            }

            Assembly assembly = Assembly.Load("AppResources");

            var resmgr = new ResourceManager(ResourceId, assembly);
            var translation = resmgr.GetString(Text, ci);

            if (translation == null)
            {
                // A missing key throws an exception rather than returning empty text, while a null
                // Text returns an empty string.
                throw new ArgumentException(
                    string.Format("Key '{0}' was not found in resources '{1}' for culture '{2}'.", Text, ResourceId, ci.Name),
                    "Text");
            }

            return translation;
        }
    }
}
