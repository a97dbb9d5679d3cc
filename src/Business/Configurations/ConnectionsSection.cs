/*
 * Plain settings holder with a web proxy auto-ban flag and an integer threshold.
 */
namespace Draridex.AlsaliaDownloader.Business.Configurations
{
    public class ConnectionsSection
    {
        public bool AutoBanWebProxies { get; set; }

        public int BanProxyBelow { get; set; }
    }
}
