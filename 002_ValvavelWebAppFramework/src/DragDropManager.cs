using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Valvavel.WebApp.Framework.Greenglass;
using System.Windows.Interop;

namespace Valvavel.WebApp.Framework
{
    /// <summary>
    /// Handles drag and drop operations between wpf elements and the host
    /// </summary>
    /// <remarks>
    /// The Drag operations work differently to Windows because Silverlight out of browser does not support required interop functions to allow us to access native Windows data objects.
    /// We can only begin drop operations where all data is available from the host.  We have to buffer that data in the DIManager so that we can "fake" the drop operation.
    /// To deal with potential timing issues etc, the DIManager initially just starts a "fake" drag operation by sending a "MouseCapture" request to the host, allowing us to track
    /// the mouse move events even when the mouse moves outside the window (unlike proper Silverlight windows where mouse events are only recieved if the mouse is within the window).
    /// We tell the host if there is a drag operation and when/where it ends up.  If it is a valid destination we tell the host and it can send us the data it calls GetData on.  If it can't
    /// drop (or the user cancels with escape key etc) we tell the host and it just releases the mouse.
    /// Because the host gives us a snapshot of the data the drop requires, we have to be able to tell the IDropTarget the data it would have got by calling IDataObject.GetData, hence
    /// the y have a GetDropData method.
    /// </remarks>
    public static class DragDropManager
    {
        /// <summary>
        /// Pixels the mouse must move on either axis from the button-down point before a drag
        /// begins, so ordinary clicks and double clicks are not treated as drags.
        /// </summary>
        const int _dragStartMouseThreshold = 6;

        /// <summary>
        /// Created lazily on the first registration and stays null until then, so drag code that
        /// reads it assumes at least one target was registered.
        /// </summary>
        static List<IDropTarget> _targets = new List<IDropTarget>();
        static bool _watchForDragStart;
        /// <summary>
        /// At most one drag runs at a time; a non-null value blocks source_MouseMove from starting
        /// another.
        /// </summary>
        static DragDropOperation _op;
        /// <summary>
        /// Captured in root coordinates on left button down; the threshold test and the choice of
        /// drag element both measure against it.
        /// </summary>
        static Point _mouseDownPoint;

        /// <summary>
        /// Subscribes to host notifications only when a host endpoint exists, so with no host only
        /// in-app drags are possible.
        /// </summary>
        static DragDropManager()
        {
            var hostEndPoint = DesktopIntegrationManager.Instance.HostEndPoint;
            if (hostEndPoint != null)
                hostEndPoint.FileDragDropNotificationReceived += hostEndPoint_FileDragDropNotificationReceived;
        }

        /// <summary>
        /// Host-driven drags pass the event args as the drag source; Drag and Drop assume an
        /// earlier Start has set _op, while Exit checks for null.
        /// </summary>
        static void hostEndPoint_FileDragDropNotificationReceived(object sender, FileDragDropNotificationEventArgs e)
        {
            if (e.Action == DragDropAction.Start)
            {
                // We need to focus the main UserControl so that we can recieve notification of the keydown event (which allows us to cancel the drag op)
                var rootControl = Application.Current.RootVisual as Control;
                if (rootControl != null)
                    rootControl.Focus();
                
                // The negative infinity start point makes UpdateDrag skip hit testing until the
                // host sends real coordinates.
                _op = new DragDropOperation(e, new Point(double.NegativeInfinity, double.NegativeInfinity));
                _op.BeginDrag(new Point(e.X, e.Y));
            }
            else if (e.Action == DragDropAction.Drag)
                _op.UpdateDrag(new Point(e.X, e.Y));
            else if (e.Action == DragDropAction.Drop)
            {
                // OnDrop always ends up calling EndDrag, so clearing _op here only drops the
                // manager's reference.
                _op.OnDrop();
                _op = null;
            }
            else if (e.Action == DragDropAction.Exit && _op != null)
            {
                // The drag left without a drop, so cancel the current operation.
                _op.EndDrag(true);
                _op = null;
            }
        }

        public static void RegisterDragSource(IDragSource source)
        {
            // don't do anything in design mode...
            if (Application.Current.RootVisual != null
                && DesignerProperties.GetIsInDesignMode(Application.Current.RootVisual))
                return;

            // The cast throws for sources that are not UIElements; unlike RegisterDropTarget there
            // is no friendlier check.
            UIElement element = (UIElement)source;
            // Passing true for handledEventsToo still delivers button events that child controls
            // have already handled, such as grid rows marking clicks handled.
            element.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(source_MouseLeftButtonDown), true);
            element.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(source_MouseLeftButtonUp), true);
            element.MouseMove += new MouseEventHandler(source_MouseMove);
        }

        public static void UnregisterDragSource(IDragSource source)
        {
            // Removing a new delegate instance works because delegates for the same static method
            // compare equal.
            UIElement element = (UIElement)source;
            element.RemoveHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(source_MouseLeftButtonDown));
            element.RemoveHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(source_MouseLeftButtonUp));
            element.MouseMove -= new MouseEventHandler(source_MouseMove);
        }

        public static void RegisterDropTarget(IDropTarget targetElement)
        {
            // don't do anything in design mode...
            if (Application.Current.RootVisual != null
                && DesignerProperties.GetIsInDesignMode(Application.Current.RootVisual))
                return;

            // UpdateDrag casts each target to UIElement for hit testing, so non-UIElements are
            // rejected here.
            UIElement element = targetElement as UIElement;
            if (element == null)
                throw new ArgumentException("targetElement must be of type UIElement");

            if (_targets == null)
                _targets = new List<IDropTarget>();

            // Nothing prevents duplicates; a target registered twice needs two Unregister calls to
            // be fully removed.
            _targets.Add(targetElement);
        }

        public static void UnregisterDropTarget(IDropTarget targetElement)
        {
            if (_targets != null)
                _targets.Remove(targetElement);
        }

        /// <summary>
        /// Drop targets call this while handling Drag or Drop to get the data the source supplies
        /// for the given effect.
        /// </summary>
        public static object GetDropData(DragDropEffects effect, out string format)
        {
            if (_op == null)
                throw new InvalidOperationException("No drag operation is in progress");

            return _op.GetDropData(effect, out format);
        }

        public static string GetDropDataFormat(DragDropEffects effect)
        {
            if (_op == null)
                throw new InvalidOperationException("No drag operation is in progress");

            // Fetches the data only to learn its format; the data object itself is discarded.
            string format;
            _op.GetDropData(effect, out format);
            return format;
        }

        public static bool IsCurrentDragSource(IDragSource querySource)
        {
            if (_op == null)
                throw new InvalidOperationException("No drag operation is in progress");

            return _op.IsCurrentDragSource(querySource);
        }

        #region Nested Classes

        /// <summary>
        /// State for one drag: a transparent full-window popup canvas captures the mouse and
        /// carries the drag image while targets are hit tested under it.
        /// </summary>
        class DragDropOperation
        {
            DragImage       _dragImage;
            IDragSource     _dragSource;
            FrameworkElement[] _dragElements;
            IDropTarget     _dropTarget;
            DragDropEffects _availableOps;
            DragDropEffects _finalOp;

            Popup           _overlayPopup;
            Canvas          _dragCanvas;
            Point           _mousePoint;
            TranslateTransform   _elementToDragPointXform;

            bool            _dropping;

            public DragDropOperation(IDragSource dragSource, Point currentMousePoint)
            {
                _dragSource              = dragSource;
                _mousePoint              = currentMousePoint;
            }

            internal event EventHandler DragEnded;

            public object GetDropData(DragDropEffects effect, out string format)
            {
                // Tells the source whether a drop is under way, so it can return preview data
                // while dragging and the real payload on drop.
                return _dragSource.GetDragDropData(_dropping, _dragElements, effect, out format);
            }

            public bool IsCurrentDragSource(IDragSource querySource)
            {
                return querySource == _dragSource && _dragSource != null;
            }

            public bool BeginDrag(Point startMousePoint)
            {
                try
                {
                    // The source reports which effects it allows and which elements to show; None
                    // means it refuses, and no visuals are created.
                    _availableOps           = _dragSource.BeginDrag(startMousePoint, _mousePoint, out _dragElements);
                    if (_availableOps == DragDropEffects.None)
                        return false;

                    if (_overlayPopup == null)
                    {
                        _overlayPopup               = new Popup();
                        _dragCanvas                 = new Canvas();
                        _dragCanvas.Background      = new SolidColorBrush(Colors.Transparent);
                        _overlayPopup.Child         = _dragCanvas;
                        _dragCanvas.MouseMove      += new MouseEventHandler(_dragCanvas_MouseMove);
                        _dragCanvas.MouseLeftButtonUp += new MouseButtonEventHandler(_dragCanvas_MouseLeftButtonUp);
                        _dragCanvas.MouseEnter += new MouseEventHandler(_dragCanvas_MouseEnter);
                    }

                    // The canvas is sized to the whole plugin content so it can catch mouse events
                    // anywhere in the window.
                    _dragCanvas.Width = System.Windows.Application.Current.Host.Content.ActualWidth;
                    _dragCanvas.Height = System.Windows.Application.Current.Host.Content.ActualHeight;

                    // Get the element which contains the mousedown point.  This will be different to the _op.DragSource if the _op.DragSource
                    // is no longer visible.

                    UIElement dragSourceUIElement = null;
                    // Picks the dragged element whose bounds contain the button-down point; if
                    // none does, the transform below is taken from the root itself.
                    if (_dragElements != null && _dragElements.Length > 0)
                        dragSourceUIElement = _dragElements.FirstOrDefault(e => e.GetBoundsRelativeTo(Application.Current.RootVisual).Value.Contains(_mouseDownPoint));

                    // Work out translation from mouse hotspot to overall element (if there is an overall element)
                    var rootToElement       = Application.Current.RootVisual.TransformToVisual(dragSourceUIElement);
                    var posInElement        = rootToElement.Transform(startMousePoint);

                    // Negating the hotspot's position inside the element keeps the image offset
                    // from the cursor as it was on grab; grabbing at (10,4) places the image at
                    // mouse minus (10,4).
                    _elementToDragPointXform = new TranslateTransform()
                                                {
                                                    X = -posInElement.X,
                                                    Y = -posInElement.Y
                                                };


                    _dragImage              = new DragImage
                                                {
                                                    DragDropEffect          = _availableOps,
                                                    DragElements            = _dragElements,
                                                    DragOffsetXform         = (Transform)_elementToDragPointXform.Inverse
                                                };

                    _dragCanvas.Children.Add(_dragImage);
                    _overlayPopup.IsOpen    = true;

                    // Without capture the canvas would get no moves or button up outside the
                    // elements, so the drag is abandoned at once.
                    bool capture            = _dragCanvas.CaptureMouse();
                    if (capture == false)
                    {
                        EndDrag(true);
                        return false;
                    }

                    var dragSourceElement = _dragSource as UIElement;
                    if (dragSourceElement != null)
                    {
                        // Key handlers go on the source, which keeps focus, so Escape can cancel
                        // and modifier key changes can re-query the target.
                        dragSourceElement.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(DragDropManager_KeyDown), true);
                        dragSourceElement.AddHandler(UIElement.KeyUpEvent, new KeyEventHandler(DragDropManager_KeyUp), true);
                    }
                }
                catch (Exception ex)
                {
                    // Tears down the popup and capture before the exception propagates, so a
                    // failed start leaves no overlay behind.
                    EndDrag(true);
                    throw ex;
                }

                UpdateDrag();
                return true;
            }

            internal void UpdateDrag(Point mousePoint)
            {
                _mousePoint = mousePoint;
                UpdateDrag();
            }


            internal void UpdateDrag()
            {
                try
                {
                    // Also skips coordinates just left of or above the window, not only the
                    // initial infinity marker.
                    if (_mousePoint.X < 0 || _mousePoint.Y < 0)
                        return; // If this is the main app window, _mouse point will be set to -ve infinity - no need to update the drag until we start the drag

                    var overElements = VisualTreeHelper.FindElementsInHostCoordinates(_mousePoint, Application.Current.RootVisual);

                    // The first registered target found among the elements under the point wins,
                    // in registration order, not visual depth.
                    IDropTarget overTarget = _targets.FirstOrDefault(target => overElements.Contains((UIElement)target));

                    // On a target change the old one gets Leave before the new one gets Enter, and
                    // the effect shown comes from whichever was called last.
                    if (overTarget != _dropTarget)
                    {
                        if (_dropTarget != null)
                            _finalOp = _dropTarget.Drag(_mousePoint, DragState.Leave, _availableOps);

                        if (overTarget != null)
                            _finalOp = overTarget.Drag(_mousePoint, DragState.Enter, _availableOps);
                    }
                    else if (overTarget != null)
                        _finalOp = overTarget.Drag(_mousePoint, DragState.Over, _availableOps);
                    else
                        _finalOp = DragDropEffects.None;

                    _dropTarget = overTarget;

                    // Update drag container image
                    _dragImage.DragDropEffect = _finalOp;
                    // Applies the hotspot offset so the image sits relative to the cursor.
                    var xformedPoint = _elementToDragPointXform.Transform(_mousePoint);
                    var imageTransform = new TranslateTransform
                    {
                        X = xformedPoint.X,
                        Y = xformedPoint.Y
                    };
                    _dragImage.RenderTransform = imageTransform;
                }
                catch (Exception ex)
                {
                    EndDrag(true);
                    throw ex;
                }
            }

            /// <summary>
            /// Sources are told only about cancellation; a completed drop is reported by the
            /// target's Drop call.
            /// </summary>
            internal void EndDrag(bool canceled)
            {
                try
                {
                    if (_dragSource != null)
                    {
                        var dragSourceElement = _dragSource as UIElement;
                        if (dragSourceElement != null)
                        {
                            dragSourceElement.RemoveHandler(UIElement.KeyDownEvent, new KeyEventHandler(DragDropManager_KeyDown));
                            dragSourceElement.RemoveHandler(UIElement.KeyUpEvent, new KeyEventHandler(DragDropManager_KeyUp));
                        }

                        if (canceled)
                            _dragSource.DragCanceled();
                    }
                }
                finally
                {
                    // The finally block always runs teardown and DragEnded, even if the source's
                    // cancel callback throws.
                    if (_overlayPopup != null)
                    {
                        _overlayPopup.IsOpen = false;
                        _dragCanvas.ReleaseMouseCapture();
                        _dragCanvas.Children.Remove(_dragImage);
                    }

                    if (DragEnded != null)
                        DragEnded(this, EventArgs.Empty);
                }
            }

            internal void OnDrop()
            {
                // With no target under the mouse there is nothing to drop on, so the drop becomes
                // a cancel.
                if (_dropTarget != null)
                {
                    _overlayPopup.IsOpen = false; // get it out of the way so the drop target can see the host view
                    try
                    {
                        // Tells GetDropData the source must supply the full payload while Drop
                        // runs.
                        _dropping = true;
                        _dropTarget.Drop(_mousePoint, _finalOp);
                    }
                    finally
                    {
                        _dropping = false;
                        EndDrag(false);
                    }
                }
                else
                    EndDrag(true);
            }

            #region Event Handlers


            void _dragCanvas_MouseEnter(object sender, MouseEventArgs e)
            {
                if (_dragImage != null)
                    _dragImage.Visibility = Visibility.Visible;
            }

            void _dragCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                OnDrop();
            }

            void _dragCanvas_MouseMove(object sender, MouseEventArgs e)
            {
                Point p = e.GetPosition(null);
                // Hides the drag image while the mouse is outside the plugin area, since capture
                // still delivers moves out there.
                if (p.X < 0 || p.X > _dragCanvas.ActualWidth
                    || p.Y < 0 || p.Y > _dragCanvas.ActualHeight)
                {
                    _dragImage.Visibility = Visibility.Collapsed;
                }
                else
                {
                    _dragImage.Visibility = Visibility.Visible;
                }

                // source_MouseLeftButtonUp clears the flag, so moves stop updating once the button
                // is released over a source.
                if (_watchForDragStart)
                    UpdateDrag(p);
            }

            void DragDropManager_KeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                {
                    EndDrag(true);
                    return;
                }
                // Any other key may change the allowed effect, such as Ctrl for copy, so targets
                // are asked again.
                UpdateDrag();
            }

            void DragDropManager_KeyUp(object sender, KeyEventArgs e)
            {
                UpdateDrag();
            }
            #endregion
        }

        #endregion

        #region Process mouse events to start a drag

        static void source_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_watchForDragStart)
                return;

            if (_op != null)
                return;

            var pt              = e.GetPosition(null);
            var dx              = Math.Abs(_mouseDownPoint.X - pt.X);
            var dy              = Math.Abs(_mouseDownPoint.Y - pt.Y);
            if (dx > _dragStartMouseThreshold || dy > _dragStartMouseThreshold)
            {
                // Special case because what happens when we capture the mouse is different for a grid than for a scrollbar.  If we allow dragging from a
                // scrollbar, the scrollbar recognises the "first" mouse down as being also the "second" mouse down when you do a normal double click
                // because the mouse doesn't actually leave the scrollbar, which means that double clicks don't work.  If we capture the mouse when a drag
                // operation starts from a grid (ie two separate grids) we see a mousedown and mousup pair (at the same position) when the second
                // "click" of the double click happens and that causes us to start a new drag op with the same position as the old one, so the drag
                // doesn't actually appear.
                var hitTestElements = VisualTreeHelper.FindElementsInHostCoordinates(pt, (UIElement)sender);
                // Drags from scrollbars and thumbs are suppressed until the next button down, so
                // scrolling and double clicks keep working.
                if (hitTestElements.Any(element => element is ScrollBar || element is Thumb))
                {
                    _watchForDragStart = false;
                    return;
                }

                // Start to drag
                _op = new DragDropOperation((IDragSource)sender, pt);
                // Starts from the button-down point, not the current one, so the image keeps the
                // original grab offset.
                if (!_op.BeginDrag(_mouseDownPoint))
                {
                    _op = null;
                    _watchForDragStart = false;
                }
                else
                   _op.DragEnded += _op_DragEnded;

            }
        }

        /// <summary>
        /// Fires from EndDrag, resetting the manager so the next button down can start a fresh
        /// drag.
        /// </summary>
        static void _op_DragEnded(object sender, EventArgs e)
        {
            _op.DragEnded -= _op_DragEnded;
            _op = null;
            _watchForDragStart = false;
        }


        static void source_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _mouseDownPoint = e.GetPosition(null);
            _watchForDragStart = true;
        }

        static void source_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _watchForDragStart = false;
        }

        #endregion

    }
}
