namespace Draridex.AlsaliaDownloader.Services.Network.WhoIsResponseReaders
{
    internal class ArinReader : BaseReader
    {
        /// <summary>
        /// Treats "#" as the comment marker for lines and for trailing text.
        /// </summary>
        protected override string Comment => "#";
    }
}
