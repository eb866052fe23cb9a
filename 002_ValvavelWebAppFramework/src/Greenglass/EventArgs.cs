using System;
using System.Collections.Generic;
using System.Linq;
using Valvavel.Device.Greenglass;
using System.Windows;

namespace Valvavel.WebApp.Framework.Greenglass
{
    ///<summary>
    /// Event Argument Class which carries message
    ///</summary>
    public class MessageEventArgs<T> : EventArgs
        where T : GreenglassMessage
    {
        /// <summary>
        /// The message is stored as given, so a null message is kept and surfaces only when a
        /// handler reads Message.
        /// </summary>
        public MessageEventArgs(T message)
        {
            this.Message = message;
        }

        ///<summary>
        /// Message field
        ///</summary>
        public T Message { get; private set; }
    }

    ///<summary>
    /// Event argument class which carries a endpoint field
    ///</summary>
    public class EndPointEventArgs : EventArgs
    {
        /// <summary>
        /// The endpoint is stored as given, and null is not rejected.
        /// </summary>
        public EndPointEventArgs(EndPoint endPoint)
        {
            this.EndPoint = endPoint;
        }

        ///<summary>
        /// Endpoint field
        ///</summary>
        public EndPoint EndPoint { get; private set; }
    }

    ///<summary>
    /// Event Argument class used to process file drag/drop notificatios from the server
    ///</summary>
    public class FileDragDropNotificationEventArgs : EventArgs, IDragSource
    {
        ///<summary>
        /// Drag Drop Action. Delete a file, copy a file, or move a file
        ///</summary>
        public DragDropAction Action { get; internal set; }
        ///<summary>
        /// X position of the drop (same as the position portion of the FileDragDropMessage)
        ///</summary>
        public int X { get; internal set; }
        ///<summary>
        /// Y position of the drop (same as the position poriton of the FileDragDropMessage
        ///</summary>
        public int Y { get; internal set; }
        ///<summary>
        /// List of items being dragged
        ///</summary>
        public string[] FileNames { get; internal set; }

        /// <summary>
        /// No visual elements are supplied for the drag, and Link is the only effect offered, since
        /// the files live on the server and are referenced rather than copied locally.
        /// </summary>
        DragDropEffects IDragSource.BeginDrag(Point startPoint, Point currentPoint, out FrameworkElement[] elements)
        {
            elements = null;
            return DragDropEffects.Link;
        }

        /// <summary>
        /// Nothing is held while dragging, so a cancelled drag needs no cleanup.
        /// </summary>
        void IDragSource.DragCanceled()
        {
        }

        /// <summary>
        /// The data is handed over in the "FileDrop" format with the file name array itself, so a
        /// drop target receives FileNames as it stands, null included.
        /// </summary>
        object IDragSource.GetDragDropData(bool dropping, FrameworkElement[] draggedElements, DragDropEffects effect, out string format)
        {
            format = "FileDrop";
            return FileNames;
        }
    }
}
