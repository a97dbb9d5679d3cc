namespace Draridex.AlsaliaDownloader.Business.Configurations
{
    /// <summary>
    /// Represents engine configuration.
    /// </summary>
    public class EngineSection
    {
        /// <summary>
        /// Gets or sets temporary storage type.
        /// </summary>
        public string TemporaryStorageType { get; set; }

        /// <summary>
        /// Gets or sets pdf generator type.
        /// </summary>
        public string PdfGenerator { get; set; }
    }
}
