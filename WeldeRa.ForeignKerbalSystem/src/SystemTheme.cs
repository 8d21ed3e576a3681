namespace WeldeRa.ForeignKerbalSystem
{
    /// <summary>
    /// Declared but not used in the shown code.
    /// </summary>
    public enum SystemTheme
    {
        Friendly,
        Special
    }
}
