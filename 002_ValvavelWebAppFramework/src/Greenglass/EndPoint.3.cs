/*
 * Read-only accessors for the endpoint's identity, handle, version, file system and property
 * tables, which the constructor and Initialize fill in.
 */
using System;
using System.Collections.Generic;
using Valvavel.Device.Greenglass;

namespace Valvavel.WebApp.Framework.Greenglass
{
    public partial class EndPoint
    {
        private Guid _instanceID;
        private ushort _familyID;
        private ushort _productID;
        private string _instanceName;
        private FileSystem _fileSystem;
        private long _handle;
        private Version _softwareVersion;

        public bool IsInitialized
        {
            // Only Initialize assigns _systemProperties, so this stays false from construction
            // until Initialize runs, and OnPropertyChanged withholds its event until then.
            get { return _systemProperties != null; }
        }

        public long Handle
        {
            get { return _handle; }
        }

        /// <summary>
        /// This is null until Initialize runs. After that it is a read-only view over
        /// MutableSystemProperties, so values written there by OnPropertyChanged show up here too.
        /// </summary>
        public IDictionary<PropertyID, Object> SystemProperties
        {
            get { return _systemProperties; }
        }

        public ushort FamilyID
        {
            get { return _familyID; }
        }

        public ushort ProductID
        {
            get { return _productID; }
        }

        public Guid InstanceID
        {
            get { return _instanceID; }
        }

        public string InstanceName
        {
            get { return _instanceName; }
        }

        public FileSystem FileSystem
        {
            get { return _fileSystem; }
        }

        protected internal Dictionary<PropertyID, Object> MutableSystemProperties
        {
            get { return _mutableSystemProperties; }
        }

        public Version SoftwareVersion
        {
            get { return _softwareVersion; }
        }
    }
}
