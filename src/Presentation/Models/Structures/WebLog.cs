/*
 * Pairs a log message's text with its importance.
 */
namespace Draridex.AlsaliaDownloader.Presentation.Models.Structures
{
    public struct WebLog
    {
        public string Message
        {
            get;
            set;
        }

        public WebLogImportance Importance
        {
            get;
            set;
        }
    }
}
