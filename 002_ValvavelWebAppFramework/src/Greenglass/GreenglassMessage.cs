using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace Valvavel.WebApp.Framework.Greenglass
{
    public class GreenglassMessage
    {
        /// <summary>
        /// Header size is 4 + 2 = 6 bytes.
        /// </summary>
        public const Int32 HeaderSize = sizeof(UInt32) + sizeof(UInt16);
        public const Int32 MaxPayloadSize = 8178;
        public const UInt16 CurrentProtocolVersion = 0;

        /// <summary>
        /// Writes each byte as two hex digits plus a space and starts a new line after every 16
        /// bytes. A count of zero gives an empty string.
        /// </summary>
        public static string FormatDebugData(byte[] data, int offset, int count)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < count;i++)
            {
                byte b = data[offset + i];
                sb.Append(b.ToString("X2"));
                sb.Append(" ");

                if ((i + 1) % 16 == 0)
                    sb.Append("\n");
            }

            return sb.ToString();
        }
    }

    public abstract class GreenglassRequest : GreenglassMessage
    {
        private static uint _nextSerialNumber = 0; // incremented for each new serial number

        private uint _serialNumber;

        public uint SerialNumber { get { return _serialNumber; } }

        /// <summary>
        /// Takes the next value from a counter shared by all requests, atomically, so requests
        /// made on different threads never share a number. The counter wraps to 0 after
        /// uint.MaxValue.
        /// </summary>
        public void Renew()
        {
            _serialNumber = System.Threading.Interlocked.Increment(ref _nextSerialNumber) - 1;
        }

        /// <summary>
        /// Every request is numbered when it is constructed; call Renew to give it a new number.
        /// </summary>
        protected GreenglassRequest()
        {
            Renew();
        }

        public abstract void Serialize(BinaryWriter writer);
    }

    public abstract class GreenglassResponse : GreenglassMessage
    {
        private uint _requestSerialNumber;

        /// <summary>
        /// Set only within this assembly, so outside code cannot change it.
        /// </summary>
        public GreenglassRequest Request { get; internal set; }
        public uint RequestSerialNumber
        {
            get { return _requestSerialNumber; }
            protected set { _requestSerialNumber = value; }
        }

        /// <summary>
        /// Matches the response to the request it answers; ReadBody then reads the fields that follow
        /// the serial number and end-point handle.
        /// </summary>
        internal void Answer(GreenglassRequest request)
        {
            _requestSerialNumber = request.SerialNumber;
            Request = request;
        }

        internal virtual void ReadBody(BinaryReader reader, EndPoint owner)
        {
        }
    }
}
