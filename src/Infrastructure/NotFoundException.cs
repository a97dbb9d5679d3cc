/*
 * A bare ApplicationException subtype for not-found failures, carrying no message or inner
 * exception.
 */
using System;

namespace Draridex.AlsaliaDownloader.Infrastructure
{
    [Serializable]
    public class NotFoundException
        : ApplicationException
    {
        #region Constructors
        public NotFoundException() : base()
        {
        }
        #endregion
    }
}
