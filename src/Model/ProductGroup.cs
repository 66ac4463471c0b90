namespace Fine.Proxima.GuiTest.Model
{
    /// <summary>
    /// The product families the setup offers. Support holds the setup's own files and the
    /// licensing service, and elsewhere stands for "no product chosen".
    /// </summary>
    public enum ProductGroup
    {
        GEO5,
        FINEC,
        TRUSS4,
        Support
    }
}
