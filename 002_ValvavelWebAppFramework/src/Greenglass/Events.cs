using System;
using Valvavel.Device.Greenglass;

namespace Valvavel.WebApp.Framework.Greenglass
{
    ///<summary>
    /// Event Argument Class used to support the ProcessLaunch event
    ///</summary>
    public class ProcessLaunchEventArgs : EventArgs
    {
        ///<summary>
        /// Handle of the process launched
        ///</summary>
        public long Handle { get; internal set; }
    }
    ///<summary>
    /// Event Argument class used to support the ProcessTerminated event
    ///</summary>
    public class ProcessTerminatedEventArgs : EventArgs
    {
        ///<summary>
        /// Handle of the process
        ///</summary>
        public long Handle { get; internal set; }
        ///<summary>
        /// Exit Code of the process
        ///</summary>
        public int ExitCode { get; internal set; }
    }
    ///<summary>
    /// Event Argument classs used to support the GreenglassEvent event
    ///</summary>
    public class GreenglassEventArgs : EventArgs
    {
        /// <summary>
        /// Identifies which device event fired; Argument carries its accompanying value.
        /// </summary>
        public EventID Event { get; internal set; }
        /// <summary>
        /// The meaning of this value depends on Event, and it stays zero when the sender never sets
        /// it.
        /// </summary>
        public long Argument { get; internal set; }
    }
    ///<summary>
    /// Event argument class used to support the GreenglassPropertyChanged event
    ///</summary>
    public class GreenglassPropertyChangedEventArgs : EventArgs
    {
        ///<summary>
        /// Property path to the changed value
        ///</summary>
        public PropertyPathComponent[] Path { get; internal set; }
        ///<summary>
        /// Property of the changed value
        ///</summary>
        public PropertyID Property { get; internal set; }
        ///<summary>
        /// Value of the changed property
        ///</summary>
        public object Value { get; internal set; }
    }
}
