/*
 * Response reader that only overrides Comment to return "%"; all other parsing behaviour comes
 * from BaseReader.
 */
namespace Draridex.AlsaliaDownloader.Services.Network.WhoIsResponseReaders
{
    internal class LacnicReader : BaseReader
    {
        #region Overridden Members

        protected override string Comment
        {
            get
            {
                return "%";
            }
        }

        #endregion
    }
}
