using System;

namespace Valvavel.WebApp.Framework
{
    /// <summary>
    /// Passes an event on to an instance held only weakly, so that the source does not keep the
    /// instance alive; once the instance is collected the events are ignored.
    /// </summary>
    public class WeakEventListener<TInstance, TSource, TEventArgs> where TInstance : class
    {
        private readonly WeakReference _instance;

        public WeakEventListener(TInstance instance, TSource source)
        {
            _instance = new WeakReference(instance);
        }

        public Action<TInstance, object, TEventArgs> OnEventAction { get; set; }

        public void OnEvent(object source, TEventArgs eventArgs)
        {
            var instance = (TInstance)_instance.Target;
            if (instance != null && OnEventAction != null)
                OnEventAction(instance, source, eventArgs);
        }
    }
}
