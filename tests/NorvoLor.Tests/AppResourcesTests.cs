/*
 * Switches the static resource culture to English, Spanish and French in turn and checks two
 * translated button and dialog strings for each.
 */
using System.Globalization;
using Xunit;

namespace NorvoLor.Tests
{
    public class AppResourcesTests
    {
        [Theory]
        [InlineData("en", "Sync", "Search")]
        [InlineData("es", "Sincronizar", "Buscar")]
        [InlineData("fr", "Synchro", "Chercher")]
        public void GraphButtonsAndSearchQuestionAreTranslated(string culture, string sync, string search)
        {
            AppResources.AppResources.Culture = new CultureInfo(culture);
            try
            {
                Assert.Equal(sync, AppResources.AppResources.GP_SYNC);
                Assert.Equal(search, AppResources.AppResources.SYNC_SEARCH_CONFIRM);
            }
            finally
            {
                // Culture is static, so it is reset to null even when an assertion fails;
                // otherwise later tests would read the last language set.
                AppResources.AppResources.Culture = null;
            }
        }
    }
}
