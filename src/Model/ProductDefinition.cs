using System;
using System.Collections.Generic;
using System.Linq;
using Fine.Proxima.GuiTest.GUI;

namespace Fine.Proxima.GuiTest.Model
{
    /// <summary>
    /// What a product family offers before any manifest is loaded: its programs, with their
    /// names in each interface language, and its help languages. Program ids are the manifests'
    /// Program names without the _5, _ec or _4 suffix; help-language ids are upper-case.
    /// </summary>
    class ProductDefinition
    {
        /// <summary>
        /// Program id, English name, Czech name.
        /// </summary>
        private static readonly Dictionary<ProductGroup, string[][]> ProgramTable = new Dictionary<ProductGroup, string[][]>
        {
            [ProductGroup.GEO5] = new[]
            {
                new[] { "Slope", "Slope Stability", "Stabilita svahu" },
                new[] { "Pile", "Pile", "Pilota" },
                new[] { "Footing", "Spread Footing", "Patka" },
            },
            [ProductGroup.FINEC] = new[]
            {
                new[] { "Frame", "Frame", "Rám" },
                new[] { "Beam", "Beam", "Nosník" },
                new[] { "Column", "Column", "Sloup" },
            },
            [ProductGroup.TRUSS4] = new[]
            {
                new[] { "Truss", "Truss", "Vazník" },
                new[] { "Viewer", "Viewer", "Prohlížeč" },
            },
        };

        private static readonly string[] LocaleTable = { "EN", "CS", "DE" };

        private readonly string[][] programs;
        private UILocalization Loc;

        public ProductDefinition(ProductGroup productGroup, UILocalization loc)
        {
            ProductGroup = productGroup;
            programs = ProgramTable[productGroup];
            Loc = loc;
        }

        public ProductGroup ProductGroup { get; }

        /// <summary>
        /// The family's name without spaces, as the command line and the path variables use it.
        /// </summary>
        public string Name => ProductGroup.ToString();

        public string DisplayName => Name;

        public bool HasProgram(string id) => programs.Any(p => p[0] == id);

        public bool HasLocale(string id) => LocaleTable.Contains(id);

        public IEnumerable<ProgramItem> GetPrograms() => programs.Select(p => new ProgramItem(this, p[0], false)).ToList();

        public IEnumerable<LocaleItem> GetLocales() => LocaleTable.Select(id => new LocaleItem(this, id)).ToList();

        /// <summary>
        /// The Czech name for "cs", the English one otherwise; an unknown id is returned as it is.
        /// </summary>
        public string GetLocalizedProgramName(string id)
        {
            var program = programs.FirstOrDefault(p => p[0] == id);
            if (program == null)
                return id;
            return string.Equals(Loc.LangCode, "cs", StringComparison.Ordinal) ? program[2] : program[1];
        }

        public string GetLocalizedLocaleName(string id) => Loc.GetLocaleName(id);

        public void SetNewLocalization(UILocalization loc)
        {
            Loc = loc;
        }
    }
}
