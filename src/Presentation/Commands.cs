/*
 * Provides the application's routed commands as shared static instances that views and handlers
 * refer to. Each one is created with no name, owner type or input gestures, so key bindings must
 * be attached where the command is used.
 */
using System.Windows.Input;

namespace Draridex.AlsaliaDownloader.Presentation
{
    public static class Commands
    {
        #region Fields
        /// <summary>
        /// A RoutedCommand runs no code of its own. Executing it raises routed events that reach
        /// CommandBindings in the element tree, and those bindings match by instance, so a handler
        /// works only with the object this field held when the binding was made.
        /// </summary>
        public static RoutedCommand CheckBook = new RoutedCommand();
        public static RoutedCommand CheckBookUsing = new RoutedCommand();
        public static RoutedCommand DownloadBook = new RoutedCommand();
        public static RoutedCommand DownloadBookUsing = new RoutedCommand();
        public static RoutedCommand SaveBook = new RoutedCommand();
        public static RoutedCommand ClearLogs = new RoutedCommand();
        public static RoutedCommand ClearPage = new RoutedCommand();
        public static RoutedCommand DownloadPage = new RoutedCommand();
        public static RoutedCommand RedownloadPage = new RoutedCommand();
        public static RoutedCommand OpenPage = new RoutedCommand();
        public static RoutedCommand SelectAll = new RoutedCommand();
        public static RoutedCommand UnselectAll = new RoutedCommand();
        public static RoutedCommand DownloadSelected = new RoutedCommand();
        public static RoutedCommand DownloadSelectedUsing = new RoutedCommand();
        public static RoutedCommand DoWithSelection = new RoutedCommand();
        public static RoutedCommand Options = new RoutedCommand();
        public static RoutedCommand Ban = new RoutedCommand();
        public static RoutedCommand Unban = new RoutedCommand();
        public static RoutedCommand Import = new RoutedCommand();
        public static RoutedCommand Test = new RoutedCommand();
        public static RoutedCommand TestAll = new RoutedCommand();
        public static RoutedCommand OK = new RoutedCommand();
        public static RoutedCommand Cancel = new RoutedCommand();
        #endregion
    }
}
