/*
 * A PostSharp Laos composition aspect that adds INotifyPropertyChanged to the types it is applied
 * to. Each target instance gets its own NotifyPropertyChangedImplementation, built from that
 * instance, and the interface calls go to it.
 */
using System;
using System.ComponentModel;
using PostSharp.Extensibility;
using PostSharp.Laos;

namespace Draridex.AlsaliaDownloader.Aspects
{
    [Serializable]
    internal class NotifyPropertyChangedAspect : CompositionAspect
    {
        public override object CreateImplementationObject(InstanceBoundLaosEventArgs eventArgs)
        {
            return new NotifyPropertyChangedImplementation(eventArgs.Instance);
        }

        public override Type GetPublicInterface(Type containerType)
        {
            return typeof(INotifyPropertyChanged);
        }

        public override CompositionAspectOptions GetOptions()
        {
            // Requests a generated accessor for the implementation object, and tells the aspect to
            // skip types that already implement the interface.
            return CompositionAspectOptions.GenerateImplementationAccessor | CompositionAspectOptions.IgnoreIfAlreadyImplemented;
        }
    }
}
