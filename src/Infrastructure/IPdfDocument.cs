namespace Draridex.AlsaliaDownloader.Infrastructure
{
    /// <summary>
    /// Represents a generated PDF document.
    /// </summary>
    public interface IPdfDocument
    {
    }
}
