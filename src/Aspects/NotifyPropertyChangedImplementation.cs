/*
 * Raises property-change notifications on behalf of another object. Handlers subscribe through the
 * PropertyChanged event, and RaisePropertyChanged invokes them with the stored context object as
 * the sender instead of this instance.
 */
using System;
using System.ComponentModel;

namespace Draridex.AlsaliaDownloader.Aspects
{
    [Serializable]
    class NotifyPropertyChangedImplementation : INotifyPropertyChanged
    {
        private object m_context;

        /// <summary>
        /// Handlers are excluded from serialization, so a deserialized instance starts with no
        /// subscribers until they attach again.
        /// </summary>
        [NonSerialized]
        private PropertyChangedEventHandler PropertyChangedHandler;

        public NotifyPropertyChangedImplementation(object context)
        {
            m_context = context;
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedHandler += value;
            }

            remove
            {
                PropertyChangedHandler -= value;
            }
        }

        public void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChangedHandler != null)
            {
                PropertyChangedHandler(m_context, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
