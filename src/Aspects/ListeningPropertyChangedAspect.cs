/*
 * A PostSharp method-boundary aspect that raises PropertyChanged for one fixed property name when
 * the method it wraps returns without throwing. It finds the owning object's composed
 * INotifyPropertyChanged implementation through the instance credentials and calls
 * RaisePropertyChanged on it.
 */
#pragma warning disable 1591 // Disables warning "Missing XML comment for publicly visible type or member"

namespace Draridex.AlsaliaDownloader.Aspects
{
    #region ListeningPropertyChangedAspect

    [global::System.Serializable]
    internal class ListeningPropertyChangedAspect : global::PostSharp.Laos.OnMethodBoundaryAspect
    {
        /// <summary>
        /// This name is set once in the constructor and passed unchanged on every successful call.
        /// </summary>
        private string m_propertyName;

        public ListeningPropertyChangedAspect(string propertyName)
        {
            this.m_propertyName = propertyName;
        }

        public override void OnSuccess(global::PostSharp.Laos.MethodExecutionEventArgs eventArgs)
        {
            global::PostSharp.Laos.IComposed<global::System.ComponentModel.INotifyPropertyChanged> instance = (global::PostSharp.Laos.IComposed<global::System.ComponentModel.INotifyPropertyChanged>)((global::PostSharp.Laos.InstanceBoundLaosEventArgs)eventArgs).Instance;
            global::Draridex.AlsaliaDownloader.Aspects.NotifyPropertyChangedImplementation implementation = (global::Draridex.AlsaliaDownloader.Aspects.NotifyPropertyChangedImplementation)instance.GetImplementation(((global::PostSharp.Laos.InstanceBoundLaosEventArgs)eventArgs).InstanceCredentials);
            implementation.RaisePropertyChanged(m_propertyName);
        }
    }

    #endregion
}
