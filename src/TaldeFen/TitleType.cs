namespace TaldeFen
{
    /// <summary>
    /// Stored in the head; selects XAML or GT handling when a file is opened.
    /// </summary>
    public enum TitleType
    {
        XAML,
        GT
    }
}
