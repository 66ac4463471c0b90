namespace Fine.Proxima.GuiTest.Model
{
    class LocaleItem : FeatureItem
    {
        internal LocaleItem(ProductDefinition definition, string id)
            : base(definition, id)
        {
        }

        public override string Name => Definition.GetLocalizedLocaleName(Id);
    }
}
