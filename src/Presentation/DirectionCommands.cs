/*
 * Shared routed commands that move a list item to the top, up one place, down one place or to the
 * bottom.
 */
#region Using Directives

using System.Windows.Input;

#endregion

namespace Draridex.AlsaliaDownloader.Presentation
{
    public static class DirectionCommands {
        public static RoutedCommand Top = new RoutedCommand();
        public static RoutedCommand Up = new RoutedCommand();
        public static RoutedCommand Down = new RoutedCommand();
        public static RoutedCommand Bottom = new RoutedCommand();
    }
}
