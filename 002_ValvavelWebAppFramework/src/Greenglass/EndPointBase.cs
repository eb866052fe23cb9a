/*
 * Builds an endpoint in two steps. The constructor sets the handle and empty collections, then
 * Initialize fills in identity, properties, version and file system, which makes IsInitialized
 * true. Pending requests are kept in a list and matched to replies by serial number.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Valvavel.Device.Greenglass;

namespace Valvavel.WebApp.Framework.Greenglass
{
	public partial class EndPoint
	{
		private System.Collections.Generic.Dictionary<PropertyID, Object> _mutableSystemProperties;
		private ReadOnlyDictionary<PropertyID, Object> _systemProperties;
		private LinkedList<RequestInfo> _pendingRequests;

		internal EndPoint(Int64 handle)
		{
			_handle = handle;
			_pendingRequests = new LinkedList<RequestInfo>();
			_mutableSystemProperties = new Dictionary<PropertyID, Object>();
		}

		internal void Initialize(UInt16 familyID, UInt16 productID, String instanceName, Guid instanceID, UInt16 softwareVersionBcd, Dictionary<PropertyID, Object> properties)
		{
			_familyID = familyID;
			_productID = productID;
			_instanceName = instanceName;
			_instanceID = instanceID;
			// The caller's dictionary replaces the one made in the constructor, so any values
			// stored there earlier by OnPropertyChanged are dropped.
			_mutableSystemProperties = properties;
			_softwareVersion = ConvertBcdVersion(softwareVersionBcd);
			_systemProperties = new ReadOnlyDictionary<PropertyID, Object>(MutableSystemProperties);
			_fileSystem = new FileSystem(this);
		}

		private Version ConvertBcdVersion(UInt16 versionBcd)
		{
			var major = (byte)((versionBcd >> 12) & 15);
			var minor = (byte)((versionBcd >> 8) & 15);
			var rev = (byte)((versionBcd >> 4) & 15);
			var build = (byte)(versionBcd & 15);
			return new Version(major, minor, rev, build);
		}

		internal void QueueRequest(RequestInfo request)
		{
			_pendingRequests.AddLast(request);
		}

		internal RequestInfo TryDequeueRequest(UInt32 serialNumber)
		{
			// Only the first request with this serial number is removed, and null is returned when
			// none is pending.
			var match = _pendingRequests.FirstOrDefault(r => r.Request.SerialNumber == serialNumber);
			if (match != null) _pendingRequests.Remove(match);
			return match;
		}
	}
}
