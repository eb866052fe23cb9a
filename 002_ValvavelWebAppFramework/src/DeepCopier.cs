/*
 * Copies an object by writing it with a DataContractSerializer for its runtime type to a memory
 * stream, rewinding, and reading back a new instance.
 */
using System.Runtime.Serialization;
using System.IO;

namespace Valvavel.WebApp.Framework {
	public class DeepCopier {

		public static object Copy(object source) {
			DataContractSerializer serializer = new DataContractSerializer(source.GetType());
			using (MemoryStream tempStream = new MemoryStream()) {
				serializer.WriteObject(tempStream, source);
				tempStream.Position = 0;
				object result = serializer.ReadObject(tempStream);
				return result;
			}
		}
	}
}
