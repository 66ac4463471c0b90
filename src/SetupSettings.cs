namespace Fine.Proxima.GuiTest
{
    /// <summary>
    /// Process-wide singleton created on first access to Instance. The getter takes no lock, so
    /// every later access returns the same object.
    /// </summary>
    class SetupSettings : ObservableObject
    {
        #region SINGLETON
        private static SetupSettings _instance;

        public static SetupSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SetupSettings();
                }
                return _instance;
            }
        }

        private SetupSettings()
        {
            
        }

        #endregion SINGLETON

        /// <summary>
        /// When using GEO5 or FINEC, you can open more versions in parallel. 2 instances of GEO5 are version A = X and version B = X-1.
        /// </summary>
        public bool AllowDouble
        {
            // Fixed at true with no setter, so nothing in this program can switch parallel
            // versions off.
            get => true;
        }

        /// <summary>
        /// TEMPORARY: When using GEO5 or FINEC, you can open more versions in parallel. 2 instances of GEO5 must be version A = X and version B = X-1 , this paramater allows version A = X and version C = X-2.
        /// </summary>
        public bool AllowTriple
        {
            get => true;
        }


        public void Save()
        {
        }
    }
}
