namespace PririVik
{
    /// <summary>
    /// The status line under "Tap your card"; empty text hides it.
    /// </summary>
    public record TapCardStatusMessage(string StatusText);
}
