/*
 * Fills placeholders in a URL template with the language and with product-specific path segments.
 * For example, the template "[LANG]/[HELP]/[PRODUCT]" with language "en" and TRUSS4 becomes
 * "en/online_help/truss4".
 */
using Fine.Proxima.GuiTest.Model;

namespace Fine.Proxima.GuiTest.Util {
    internal static class WebUtil {
        internal static string PrepareWebUrl (string template, ProductGroup productGroup, string language) {
            // The language and reset-password placeholders are filled the same way for every
            // product group. Each replacement is exact and case-sensitive.
            template = template
                .Replace ("[LANG]", language)
                .Replace ("[RESETPASS]", "reset_password");
                
            // [HELP] maps to the same segment in every branch. The other placeholders get a
            // product suffix.
            switch (productGroup) {
                case ProductGroup.FINEC:
                    template = template
                        .Replace ("[VIDEOS]", "video_tutorials_finec")
                        .Replace ("[ENGMANUALS]", "engineering_manuals_finec")
                        .Replace ("[HELP]", "online_help")
                        .Replace ("[PRODUCT]", "finec")
                        .Replace ("[SHOP]", "shop_finec");
                break;
                case ProductGroup.TRUSS4:
                    template = template
                        .Replace ("[VIDEOS]", "video_tutorials_truss4")
                        .Replace ("[ENGMANUALS]", "engineering_manuals_truss4")
                        .Replace ("[HELP]", "online_help")
                        .Replace ("[PRODUCT]", "truss4")
                        .Replace ("[SHOP]", "shop_truss4");
                break;
                // Every product group other than FINEC and TRUSS4 falls here and gets the geo5
                // segments.
                default:
                    template = template
                        .Replace ("[VIDEOS]", "video_tutorials_geo5")
                        .Replace ("[ENGMANUALS]", "engineering_manuals_geo5")
                        .Replace ("[HELP]", "online_help")
                        .Replace ("[PRODUCT]", "geo5")
                        .Replace ("[SHOP]", "shop_geo5");
                break;
            }
                
            // Any bracketed placeholder not listed above stays in the returned text unchanged.
            return template;
        }
    }
}
