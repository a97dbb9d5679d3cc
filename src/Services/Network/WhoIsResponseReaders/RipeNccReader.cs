/*
 * Supplies "%" as the Comment value to BaseReader; all other reading behavior is inherited.
 */
using System;

namespace Draridex.AlsaliaDownloader.Services.Network.WhoIsResponseReaders
{
    internal class RipeNccReader
        : BaseReader
    {
        protected override String Comment
        {
            get
            {
                return "%";
            }
        }
    }
}
