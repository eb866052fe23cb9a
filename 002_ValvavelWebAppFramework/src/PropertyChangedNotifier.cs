/*
 * Raises PropertyChanged on the thread of the current deployment's dispatcher, so handlers bound
 * to UI elements never run on a worker thread. Either overload runs the handlers at once if the
 * caller is already on that thread; otherwise it queues the raise and returns.
 */
using System.ComponentModel;
using System.Windows;

namespace Valvavel.WebApp.Framework
{
    public class PropertyChangedNotifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (Deployment.Current.Dispatcher.CheckAccess())
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            else
            {
                // BeginInvoke returns without waiting, so the caller may go on before any handler
                // runs; the null check is repeated inside because subscribers can change before
                // the queued call executes.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                    }
                });
            }
        }

        /// <summary>
        /// Takes prebuilt arguments, so a caller can reuse one PropertyChangedEventArgs instance
        /// rather than allocating one per raise.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            if (Deployment.Current.Dispatcher.CheckAccess())
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, args);
                }
            }
            else
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, args);
                    }
                });
            }
        }
    }
}
