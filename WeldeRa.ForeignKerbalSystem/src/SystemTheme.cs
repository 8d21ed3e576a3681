namespace WeldeRa.ForeignKerbalSystem
{
    /// <summary>
    /// The text themes that the main menu window switches between; Localizer.CurrentTheme keeps
    /// the choice in PlayerPrefs.
    /// </summary>
    public enum SystemTheme
    {
        Friendly,
        Special
    }
}
