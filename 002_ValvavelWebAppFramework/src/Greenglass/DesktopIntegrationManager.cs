/*
 * Keeps one TCP connection from the plug-in application to a desktop host on the loopback address
 * and carries framed binary messages over it in both directions. The constructor registers the
 * host end point and then connects. When the connection succeeds, a background thread starts
 * reading frames and a WhoAmI request initialises the host. Each outgoing request is queued on its
 * end point under _lock before its frame is written under _writeLock, so the reader thread can
 * match the response by serial number and handle. Incoming IDs below 0x8000 complete queued
 * requests. Higher IDs are notifications, and the connect and disconnect notices add or remove
 * device end points on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Valvavel.Device.Greenglass;

namespace Valvavel.WebApp.Framework.Greenglass
{
    /// <summary>
    /// The plug-in's link to the desktop host. The first use starts connecting to the host on this
    /// machine, at the port the host page gives as the init parameter "port"; the WhoAmI handshake
    /// then initialises the host end point and raises Initialized. Responses are matched to their
    /// requests by serial number and end point; notifications are routed to their end point.
    /// </summary>
    public sealed class DesktopIntegrationManager
    {
        /// <summary>
        /// Created eagerly, so the first touch of the type runs the constructor and starts
        /// connecting.
        /// </summary>
        private static readonly DesktopIntegrationManager _instance = new DesktopIntegrationManager();

        /// <summary>
        /// Guards _endPoints, _deviceEndPoints and every end point's request queue; _writeLock only
        /// serialises whole frames on the socket, so two senders never interleave bytes.
        /// </summary>
        private readonly object _lock = new object();
        private readonly object _writeLock = new object();
        /// <summary>
        /// Handle to end point, consulted by the reader thread to route every incoming message;
        /// holds the host under HostEndPointHandle and device end points from the moment their
        /// connect notice arrives.
        /// </summary>
        private readonly Dictionary<long, EndPoint> _endPoints = new Dictionary<long, EndPoint>();
        /// <summary>
        /// Only device end points whose properties have been read, added and removed on the UI
        /// thread.
        /// </summary>
        private readonly List<EndPoint> _deviceEndPoints = new List<EndPoint>();
        private readonly HostEndPoint _host = new HostEndPoint();
        /// <summary>
        /// Stays null if the connection never succeeds, and then every request fails through its
        /// failure handler.
        /// </summary>
        private SocketStream _stream;

        private DesktopIntegrationManager()
        {
            // Registered before connecting so the WhoAmI response, addressed to this handle, finds
            // its end point.
            _endPoints[HostEndPoint.HostEndPointHandle] = _host;
            Connect();
        }

        public static DesktopIntegrationManager Instance
        {
            get { return _instance; }
        }

        /// <summary>Null until the handshake with the host is done.</summary>
        public HostEndPoint HostEndPoint { get; private set; }

        public bool IsInitialized { get; private set; }

        /// <summary>Raised on the connection's thread once the host end point is ready.</summary>
        public event EventHandler Initialized;

        /// <summary>Raised on the UI thread when a device end point is ready, or gone.</summary>
        public event EventHandler<EndPointEventArgs> EndPointAdded;
        public event EventHandler<EndPointEventArgs> EndPointRemoved;

        /// <summary>The initialised device end points (the host is not among them); read on the UI thread.</summary>
        public IEnumerable<EndPoint> DeviceEndPoints
        {
            get
            {
                // Returns a copy so callers enumerate a snapshot while the reader thread changes
                // the list.
                lock (_lock)
                    return _deviceEndPoints.ToArray();
            }
        }

        private void Connect()
        {
            string portText;
            int port;
            var host = Application.Current == null ? null : Application.Current.Host;
            // Without a host, a "port" parameter or an integer value, for example "abc", nothing
            // connects and nothing reports it.
            if (host == null || !host.InitParams.TryGetValue("port", out portText) || !int.TryParse(portText, out port))
                return;
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            var args = new SocketAsyncEventArgs { RemoteEndPoint = new IPEndPoint(IPAddress.Loopback, port) };
            args.Completed += (s, e) => Connected(socket, e);
            // ConnectAsync returns false when it completed synchronously, and then Completed is
            // not raised, so the result is handled here.
            if (!socket.ConnectAsync(args))
                Connected(socket, args);
        }

        private void Connected(Socket socket, SocketAsyncEventArgs args)
        {
            // A failed connect leaves _stream null and IsInitialized false for the life of the
            // instance.
            if (args.SocketError != SocketError.Success)
                return;
            // An infinite timeout lets the reader block between frames for as long as the
            // connection lives.
            _stream = new SocketStream(socket) { ReadTimeout = Timeout.Infinite };
            new Thread(ReadMessages) { IsBackground = true, Name = "Greenglass reader" }.Start();

            SendAsyncRequest(_host, new WhoAmIRequest(), response =>
            {
                // Runs on the reader thread because no dispatcher is given; values cached on the
                // host before this keep their place unless the host reports them.
                _host.Initialize(WithCachedProperties(_host, ((WhoAmIResponse)response).Properties));
                HostEndPoint = _host;
                IsInitialized = true;
                var initialized = Initialized;
                if (initialized != null)
                    initialized(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Sends a request to an end point. The success handler gets the response, the failure
        /// handler a FailureResponse; with a dispatcher they run through it, else on the
        /// connection's thread.
        /// </summary>
        public void SendAsyncRequest(EndPoint endPoint, GreenglassRequest request, Action<GreenglassResponse> successHandler,
            Action<FailureResponse> failureHandler = null, Dispatcher dispatcher = null)
        {
            var info = new RequestInfo
            {
                Request = request,
                CompletionHandler = successHandler,
                ErrorHandler = failureHandler,
                ResponseDispatcher = dispatcher
            };
            // Queued before writing because the reader thread may receive the response before
            // Write returns; an unqueued serial would be dropped as unmatched.
            lock (_lock)
                endPoint.QueueRequest(info);
            // The handle is set before Serialize because EndPointRequest writes it into the
            // payload.
            var endPointRequest = request as EndPointRequest;
            if (endPointRequest != null)
                endPointRequest.EndPointHandle = endPoint.Handle;

            // The whole frame is built in memory so a single Write under _writeLock sends it
            // contiguously.
            var frame = new MemoryStream();
            var writer = new BinaryWriter(frame);
            request.Serialize(writer);
            writer.Flush();
            try
            {
                if (_stream == null)
                    throw new IOException("The desktop host is not connected");
                lock (_writeLock)
                    _stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
            }
            catch (Exception ex)
            {
                // If the reader already dequeued this serial, info is null and no failure is
                // delivered, so a request gets at most one answer here.
                lock (_lock)
                    info = endPoint.TryDequeueRequest(request.SerialNumber);
                if (info != null)
                {
                    var failure = new FailureResponse { ErrorMessage = ex.Message };
                    failure.Answer(request);
                    Deliver(info.ErrorHandler, failure, info.ResponseDispatcher);
                }
            }
        }

        /// <summary>
        /// A null handler drops the response; with a dispatcher the handler is queued, otherwise it
        /// runs at once on the calling thread, which is the reader thread or, for write failures,
        /// the sender's thread.
        /// </summary>
        private static void Deliver<T>(Action<T> handler, T response, Dispatcher dispatcher) where T : GreenglassResponse
        {
            if (handler == null)
                return;
            if (dispatcher != null)
                dispatcher.BeginInvoke(handler, response);
            else
                handler(response);
        }

        private void ReadMessages()
        {
            var reader = new BinaryReader(_stream);
            // IOException, including EndOfStreamException when the stream ends inside a header,
            // and SocketException end the reader quietly; nothing reconnects.
            try
            {
                while (true)
                {
                    // Frame header: u16 message ID, then i32 payload length; for example a length
                    // of 12 reads exactly 12 payload bytes next.
                    var id = (MessageID)reader.ReadUInt16();
                    var length = reader.ReadInt32();
                    var payload = reader.ReadBytes(length);
                    // ReadBytes returns fewer bytes only when the stream ended, so a short payload
                    // stops reading.
                    if (payload.Length < length)
                        break;
                    try
                    {
                        // Each payload gets its own reader, so a handler that reads too little or
                        // fails midway leaves the next frame aligned.
                        Dispatch(id, new BinaryReader(new MemoryStream(payload)));
                    }
                    catch (Exception ex)
                    {
                        // A handler that fails on this thread fails as an unhandled exception of the application.
                        var failure = ExceptionDispatchInfo.Capture(ex);
                        // Rethrown on the UI thread with its original stack trace; the reader loop
                        // carries on with the next frame.
                        Deployment.Current.Dispatcher.BeginInvoke(() => failure.Throw());
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (SocketException)
            {
            }
        }

        private EndPoint FindEndPoint(long handle)
        {
            EndPoint endPoint;
            lock (_lock)
                return _endPoints.TryGetValue(handle, out endPoint) ? endPoint : null;
        }

        private void Dispatch(MessageID id, BinaryReader reader)
        {
            // Every incoming payload starts with the same serial number and handle that requests
            // carry.
            var serial = reader.ReadUInt32();
            var handle = reader.ReadInt64();
            // Checked before the lookup because this handle is not registered yet.
            if (id == MessageID.EndPointConnectedNotification)
            {
                AddDeviceEndPoint(handle);
                return;
            }
            var endPoint = FindEndPoint(handle);
            // Messages for unknown or removed handles are dropped, responses included.
            if (endPoint == null)
                return;

            if ((ushort)id < 0x8000)
            {
                RequestInfo info;
                lock (_lock)
                    info = endPoint.TryDequeueRequest(serial);
                // A serial that was already failed locally or answered before is ignored.
                if (info == null)
                    return;
                // IDs not listed in CreateResponse yield a SuccessResponse.
                var response = CreateResponse(id);
                // Answer comes before ReadBody because some bodies, such as
                // FileSystemEntryInfoResponse, read the request to decide what to build.
                response.Answer(info.Request);
                response.ReadBody(reader, endPoint);
                var failure = response as FailureResponse;
                if (failure != null)
                    Deliver(info.ErrorHandler, failure, info.ResponseDispatcher);
                else
                    Deliver(info.CompletionHandler, response, info.ResponseDispatcher);
                return;
            }

            // Notification IDs not listed here are ignored along with their payload.
            switch (id)
            {
                case MessageID.ProcessTerminatedNotification:
                    endPoint.OnProcessTerminated(new ProcessTerminatedNotification
                    {
                        EndPointHandle = handle,
                        TerminationArgs = new ProcessTerminatedEventArgs { Handle = reader.ReadInt64(), ExitCode = reader.ReadInt32() }
                    });
                    break;
                case MessageID.FileDragDropNotification:
                    // Drag and drop always goes to the host end point, though the frame's handle
                    // must still resolve to a registered end point.
                    _host.OnDragDropNotification(new FileDragDropNotificationEventArgs
                    {
                        Action = (DragDropAction)reader.ReadByte(),
                        X = reader.ReadInt32(),
                        Y = reader.ReadInt32(),
                        FileNames = GreenglassCodec.ReadStrings(reader)
                    });
                    break;
                case MessageID.EventNotification:
                    endPoint.OnEvent(new GreenglassEventArgs { Event = (EventID)reader.ReadUInt16(), Argument = reader.ReadInt64() });
                    break;
                case MessageID.EndPointDisconnectedNotification:
                    RemoveDeviceEndPoint(endPoint);
                    break;
                case MessageID.EndPointWantsToDisconnectNotification:
                    endPoint.OnWantsToDisconnect();
                    break;
                case MessageID.PropertyChangedNotification:
                    // Count, then per step a u16 property and an i32 index; a count of 0 gives an
                    // empty path.
                    var path = new PropertyPathComponent[reader.ReadInt32()];
                    for (int i = 0; i < path.Length; i++)
                        path[i] = new PropertyPathComponent { Property = (PropertyID)reader.ReadUInt16(), Index = reader.ReadInt32() };
                    var property = (PropertyID)reader.ReadUInt16();
                    endPoint.OnPropertyChanged(new GreenglassPropertyChangedEventArgs
                    {
                        Path = path,
                        Property = property,
                        Value = GreenglassCodec.ReadValue(reader, property)
                    });
                    break;
            }
        }

        private static GreenglassResponse CreateResponse(MessageID id)
        {
            switch (id)
            {
                case MessageID.WhoAmIResponse: return new WhoAmIResponse();
                case MessageID.FailureResponse: return new FailureResponse();
                case MessageID.FileSystemEntryInfoResponse: return new FileSystemEntryInfoResponse();
                case MessageID.FileOpenResponse: return new FileOpenResponse();
                case MessageID.FileReadResponse: return new FileReadResponse();
                case MessageID.FolderContentsResponse: return new FolderContentsResponse();
                case MessageID.GetPropertiesResponse: return new GetPropertiesResponse();
                case MessageID.ProcessLaunchResponse: return new ProcessLaunchResponse();
                default: return new SuccessResponse();
            }
        }

        /// <summary>Keeps the values that changed before the end point was initialised.</summary>
        private static Dictionary<PropertyID, object> WithCachedProperties(EndPoint endPoint, Dictionary<PropertyID, object> properties)
        {
            // Values from the host win; cached ones only fill properties the host did not send.
            foreach (var cached in endPoint.MutableSystemProperties)
                if (!properties.ContainsKey(cached.Key))
                    properties[cached.Key] = cached.Value;
            return properties;
        }

        /// <summary>
        /// Registers the new end point at once, so notices about it reach it, reads its properties,
        /// initialises it and, on the UI thread, lists it and raises EndPointAdded.
        /// </summary>
        private void AddDeviceEndPoint(long handle)
        {
            // A new EndPoint replaces any earlier one with the same handle.
            var endPoint = new EndPoint(handle);
            lock (_lock)
                _endPoints[handle] = endPoint;
            SendAsyncRequest(endPoint, new GetPropertiesRequest(), response =>
            {
                var properties = WithCachedProperties(endPoint, ((GetPropertiesResponse)response).Properties);
                // All five properties must be present with these types; a missing key or wrong
                // cast throws on the reader thread and is rethrown on the UI thread.
                endPoint.Initialize(
                    (ushort)(int)properties[PropertyID.FamilyID],
                    (ushort)(int)properties[PropertyID.DeviceID],
                    (string)properties[PropertyID.Name],
                    new Guid((string)properties[PropertyID.Guid]),
                    (ushort)(int)properties[PropertyID.FirmwareVersion],
                    properties);
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    lock (_lock)
                    {
                        // If the end point was removed or replaced before this ran, it is not
                        // listed and no event is raised.
                        if (FindEndPoint(handle) != endPoint)
                            return;
                        _deviceEndPoints.Add(endPoint);
                    }
                    var added = EndPointAdded;
                    if (added != null)
                        added(this, new EndPointEventArgs(endPoint));
                });
            });
        }

        private void RemoveDeviceEndPoint(EndPoint endPoint)
        {
            // Removed from the map at once so further messages for this handle are dropped.
            lock (_lock)
                _endPoints.Remove(endPoint.Handle);
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                lock (_lock)
                {
                    // An end point that never reached the list, because it left before
                    // initialising, raises no EndPointRemoved.
                    if (!_deviceEndPoints.Remove(endPoint))
                        return;
                }
                var removed = EndPointRemoved;
                if (removed != null)
                    removed(this, new EndPointEventArgs(endPoint));
            });
        }
    }
}
