/*
 * Shared routed commands for adding to and removing from lists, for views to wire up through
 * command bindings.
 */
using System.Windows.Input;

namespace Draridex.AlsaliaDownloader.Presentation
{
    public class ListCommands
    {
        static public RoutedCommand Add = new RoutedCommand();
        static public RoutedCommand Remove = new RoutedCommand();
    }
}
