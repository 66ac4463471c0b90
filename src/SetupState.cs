/*
 * Gives the program one shared SetupState, created on the first read of Instance. The private
 * constructor keeps other code from creating more.
 */
namespace Fine.Proxima.GuiTest
{
    class SetupState : ObservableObject
    {
        #region SINGLETON
        private static SetupState _instance;

        public static SetupState Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SetupState();
                }
                return _instance;
            }
        }
        private SetupState()
        {
 
        }
        #endregion SINGLETON


        public void ResetState()
        {
            
        }
    }
}
