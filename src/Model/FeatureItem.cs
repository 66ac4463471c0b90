namespace Fine.Proxima.GuiTest.Model
{
    /// <summary>
    /// A row of the feature pickers. The name is looked up in the product definition when read,
    /// so it follows the definition's language.
    /// </summary>
    abstract class FeatureItem : ObservableObject
    {
        protected readonly ProductDefinition Definition;
        private bool _isSelected;

        protected FeatureItem(ProductDefinition definition, string id)
        {
            Definition = definition;
            Id = id;
        }

        public string Id { get; }

        public abstract string Name { get; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }
    }
}
