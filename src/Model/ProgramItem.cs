namespace Fine.Proxima.GuiTest.Model
{
    class ProgramItem : FeatureItem
    {
        internal ProgramItem(ProductDefinition definition, string id, bool isDemoversion)
            : base(definition, id)
        {
            IsDemoversion = isDemoversion;
        }

        public override string Name => Definition.GetLocalizedProgramName(Id);

        /// <summary>
        /// True for a program outside the licence, and for every program of the demo.
        /// </summary>
        public bool IsDemoversion { get; }
    }
}
