/*
 * Shows a ring of nine ellipses that spins while the control runs. Setting IsRunning, a visibility
 * change or unloading calls Start or Stop, which attach or detach the tick handler on one shared
 * DispatcherTimer. Each tick turns a single RotateTransform, and HandleLoaded places the ellipses
 * once. InitializeComponent fills the element fields, so it must run before any handler uses them.
 */
using System;
using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace Valvavel.WebApp.Framework
{
	public class CircularProgressIndicator : UserControl
	{
		/// <summary>
		/// The default is false, so a new control stays idle until IsRunning is set; true calls
		/// Start and false calls Stop.
		/// </summary>
		public static readonly DependencyProperty IsRunningProperty = DependencyProperty.Register("IsRunning", typeof(bool), typeof(CircularProgressIndicator), new PropertyMetadata(false, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CircularProgressIndicator circularProgressIndicator = (CircularProgressIndicator)d;
			if (e.NewValue != e.OldValue)
			{
				if ((bool)e.NewValue)
				{
					circularProgressIndicator.Start();
					return;
				}
				circularProgressIndicator.Stop();
			}
		}));
		private readonly DispatcherTimer _animationTimer;
		internal UserControl userControl;
		internal Viewbox LayoutRoot;
		internal RotateTransform SpinnerRotate;
		internal Ellipse C0;
		internal Ellipse C1;
		internal Ellipse C2;
		internal Ellipse C3;
		internal Ellipse C4;
		internal Ellipse C5;
		internal Ellipse C6;
		internal Ellipse C7;
		internal Ellipse C8;
		private bool _contentLoaded;
		public bool IsRunning
		{
			get
			{
				return (bool)base.GetValue(CircularProgressIndicator.IsRunningProperty);
			}
			set
			{
				base.SetValue(CircularProgressIndicator.IsRunningProperty, value);
			}
		}
		public CircularProgressIndicator()
		{
			this._animationTimer = new DispatcherTimer();
			// At 36 degrees per 75 ms tick, one full turn takes 10 ticks, or 750 ms.
			this._animationTimer.Interval = new TimeSpan(0, 0, 0, 0, 75);
			this.InitializeComponent();
		}
		/// <summary>
		/// The handler is attached before the timer starts, and Stop undoes both steps in reverse
		/// order.
		/// </summary>
		public void Start()
		{
			this._animationTimer.Tick += new EventHandler(this.HandleAnimationTick);
			this._animationTimer.Start();
		}
		public void Stop()
		{
			this._animationTimer.Stop();
			this._animationTimer.Tick -= new EventHandler(this.HandleAnimationTick);
		}
		private void HandleAnimationTick(object sender, EventArgs e)
		{
			// The modulo keeps the angle from 0 up to but not including 360; for example, 324 + 36
			// wraps to 0.
			this.SpinnerRotate.Angle = (this.SpinnerRotate.Angle + 36.0) % 360.0;
		}
		private void HandleLoaded(object sender, RoutedEventArgs e)
		{
			// The nine circles sit pi/5 (36 degrees) apart, from pi to 2.6 pi, on a radius-50
			// circle around (50, 50). For C0, sin(pi)=0 and cos(pi)=-1 give Left 50 and Top 0; C5
			// at 2 pi lands at Left 50 and Top 100.
			this.C0.SetValue(Canvas.LeftProperty, 50.0 + Math.Sin(Math.PI) * 50.0);
			this.C0.SetValue(Canvas.TopProperty, 50.0 + Math.Cos(Math.PI) * 50.0);
			this.C1.SetValue(Canvas.LeftProperty, 50.0 + Math.Sin(3.7699111843077517) * 50.0);
			this.C1.SetValue(Canvas.TopProperty, 50.0 + Math.Cos(3.7699111843077517) * 50.0);
			this.C2.SetValue(Canvas.LeftProperty, 50.0 + Math.Sin(4.39822971502571) * 50.0);
			this.C2.SetValue(Canvas.TopProperty, 50.0 + Math.Cos(4.39822971502571) * 50.0);
			this.C3.SetValue(Canvas.LeftProperty, 50.0 + Math.Sin(5.026548245743669) * 50.0);
			this.C3.SetValue(Canvas.TopProperty, 50.0 + Math.Cos(5.026548245743669) * 50.0);
			this.C4.SetValue(Canvas.LeftProperty, 50.0 + Math.Sin(5.654866776461628) * 50.0);
			this.C4.SetValue(Canvas.TopProperty, 50.0 + Math.Cos(5.654866776461628) * 50.0);
			this.C5.SetValue(Canvas.LeftProperty, 50.0 + Math.Sin(6.283185307179586) * 50.0);
			this.C5.SetValue(Canvas.TopProperty, 50.0 + Math.Cos(6.283185307179586) * 50.0);
			this.C6.SetValue(Canvas.LeftProperty, 50.0 + Math.Sin(6.911503837897545) * 50.0);
			this.C6.SetValue(Canvas.TopProperty, 50.0 + Math.Cos(6.911503837897545) * 50.0);
			this.C7.SetValue(Canvas.LeftProperty, 50.0 + Math.Sin(7.5398223686155035) * 50.0);
			this.C7.SetValue(Canvas.TopProperty, 50.0 + Math.Cos(7.5398223686155035) * 50.0);
			this.C8.SetValue(Canvas.LeftProperty, 50.0 + Math.Sin(8.168140899333462) * 50.0);
			this.C8.SetValue(Canvas.TopProperty, 50.0 + Math.Cos(8.168140899333462) * 50.0);
		}
		private void HandleUnloaded(object sender, RoutedEventArgs e)
		{
			this.Stop();
		}
		/// <summary>
		/// Starts when the control becomes visible and stops when it is hidden, without checking
		/// IsRunning.
		/// </summary>
		private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if ((bool)e.NewValue)
			{
				this.Start();
				return;
			}
			this.Stop();
		}
		/// <summary>
		/// After the first call, _contentLoaded makes every later call return at once. Each cast
		/// throws if a named element has a different type.
		/// </summary>
		[DebuggerNonUserCode]
		public void InitializeComponent()
		{
			if (this._contentLoaded)
			{
				return;
			}
			this._contentLoaded = true;
			Application.LoadComponent(this, new Uri("/Valvavel.WebApp.Framework;component/Utility/CircularProgressIndicator.xaml", UriKind.Relative));
			this.userControl = (UserControl)base.FindName("userControl");
			this.LayoutRoot = (Viewbox)base.FindName("LayoutRoot");
			this.SpinnerRotate = (RotateTransform)base.FindName("SpinnerRotate");
			this.C0 = (Ellipse)base.FindName("C0");
			this.C1 = (Ellipse)base.FindName("C1");
			this.C2 = (Ellipse)base.FindName("C2");
			this.C3 = (Ellipse)base.FindName("C3");
			this.C4 = (Ellipse)base.FindName("C4");
			this.C5 = (Ellipse)base.FindName("C5");
			this.C6 = (Ellipse)base.FindName("C6");
			this.C7 = (Ellipse)base.FindName("C7");
			this.C8 = (Ellipse)base.FindName("C8");
		}
	}
}
