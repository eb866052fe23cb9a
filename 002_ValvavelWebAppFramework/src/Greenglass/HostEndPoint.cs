using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Valvavel.Device.Greenglass;

namespace Valvavel.WebApp.Framework.Greenglass {
    public class HostEndPoint : EndPoint {
       /// <summary>
       /// Handle 0 is passed to the base constructor and marks this end point as the host.
       /// </summary>
       public const long HostEndPointHandle = 0L;
        /// <summary>
        /// This fixed ID is given to Initialize as the host end point's identity.
        /// </summary>
        public static readonly Guid HostEndPointID = new Guid("F3ECF6DE-543C-496e-83CA-5A9605D70EFF");

        /// <summary>
        /// Raised through the UI dispatcher, so handlers may update UI elements directly.
        /// </summary>
        public event EventHandler<FileDragDropNotificationEventArgs> FileDragDropNotificationReceived;

        public HostEndPoint() : base(HostEndPointHandle) {
        }

        /// <summary>
        /// Show the open file dialog and return the list of files selected.
        /// </summary>
        public Tuple<string, string[]> ShowOpenFileDialog(string caption,
                                                           string defaultFileName,
                                                           string defaultExtension,
                                                           string initialFolder,
                                                           bool allowMultiSelect,
                                                           string filters) {
            // The method is named by a string and the array follows its leading parameters in
            // order, so renaming or reordering ShowOpenFileDialogAsyncInternal still compiles but
            // breaks this call.
            return Synchronizer.Invoke<Tuple<string,string[]>,Exception>(this,"ShowOpenFileDialogAsyncInternal",new object[] {caption,defaultFileName,defaultExtension,initialFolder,allowMultiSelect,filters});
        }

        /// <summary>
        /// Asynchronously show the open file dialog.  Report the selected files to the success handler or call the
        /// error handler if there is a problem.  Setting the allowMultiSelect method to true will return an array of
        /// file names to the successHandler.  Otherwise only a single file name will be returned. In any case, the
        /// directory will always be returned.
        /// </summary>
        public void ShowOpenFileDialogAsyncInternal(string caption,
                                            string defaultFileName,
                                            string defaultExtension,
                                            string initialFolder,
                                            bool allowMultiSelect,
                                            string filters,
                                            Action<Tuple<string, string[]>> successHandler,
                                            Action<Exception> errorHandler,
                                            Dispatcher dispatcher) {

            // This wraps the two-argument success callback into one Tuple so the result has the
            // single-value shape that ShowOpenFileDialog returns.
            ShowOpenFileDialogAsync(caption, defaultFileName, defaultExtension, initialFolder, allowMultiSelect, filters,
                (folderName, fileNames) => successHandler(new Tuple<string,string[]>(folderName,fileNames) ), errorHandler, dispatcher);
        }

        /// <summary>
        /// Show the save file dialog and return the file selected (null if nothing selected).
        /// </summary>
        public string ShowSaveFileDialog(string caption,
                                         string defaultFileName,
                                         string defaultExtension,
                                         string initialFolder,
                                         string filters) {
            // The method is named by a string and the array must match the leading parameters of
            // ShowSaveFileDialogAsync in order; the compiler cannot check either.
            return Synchronizer.Invoke<string,Exception>(this,"ShowSaveFileDialogAsync",new object[] {caption,defaultFileName,defaultExtension,initialFolder,filters});
        }

        #region Public Properties

        /// <summary>
        /// Returns the double click time in milliseconds.
        /// </summary>
        public int DoubleClickTime {
            get {
                // The property must be stored as a boxed int; any other boxed type throws
                // InvalidCastException here.
                return (int) SystemProperties[PropertyID.DoubleClickTime];
            }
        }

        /// <summary>
        /// Returns the current application path.
        /// </summary>
        public string CurrentAppPath {
            get {
                // The string getters return null when the stored value is null, and throw when it
                // is not a string.
                return (string) SystemProperties[PropertyID.CurrentAppPath];
            }
        }

        /// <summary>
        /// Retuns HOME
        /// </summary>
        public string UserHomeFolderPath {
            get {
                return (string)SystemProperties[PropertyID.UserHomeFolderPath];
            }
        }

        /// <summary>
        /// Returns the user's documents folder.
        /// </summary>
        public string UserDocumentsFolderPath {
            get {
                return (string) SystemProperties[PropertyID.UserDocumentsFolderPath];
            }
        }

        /// <summary>
        /// Returns the user's desktop folder.
        /// </summary>
        public string UserDesktopFolderPath {
            get {
                return (string) SystemProperties[PropertyID.UserDesktopFolderPath];
            }
        }

        /// <summary>
        /// Returns the user's Application Data roaming folder.
        /// </summary>
        public string UserAppDataFolderPath {
            get {
                return (string)SystemProperties[PropertyID.UserAppDataFolderPath];
            }
        }

        /// <summary>
        /// Returns the user's Music roaming folder.
        /// </summary>
        public string UserMusicFolderPath {
            get {
                return (string)SystemProperties[PropertyID.UserMusicFolderPath];
            }
        }

        public string CommonAppDataFolderPath {
            get {
                return (string)SystemProperties[PropertyID.CommonAppDataFolderPath];
            }
        }

        /// <summary>
        /// Returns the apps folder.
        /// </summary>
        public string AppsFolderPath {
            get {
                return (string)SystemProperties[PropertyID.AppsFolderPath];
            }
        }

        /// <summary>
        /// Returns the folder where temporary files can be placed.
        /// </summary>
        public string TempFolderPath {
            get {
                return (string)SystemProperties[PropertyID.TempFolderPath];
            }
        }

        /// <summary>
        /// Returns the latest filename selected for the Save As File Dialog
        /// </summary>
        public string LatestFileDialogDefaultFileName {
            get {
                return (string)SystemProperties[PropertyID.FileDialogDefaultFileName];
            }
        }

        #endregion Public Properties

        internal void Initialize(Dictionary<PropertyID, object> properties) {
            // These values are boxed ints, so they must be unboxed as int before narrowing. A
            // direct (ushort) unbox would throw InvalidCastException.
            Initialize(
                (ushort)(int) properties[PropertyID.EndPointFormatCode],
                (ushort)(int) properties[PropertyID.EndPointFormatVersion],
                "Host",
                HostEndPointID,
                0,
                properties);
        }

        /// <summary>
        /// Nothing is reported to the caller, so a failed close is not visible here.
        /// </summary>
        public void ShutdownAsync() {
            // The only response is that the window disappears, so don't bother to report success or error.
            DesktopIntegrationManager.Instance.SendAsyncRequest(this,
                new EndPointCloseRequest(),
                response => {});
        }

        /// <summary>
        /// Asynchronously show the open file dialog.  Report the selected files to the success handler or call the
        /// error handler if there is a problem.  Setting the allowMultiSelect method to true will return an array of
        /// file names to the successHandler.  Otherwise only a single file name will be returned. In any case, the
        /// directory will always be returned.
        /// </summary>
        public void ShowOpenFileDialogAsync(string caption,
                                            string defaultFileName,
                                            string defaultExtension,
                                            string initialFolder,
                                            bool allowMultiSelect,
                                            string filters,
                                            Action<string,string[]> successHandler,
                                            Action<Exception> errorHandler,
                                            Dispatcher dispatcher) {
            var captionRequest = new SetPropertyRequest { Property = PropertyID.FileDialogCaption, Value = caption };
            var defaultFileNameRequest =new SetPropertyRequest { Property = PropertyID.FileDialogDefaultFileName, Value = defaultFileName };
            var defaultExtensionRequest =new SetPropertyRequest { Property = PropertyID.FileDialogDefaultExtension, Value = defaultExtension };
            var filtersRequest = new SetPropertyRequest { Property = PropertyID.FileDialogFilter, Value = filters };
            var initialFolderRequest = new SetPropertyRequest { Property = PropertyID.FileDialogInitialFolder, Value = initialFolder };
            var allowMultiSelectRequest = new SetPropertyRequest {Property = PropertyID.FileDialogAllowMultiselect, Value = allowMultiSelect ? 1 : 0};
            var openFileRequest = new IssueCommandRequest {Command = CommandID.ShowOpenFileDialog};
            // The list order is the send order, so every dialog setting reaches the host before
            // openFileRequest shows the dialog.
            RequestSequentiallyAsync(response => {
                /*
                ** Save the values just in case.  We need to do that because the user might change them in the dialog.
                */
                MutableSystemProperties[PropertyID.FileDialogCaption] = caption;
                MutableSystemProperties[PropertyID.FileDialogDefaultFileName] = defaultFileName;
                MutableSystemProperties[PropertyID.FileDialogDefaultExtension] = defaultExtension;
                MutableSystemProperties[PropertyID.FileDialogFilter] = filters;
                MutableSystemProperties[PropertyID.FileDialogInitialFolder] = initialFolder;
                MutableSystemProperties[PropertyID.FileDialogAllowMultiselect] = allowMultiSelect;
                // Register a callback for the response.
                Action<object, GreenglassPropertyChangedEventArgs> dialogFileNamesChangedAction = null;
                dialogFileNamesChangedAction = (s, args) => {
                    if( args.Property == PropertyID.FileDialogFileNames ) {
                        // Unsubscribing first makes the handler run once per dialog, so later file
                        // name changes don't reach this caller again. Removal matches because both
                        // delegates wrap the same action instance and its Invoke method.
                        PropertyChanged -= dialogFileNamesChangedAction.Invoke;
                        var names = args.Value as string;

                        if (names.Length > 0 ) {
                            // The first part is the folder and the rest are file names. For
                            // example, "C:\Docs|a.txt|b.txt" reports "C:\Docs" with ["a.txt",
                            // "b.txt"], and "C:\Docs|a.txt" reports one name.
                            var parts = names.Split('|');
                            // Remove the first element
                            var tail = parts.Where( ( path , index )  => index > 0 ).ToArray();
                            successHandler( parts[0] , tail );
                        } else {
                            // An empty string reports both the folder and the names as null.
                            successHandler( null, null );
                        }
                    }
                };
                PropertyChanged += dialogFileNamesChangedAction.Invoke;
            }, errorHandler, dispatcher, new GreenglassRequest[] {
                captionRequest,
                defaultFileNameRequest,
                defaultExtensionRequest,
                filtersRequest,
                initialFolderRequest,
                allowMultiSelectRequest,
                openFileRequest
            });
        }

        /// <summary>
        /// Asynchronously show the save file dialog.  Report the selected file to the success handler or call the
        /// error handler if there is a problem.
        /// </summary>
        public void ShowSaveFileDialogAsync(string caption,
                                            string defaultFileName,
                                            string defaultExtension,
                                            string initialFolder,
                                            string filters,
                                            Action<string> successHandler,
                                            Action<Exception> errorHandler,
                                            Dispatcher dispatcher) {
            var captionRequest = new SetPropertyRequest { Property = PropertyID.FileDialogCaption, Value = caption };
            var defaultFileNameRequest = new SetPropertyRequest { Property = PropertyID.FileDialogDefaultFileName, Value = defaultFileName };
            var defaultExtensionRequest = new SetPropertyRequest { Property = PropertyID.FileDialogDefaultExtension, Value = defaultExtension };
            var filtersRequest = new SetPropertyRequest { Property = PropertyID.FileDialogFilter, Value = filters };
            var initialFolderRequest = new SetPropertyRequest { Property = PropertyID.FileDialogInitialFolder, Value = initialFolder };
            var openFileRequest = new IssueCommandRequest { Command = CommandID.ShowSaveFileDialog };
            RequestSequentiallyAsync(response => {
                /*
                ** Save the values just in case.  We need to do this because the user might change them in the dialog.
                */
                MutableSystemProperties[PropertyID.FileDialogCaption] = caption;
                MutableSystemProperties[PropertyID.FileDialogDefaultFileName] = defaultFileName;
                MutableSystemProperties[PropertyID.FileDialogDefaultExtension] = defaultExtension;
                MutableSystemProperties[PropertyID.FileDialogFilter] = filters;
                MutableSystemProperties[PropertyID.FileDialogInitialFolder] = initialFolder;
                // Register a callback for the response.
                Action<object, GreenglassEventArgs> dialogDismissedAction = null;
                // The selected name is not in the event itself, so it is read from the stored
                // properties when the close event arrives.
                dialogDismissedAction = (s, args) => {
                    if( args.Event == EventID.FileDialogClosed ) {
                        EventNotificationReceived -= dialogDismissedAction.Invoke;
                        // This depends on FileDialogFileNames already being updated when
                        // FileDialogClosed arrives; otherwise the previous value is reported.
                        var file = (string)SystemProperties[PropertyID.FileDialogFileNames];
                        successHandler( file );
                    }
                };
                EventNotificationReceived += dialogDismissedAction.Invoke;
            }, errorHandler, dispatcher, new GreenglassRequest[] {
                captionRequest,
                defaultFileNameRequest,
                defaultExtensionRequest,
                filtersRequest,
                initialFolderRequest,
                openFileRequest
            });
        }

        internal override void OnEvent(GreenglassEventArgs args) {
            base.OnEvent(args);
        }

        internal void OnDragDropNotification(FileDragDropNotificationEventArgs args) {
            if (FileDragDropNotificationReceived != null) {
                // The handlers run later on the UI thread, not on the thread that called this.
                // Only handlers attached when this call reads the event receive the notification.
                Deployment.Current.Dispatcher.BeginInvoke(FileDragDropNotificationReceived, this, args);
            }
        }
    }
}
