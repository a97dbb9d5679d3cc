using System.Windows;

namespace Draridex.AlsaliaDownloader
{
    public partial class App
        : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Logging is configured from the program's .config file.
            log4net.Config.XmlConfigurator.Configure();
            base.OnStartup(e);
        }
    }
}
