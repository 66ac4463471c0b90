/*
 * Maps an architecture string to ProductArchitecture, matching "X64" or "X86" ignoring case and
 * returning Unknown for anything else, null included.
 */
using System;

namespace Fine.Proxima.GuiTest.Model.Product
{
    public static class ProductArchitectureHelper
    {
        /// <summary>
        /// Parses the product architecture based on input string
        /// </summary>
        public static ProductArchitecture ParseProductArchitecture(string value)
        {
            if (string.Equals(value, "X64", StringComparison.OrdinalIgnoreCase))
                return ProductArchitecture.X64;
            if (string.Equals(value, "X86",StringComparison.OrdinalIgnoreCase))
                return ProductArchitecture.X86;

            return ProductArchitecture.Unknown;
        }
    }
}
