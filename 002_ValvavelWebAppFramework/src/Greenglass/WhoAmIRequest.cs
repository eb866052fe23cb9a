/*
 * Serializes a request holding only the protocol version, a fixed Int32 value of 4, and its serial
 * number.
 */
using System.IO;

namespace Valvavel.WebApp.Framework.Greenglass
{
    public sealed class WhoAmIRequest : GreenglassRequest
    {
        public const MessageID ID = MessageID.WhoAmIRequest;

        public override void Serialize(BinaryWriter writer)
        {
            writer.Write(CurrentProtocolVersion);
            writer.Write(4);
            writer.Write(SerialNumber);
        }
    }
}
