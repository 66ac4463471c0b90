/*
 * Tests two helpers with fixed data: CompareVersionStr, where a negative result means the
 * installed service is older than the manifest's version, and PrepareWebUrl, which fills each
 * bracketed placeholder for a product and language.
 */
using Fine.Proxima.GuiTest.Model;
using Fine.Proxima.GuiTest.Util;
using Xunit;

namespace Fine.Proxima.GuiTest.Tests
{
    public class RulesTests
    {
        [Theory]
        [InlineData(null, "2.5.0", true)]     // no service answers
        [InlineData("2.4.9", "2.5.0", true)]
        [InlineData("2.5", "2.5.0", true)]    // fewer parts are older
        [InlineData("2.5.0", "2.5.0", false)]
        [InlineData("2.10.0", "2.9.0", false)] // parts compare as numbers
        [InlineData("2.5.0", "", false)]      // no version in the manifest
        public void ServiceNeedsUpdateWhenTheInstalledVersionIsOlder(string installed, string manifest, bool needsUpdate)
        {
            // A null installed version counts as older than a real manifest version. An empty
            // manifest version gives no update.
            Assert.Equal(needsUpdate, VersionTools.CompareVersionStr(installed, manifest) < 0);
        }

        [Theory]
        [InlineData(ProductGroup.GEO5, "cs/geo5/video_tutorials_geo5/shop_geo5/online_help/reset_password")]
        [InlineData(ProductGroup.FINEC, "cs/finec/video_tutorials_finec/shop_finec/online_help/reset_password")]
        [InlineData(ProductGroup.TRUSS4, "cs/truss4/video_tutorials_truss4/shop_truss4/online_help/reset_password")]
        [InlineData(ProductGroup.Support, "cs/geo5/video_tutorials_geo5/shop_geo5/online_help/reset_password")]
        public void WebLinksAreMadeForTheProductAndLanguage(ProductGroup group, string expected)
        {
            // Support has no links of its own and gets the GEO5 ones, with the language "cs" put
            // in first.
            Assert.Equal(expected, WebUtil.PrepareWebUrl("[LANG]/[PRODUCT]/[VIDEOS]/[SHOP]/[HELP]/[RESETPASS]", group, "cs"));
        }
    }
}
