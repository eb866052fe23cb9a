namespace Valvavel.WebApp.Framework
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;

    /// <summary>
    /// A class with an attached property used to easily show drag-and-drop hilites for elements.
    /// </summary>
    public static class DragHiliter
    {
        /// <summary>
        /// Created on the first Hilite and reused until RemoveHilite. Its children are the hilites,
        /// in the same order as _targetElements, and UpdateLayout pairs them by index.
        /// </summary>
        static Canvas _canvas;

        static Panel _ownerPanel;
        /// <summary>
        /// This state is static, so only one set of hilites exists at a time across the whole
        /// application.
        /// </summary>
        static IList<FrameworkElement> _targetElements;

        public static readonly DependencyProperty HiliteControlTemplateProperty =
            DependencyProperty.RegisterAttached("HiliteControlTemplate", typeof(ControlTemplate), typeof(DragHiliter),
                                                new PropertyMetadata(default(PropertyChangedCallback)));

        /// <summary>
        /// Gets the value of the HiliteControlTemplate attached property.
        /// </summary>
        /// <param name="obj">The object from which to retrieve the value.</param>
        /// <returns>The value of the attached property.</returns>
        public static ControlTemplate GetHiliteControlTemplate(DependencyObject obj)
        {
            return (ControlTemplate)obj.GetValue(HiliteControlTemplateProperty);
        }

        /// <summary>
        /// Sets the value of the HiliteControlTemplate attached property.
        /// </summary>
        /// <param name="obj">The object on which to set the value.</param>
        /// <param name="value">The value to set.</param>
        public static void SetHiliteControlTemplate(DependencyObject obj, ControlTemplate value)
        {
            obj.SetValue(HiliteControlTemplateProperty, value);
        }

        /// <summary>
        /// Converts a provided object to a Tooltip, attemping to recover an already-existing
        /// parent tooltip if the provided object is a FrameworkElement, otherwise
        /// creating a new tooltip and putting the object in it if it's not already
        /// a tooltip.
        /// </summary>
        /// <param name="o">
        /// The object to convert to a tooltip, or search for its parent instance.
        /// </param>
        /// <returns>A tooltip</returns>
        static ToolTip ConvertToToolTip(object o)
        {
            // Returns the object itself if it is a tooltip, or the tooltip that already contains
            // an element; otherwise it wraps the object in a new tooltip.
            var tt = o as ToolTip;
            if (tt != null)
                return tt;

            var fe = o as FrameworkElement;
            if (fe != null)
            {
                if ((tt = fe.Parent as ToolTip) != null)
                    return tt;
            }

            tt = new ToolTip { Content = o };

            return tt;
        }

        public static void Hilite(Panel ownerPanel, FrameworkElement targetElement)
        {
            DragHiliter.Hilite(ownerPanel, new[] { targetElement });
        }

        public static void Hilite(Panel ownerPanel, IList<FrameworkElement> targetElements)
        {
            if (ownerPanel == null)
                throw new ArgumentNullException();

            if (targetElements == null)
                throw new ArgumentNullException();

            // A hilite shown in another panel is taken down, so the canvas is built in this one.
            if (_canvas != null && _ownerPanel != ownerPanel)
                RemoveHilite(false);

            _ownerPanel = ownerPanel;

            if(_targetElements!=null)
            {
                // See if the same hilite is already shown, in which case leave it alone.
                if (_targetElements.Count == targetElements.Count)
                {
                    // The comparison is by reference and position, so the same elements in a
                    // different order count as a new set and are rebuilt.
                    var foundDifference = false;

                    for (int i = 0; i < _targetElements.Count; i++)
                    {
                        if (_targetElements[i] != targetElements[i])
                        {
                            foundDifference = true;
                            break;
                        }
                    }

                    if (!foundDifference)
                    {
                        UpdateLayout();
                        return;
                    }
                }

                // Detach the previous targets so they stop triggering updates and are no longer
                // referenced by the static handler.
                foreach (var element in _targetElements)
                    element.LayoutUpdated -= Element_LayoutUpdated;
            }

            _targetElements = targetElements;

            var controlTemplate = GetHiliteControlTemplate(_ownerPanel);

            // The canvas is added as the last child of the owner panel, so the hilites draw above
            // the panel's other children.
            if (_canvas == null)
            {
                _canvas = new Canvas();
                _ownerPanel.Children.Add(_canvas);
            }
            else
                _canvas.Children.Clear();

            foreach (var element in _targetElements)
            {
                // A layout change on any target repositions every hilite, not only its own.
                element.LayoutUpdated += Element_LayoutUpdated;

                var dragHilite = new DragHilite();

                if (controlTemplate != null)
                {
                    dragHilite.Template = controlTemplate;
                    // Apply the template right away so the hilite has its visual tree before its
                    // first sizing.
                    dragHilite.ApplyTemplate();
                }

                // Adding in target order keeps the index pairing that UpdateLayout relies on.
                _canvas.Children.Add(dragHilite);
            }

            // Force an update so the hilites quickly have their initial position.
            _canvas.UpdateLayout();
            DragHiliter.UpdateLayout();
        }

        public static void RemoveHilite(bool animate)
        {
            // With nothing shown this does nothing, so calling it twice is harmless.
            if (_targetElements == null)
                return;

            foreach (var element in _targetElements)
                element.LayoutUpdated -= Element_LayoutUpdated;

            // Cleared before the animation starts so layout events no longer move the hilites
            // while they shrink.
            _targetElements = null;

            if (animate)
            {
                var storyboard = new Storyboard();

                // Create a shrink animation on each DragHilite.
                foreach (DragHilite hilite in _canvas.Children)
                {
                    // Setup transforms that take the target's RenderTransform and apply
                    // it to the hilite, we need this to animate them properly.
                    var scaleTransform = new ScaleTransform();
                    scaleTransform.ScaleX = 1;
                    scaleTransform.ScaleY = 1;

                    // Scale around the hilite's own middle. For example, 200 by 50 gives a center
                    // of (100, 25), so it shrinks toward its center.
                    scaleTransform.CenterX = hilite.ActualWidth / 2;
                    scaleTransform.CenterY = hilite.ActualHeight / 2;

                    var transformGroup = new TransformGroup();
                    transformGroup.Children.Add(scaleTransform);
                    // The scale is applied first and the existing placement transform second, so
                    // the shrink happens in the hilite's own space before it is moved onto the
                    // target.
                    transformGroup.Children.Add(hilite.RenderTransform);

                    hilite.RenderTransform = transformGroup;

                    // Setup animations
                    var duration = new Duration(TimeSpan.FromMilliseconds(500));
                    var easingFunction = new QuinticEase { EasingMode = EasingMode.EaseIn };

                    // Animate the hilite scaling
                    var widthAnimation = new DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = duration,
                        EasingFunction = easingFunction
                    };
                    Storyboard.SetTarget(widthAnimation, scaleTransform);
                    Storyboard.SetTargetProperty(widthAnimation, new PropertyPath(ScaleTransform.ScaleXProperty));

                    var heightAnimation = new DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = duration,
                        EasingFunction = easingFunction
                    };
                    Storyboard.SetTarget(heightAnimation, scaleTransform);
                    Storyboard.SetTargetProperty(heightAnimation, new PropertyPath(ScaleTransform.ScaleYProperty));

                    storyboard.Children.Add(widthAnimation);
                    storyboard.Children.Add(heightAnimation);
                }

                // Keep the old panel and canvas for the Completed handler and clear the statics. A
                // Hilite call during the 500 ms animation then builds a new canvas instead of
                // reusing the one being removed.
                var oldOwnerPanel = _ownerPanel;
                var oldCanvas = _canvas;
                _canvas = null;
                _ownerPanel = null;
                
                // Remove the canvas once the animation completes
                storyboard.Completed += (s, e) =>
                {
                    oldOwnerPanel.Children.Remove(oldCanvas);
                    oldCanvas.Children.Clear();
                };

                storyboard.Begin();
            }
            else
            {
                _ownerPanel.Children.Remove(_canvas);
                _canvas.Children.Clear();
                _canvas = null;
                _ownerPanel = null;
            }
        }

        static void UpdateLayout()
        {
            var index = 0;

            foreach (var element in _targetElements)
            {
                var dragHilite = (DragHilite)_canvas.Children[index++];
                dragHilite.Width = element.ActualWidth;
                dragHilite.Height = element.ActualHeight;

                // The transform from the target to the canvas carries its position and any render
                // transforms, so the hilite sits exactly over the target.
                var transform = element.TransformToVisual(_canvas);
                dragHilite.RenderTransform = (Transform)transform;
            }
        }

        static void Element_LayoutUpdated(object sender, EventArgs e)
        {
            // Layout events can still arrive after RemoveHilite has cleared the targets.
            if(_targetElements!=null)
                UpdateLayout();
        }
    }
}
