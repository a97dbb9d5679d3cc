using System.Windows;

namespace Draridex.AlsaliaDownloader
{
    public partial class App
        : System.Windows.Application
    {
    }
}
