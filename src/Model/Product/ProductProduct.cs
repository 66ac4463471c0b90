/*
 * Pairs a product name with the manifest's root XML element, which later queries walk.
 */
using System.Xml.Linq;

namespace Fine.Proxima.GuiTest.Model.Product
{
    public class ProductProduct
    {
        public readonly string Name;
        public readonly XElement Xml;

        public ProductProduct(string name, XElement element)
        {
            Name = name;
            Xml = element;
        }
    }
}
