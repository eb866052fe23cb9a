using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using System.Collections.Generic;
using Valvavel.WebApp.Framework.Greenglass;


namespace Valvavel.WebApp.Framework {

	/// <summary>
	/// Synthesizes a double-click event from two left-button presses on Element that fall within
	/// the host's double-click time.
	/// </summary>
	public class MouseExtender {
		private UIElement _element;
		private DispatcherTimer _timer;
		/// <summary>
		/// Static, so every instance shares it; 500 ms applies until the desktop helper is
		/// initialized and supplies the host value.
		/// </summary>
		private static int _doubleClickTime = 500;

		public MouseExtender() {
			var dim = DesktopIntegrationManager.Instance;
			if (dim.IsInitialized) {
				_doubleClickTime = DesktopIntegrationManager.Instance.HostEndPoint.DoubleClickTime;
			} else {
				dim.Initialized += (sender, args) => {
					_doubleClickTime = DesktopIntegrationManager.Instance.HostEndPoint.DoubleClickTime;
				};
			}

		}

		// double click event handler

		private MouseButtonEventHandler _mouseLeftButtonDoubleClickHandlers;
		/// <summary>
		/// Handlers are combined and removed with a compare-and-swap loop, so concurrent add and
		/// remove calls never lose a subscription.
		/// </summary>
		public event MouseButtonEventHandler MouseLeftButtonDoubleClick {
			add {
				MouseButtonEventHandler handlers = _mouseLeftButtonDoubleClickHandlers;
				MouseButtonEventHandler prevHandlers;
				do {
					prevHandlers = handlers;
					MouseButtonEventHandler newHandlers =
						(MouseButtonEventHandler)Delegate.Combine(prevHandlers, value);
					handlers = Interlocked.CompareExchange(ref _mouseLeftButtonDoubleClickHandlers,
						newHandlers, prevHandlers);
				} while (handlers != prevHandlers);
			}
			remove {
				MouseButtonEventHandler handlers = _mouseLeftButtonDoubleClickHandlers;
				MouseButtonEventHandler prevHandlers;
				do {
					prevHandlers = handlers;
					MouseButtonEventHandler newHandlers =
						(MouseButtonEventHandler)Delegate.Remove(prevHandlers, value);
					handlers = Interlocked.CompareExchange(ref _mouseLeftButtonDoubleClickHandlers,
						newHandlers, prevHandlers);
				} while (handlers != prevHandlers);
			}
		}

		public UIElement Element {
			get { return _element; }
			set { 
				// unhook
				if (_element != null) {
					_element.RemoveHandler(UIElement.MouseLeftButtonDownEvent,
						new MouseButtonEventHandler(_element_MouseLeftButtonDown));
				}
				// hook new event source
				_element = value;
				if (_element != null) {
					// The final true also receives presses that are already handled, so clicks
					// that controls consume still count.
					_element.AddHandler(UIElement.MouseLeftButtonDownEvent,
						new MouseButtonEventHandler(_element_MouseLeftButtonDown), true);
				}
			}
		}

		public bool DoubleClickPending {
			get { return _timer != null; }
		}

		// create a handler to see if two left mouse button event occur for the same element
		// in quick succession
		private void _element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			// A pending timer means a first press happened within the interval, so this press
			// completes a double click.
			if (_timer != null) {
				// we already have one single click, this a seond one, so we fire the
				// dbl click event
				if (_mouseLeftButtonDoubleClickHandlers != null) {
					_mouseLeftButtonDoubleClickHandlers(this, e);
				}
				// stop timer and clean up timer
				_timer.Stop();
				_timer.Tick -= _timer_Tick;
				_timer = null;
			} else {
				// create a timer for a max time the double click might take
				_timer = new DispatcherTimer();
				// TimeSpan counts 100 ns ticks, so 500 ms becomes 5,000,000 ticks.
				_timer.Interval = new TimeSpan(_doubleClickTime * 10000 /*10,000 ticks per msec */);
				_timer.Start();
				_timer.Tick += _timer_Tick;
			}
		}

		private void _timer_Tick(object sender, EventArgs e) {
			// called when the double click has timed out, cleanup time
			_timer.Stop();
			// Clearing the timer makes the next press start a new double-click window.
			_timer = null;
		}
	}
}
