/*
 * Holds the settings that tie a Command to a public event of a FrameworkElement. BindEvent finds
 * the event by reflection, and Dispose later detaches EventHandler from it.
 */
using System;
using System.Reflection;
using System.Windows;

namespace Valvavel.WebApp.Framework {
	public class CommandBinding : PropertyChangedNotifier, IDisposable {
		private bool disposed = false;

		public FrameworkElement Owner { get; private set; }

		public Command Command { get; set; }

		public string EventName { get; private set; }

		public EventInfo Event { get; private set; }

		public Delegate EventHandler { get; private set; }

		public DependencyProperty TextProperty { get; set; }

		public bool CaptureToolTip { get; set; }

		public CommandCaptionMode CaptionMode { get; set; }

		public CommandAvailabilityCue AvailabilityCue { get; internal set; }

		public CommandBinding() {
			CaptureToolTip = true;
		}

		/// <summary>
		/// Searches only the public instance events of the owner's runtime type. An unknown name
		/// throws InvalidOperationException after Owner and EventName have already been set.
		/// </summary>
		public void BindEvent(FrameworkElement owner, string eventName) {
			EventName = eventName;
			Owner = owner;
			Event = Owner.GetType().GetEvent(EventName,
				BindingFlags.Public | BindingFlags.Instance);
			if (Event == null) {
				throw new InvalidOperationException(string.Format(
					"Could not resolve event name {0}", EventName));
			}
		}

		/// <summary>
		/// Detaches at most once, and only after BindEvent has found an event.
		/// </summary>
		public void Dispose() {
			if (!disposed && Event != null) {
				Event.RemoveEventHandler(Owner, EventHandler);
				disposed = true;
			}
		}

	}
}
