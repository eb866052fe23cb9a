/*
 * Raises the endpoint's public events. Each event is queued onto Deployment.Current.Dispatcher
 * with BeginInvoke, so subscribers run later on that dispatcher's thread rather than inside the
 * internal On... caller. OnPropertyChanged also writes the new value into MutableSystemProperties,
 * which backs SystemProperties.
 */
using System;
using System.Windows;
using Valvavel.Device.Greenglass;

namespace Valvavel.WebApp.Framework.Greenglass
{
    public partial class EndPoint
    {
        public event EventHandler<ProcessTerminatedEventArgs> ProcessTerminated;
        public event EventHandler<GreenglassEventArgs> EventNotificationReceived;
        public event EventHandler<GreenglassPropertyChangedEventArgs> PropertyChanged;
        public event EventHandler WantsToDisconnect;

        internal void OnProcessTerminated(ProcessTerminatedNotification message)
        {
            // The delegate is copied to a local first, so a handler removed between the null check
            // and the call cannot leave a null to invoke.
            var processTerminated = ProcessTerminated;

            if (processTerminated != null)
                Deployment.Current.Dispatcher.BeginInvoke(processTerminated, this, message.TerminationArgs);
        }

        internal virtual void OnPropertyChanged(GreenglassPropertyChangedEventArgs args)
        {
            // The value is stored even before initialization, but the event is raised only once
            // IsInitialized is true.
            MutableSystemProperties[args.Property] = args.Value;

            var propertyChanged = PropertyChanged;

            if (propertyChanged != null && IsInitialized)
                Deployment.Current.Dispatcher.BeginInvoke(propertyChanged, this, args);
        }

        internal virtual void OnEvent(GreenglassEventArgs args)
        {
            var eventReceived = EventNotificationReceived;

            if (eventReceived != null)
                Deployment.Current.Dispatcher.BeginInvoke(eventReceived, this, args);
        }

        internal void OnWantsToDisconnect()
        {
            var wantsToDisconnect = WantsToDisconnect;

            if (wantsToDisconnect != null)
                Deployment.Current.Dispatcher.BeginInvoke(wantsToDisconnect, this, EventArgs.Empty);
        }
    }
}
