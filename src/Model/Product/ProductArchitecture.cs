namespace Fine.Proxima.GuiTest.Model.Product
{
    /// <summary>
    /// The names are written to UserConfig.xml and read back by ProductArchitectureHelper.
    /// </summary>
    public enum ProductArchitecture
    {
        Unknown,
        X86,
        X64
    }

    /// <summary>
    /// Raised by a file while it is checked or downloaded; setting cancel stops that file.
    /// </summary>
    public delegate void ProgressInfo(ProductFile sender, int curpos, int totalsize, int totalcurpos, ref bool cancel);
}
