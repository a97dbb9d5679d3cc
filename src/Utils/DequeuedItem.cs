/*
 * A minimal IDequeuedItem carrying one settable callback; it stays null until assigned.
 */
using System;

namespace Draridex.AlsaliaDownloader.Utils
{
    internal class DequeuedItem : IDequeuedItem
    {
        public Action Callback { get; set; }
    }
}
