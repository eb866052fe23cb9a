using System;
using System.Text;
using System.Windows.Threading;

namespace Valvavel.WebApp.Framework.Greenglass
{
    /// <summary>
    /// Represents a file system on a Valvavel.WebApp.Framework.Greenglass.EndPoint.
    /// </summary>
    /// <remarks>
    /// A file system always resides on a Valvavel.WebApp.Framework.Greenglass.EndPoint. The
    /// file system on a Desktop is outside the security sandbox. The file system on the
    /// Desktop reflects the actual file system on the user's computer. The AgentBrowserHost
    /// application has its own file system virtualized from application storage. There is
    /// actually only one file system available in a Valvavel.WebApp.Framework.Xap.XapApplication
    /// instance, so that is what will be referenced from the XapApplication class.
    /// </remarks>
    public class FileSystem
    {
        #region Private Members
        private EndPoint _ownerEndpoint = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystem"/> class.
        /// </summary>
        /// <param name="ownerEndpoint">
        /// A Valvavel.WebApp.Framework.Greenglass.EndPoint that owns this file system.
        /// </param>
        internal FileSystem(EndPoint ownerEndpoint)
        {
            // Every request is sent to this endpoint, so a file system without one could not
            // operate.
            if (ownerEndpoint == null)
            {
                throw new ArgumentNullException();
            }
            _ownerEndpoint = ownerEndpoint;
        }
        #endregion

        #region Synchronous Methods
        /// <summary>
        /// Synchronously moves a file, possibly between two file systems.
        /// </summary>
        public static void MoveFile(FileSystem sourceFS, string sourcePath, FileSystem targetFS, string targetPath, bool overwriteExisting)
        {
            // The asynchronous method is found by name, and the arguments are passed positionally.
            // Renaming MoveFileAsync or reordering its parameters breaks this call at run time,
            // not at compile time. The same holds for every blocking method below.
            Synchronizer.Invoke<AsyncFileException>(typeof(FileSystem), "MoveFileAsync",
            new object[] { sourceFS, sourcePath, targetFS, targetPath, overwriteExisting });
        }

        /// <summary>
        /// Synchronously copies a file, possibly between two file systems.
        /// </summary>
        public static void CopyFile(FileSystem sourceFS, string sourcePath, FileSystem targetFS, string targetPath, bool overwriteExisting)
        {
            Synchronizer.Invoke<AsyncFileException>(typeof(FileSystem), "CopyFileAsync",
            new object[] { sourceFS, sourcePath, targetFS, targetPath, overwriteExisting });
        }

        /// <summary>
        /// Synchronously gets information about the file at the specified path.
        /// </summary>
        public AsyncFile GetFileInfo(string path)
        {
            // The value passed to the asynchronous completion callback becomes the return value. A
            // failure surfaces as AsyncFileException.
            return Synchronizer.Invoke<AsyncFile, AsyncFileException>(this, "GetFileInfoAsync",
            new object[] { path });
        }

        /// <summary>
        /// Synchronously sets information about the file at the specified path.
        /// </summary>
        public void SetFileInfo(string path, bool readOnly, DateTime creationTime, DateTime modifiedTime, DateTime lastAccessTime)
        {
            Synchronizer.Invoke<AsyncFileException>(this, "SetFileInfoAsync",
            new object[] { path, readOnly, creationTime, modifiedTime, lastAccessTime });
        }

        /// <summary>
        /// Synchronously opens the specified file.
        /// </summary>
        public AsyncFileStream OpenFile(string path, System.IO.FileAccess access, FileMode mode)
        {
            // The returned stream is open on the endpoint, and the caller is responsible for
            // closing it.
            return Synchronizer.Invoke<AsyncFileStream, AsyncFileException>(this, "OpenFileAsync",
            new object[] { path, access, mode });
        }

        /// <summary>
        /// Synchronously moves an existing file.
        /// </summary>
        public void MoveFile(string sourcePath, string targetPath, bool overwriteExisting)
        {
            Synchronizer.Invoke<AsyncFileException>(this, "MoveFileAsync",
            new object[] { sourcePath, targetPath, overwriteExisting });
        }

        /// <summary>
        /// Synchronously copies an existing file.
        /// </summary>
        public void CopyFile(string sourcePath, string targetPath, bool overwriteExisting)
        {
            Synchronizer.Invoke<AsyncFileException>(this, "CopyFileAsync",
            new object[] { sourcePath, targetPath, overwriteExisting });
        }

        /// <summary>
        /// Synchronously creates a file.
        /// </summary>
        public void CreateFile(string path, bool overwriteExisting)
        {
            Synchronizer.Invoke<AsyncFileException>(this, "CreateFileAsync",
            new object[] { path, overwriteExisting });
        }

        /// <summary>
        /// Synchronously deletes a file.
        /// </summary>
        public void DeleteFile(string path)
        {
            Synchronizer.Invoke<AsyncFileException>(this, "DeleteFileAsync",
            new object[] { path });
        }

        /// <summary>
        /// Synchronously gets information about the folder at the specified path.
        /// </summary>
        public AsyncFolder GetFolderInfo(string path)
        {
            return Synchronizer.Invoke<AsyncFolder, AsyncFileException>(this, "GetFolderInfoAsync",
            new object[] { path });
        }

        /// <summary>
        /// Synchronously sets information about the folder at the specified path.
        /// </summary>
        public void SetFolderInfo(string path, bool readOnly, bool applyReadonlyRecursively, DateTime creationTime, DateTime modifiedTime, DateTime lastAccessTime)
        {
            Synchronizer.Invoke<AsyncFileException>(this, "SetFolderInfoAsync",
            new object[] { path, readOnly, applyReadonlyRecursively, creationTime, modifiedTime, lastAccessTime });
        }

        /// <summary>
        /// Synchronously gets the contents of the folder at the specified path.
        /// </summary>
        public FolderContents GetFolderContents(string path)
        {
            return Synchronizer.Invoke<FolderContents, AsyncFileException>(this, "GetFolderContentsAsync",
            new object[] { path });
        }

        /// <summary>
        /// Synchronously moves an existing folder.
        /// </summary>
        public void MoveFolder(string sourcePath, string targetPath, bool overwriteExisting)
        {
            Synchronizer.Invoke<AsyncFileException>(this, "MoveFolderAsync",
            new object[] { sourcePath, targetPath, overwriteExisting });
        }

        /// <summary>
        /// Synchronously copies an existing folder.
        /// </summary>
        public void CopyFolder(string sourcePath, string targetPath, bool overwriteExisting)
        {
            Synchronizer.Invoke<AsyncFileException>(this, "CopyFolderAsync",
            new object[] { sourcePath, targetPath, overwriteExisting });
        }

        /// <summary>
        /// Synchronously creates a folder.
        /// </summary>
        public void CreateFolder(string path, bool overwriteExisting)
        {
            Synchronizer.Invoke<AsyncFileException>(this, "CreateFolderAsync",
            new object[] { path, overwriteExisting });
        }

        /// <summary>
        /// Synchronously deletes a folder.
        /// </summary>
        public void DeleteFolder(string path, bool recursive)
        {
            Synchronizer.Invoke<AsyncFileException>(this, "DeleteFolderAsync",
            new object[] { path, recursive });
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Copies or moves a file or folder using a FileSystemEntryMoveRequest.
        /// </summary>
        /// <param name="sourcePath">
        /// The full, absolute path to the file or folder that will be copied or moved.
        /// </param>
        /// <param name="targetPath">
        /// The full, desired, absolute path to where the file or folder will be copied or moved.
        /// </param>
        /// <param name="overwriteExisting">
        /// True if the copy or move should occur despite the fact that a file or folder already
        /// exists at targetPath. False to fail with an Valvavel.WebApp.Framework.Greenglass.AsyncFileException.
        /// </param>
        /// <param name="isForFolder">
        /// True if the source and target path are for a folder; false if they are for files.
        /// </param>
        /// <param name="keepOriginal">
        /// True if the original should be kept, thereby aiding the copy process; false
        /// if the original will be deleted, thereby aiding the move process
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        private void CopyOrMoveFileSystemEntryAsync(string sourcePath, string targetPath, 
        bool overwriteExisting, bool isForFolder, bool keepOriginal, Action completionCallback, 
        Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            // One request type serves four operations. IsForFolder chooses file or folder, and
            // KeepOriginal chooses copy (true) or move (false).
            FileSystemEntryMoveRequest request = new FileSystemEntryMoveRequest()
            {
                SourcePath = sourcePath,
                DestinationPath = targetPath,
                KeepOriginal = keepOriginal,
                OverwriteExisting = overwriteExisting,
                IsForFolder = isForFolder
            };

            // The response content is ignored. Any success response only signals completion.
            Action<GreenglassResponse> successCallback = (GreenglassResponse r) =>
            {
                completionCallback();
            };

            // Each endpoint failure is turned into an AsyncFileException that carries only the
            // error message.
            Action<FailureResponse> failureCallback = (FailureResponse r) =>
            {
                errorCallback(new AsyncFileException(r.ErrorMessage));
            };

            // The endpoint owned by this instance performs the operation, so both paths refer to
            // its file system.
            DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint,
            request, successCallback, failureCallback, dispatcher);
        }

        /// <summary>
        /// Asynchronously creates a file or folder using a FileSystemEntryCreateRequest.
        /// </summary>
        /// <param name="path">
        /// The full, absolute path to the file or folder to create.
        /// </param>
        /// <param name="overwriteExisting">
        /// True if the operation should occur despite the fact that a file or folder already
        /// exists at targetPath. False to fail with an Valvavel.WebApp.Framework.Greenglass.AsyncFileException.
        /// </param>
        /// <param name="isForFolder">
        /// True if the path is for a folder; false if it is for a file.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        private void CreateFileSystemEntryAsync(string path, bool overwriteExisting, 
        bool isForFolder, Action completionCallback, 
        Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            FileSystemEntryCreateRequest request = new FileSystemEntryCreateRequest()
            {
                Path = path,
                OverwriteExisting = overwriteExisting,
                IsForFolder = isForFolder
            };

            Action<GreenglassResponse> successCallback = (GreenglassResponse r) =>
            {
                completionCallback();
            };

            Action<FailureResponse> failureCallback = (FailureResponse r) =>
            {
                errorCallback(new AsyncFileException(r.ErrorMessage));
            };

            DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint,
            request, successCallback, failureCallback, dispatcher);
        }

        /// <summary>
        /// Asynchronously deletes a file or folder using a FileSystemEntryDeleteRequest.
        /// </summary>
        /// <param name="path">
        /// The full, absolute path to the file or folder that will be deleted.
        /// </param>
        /// <param name="isForFolder">
        /// True if the given path is for a folder; false if it is for a file.
        /// </param>
        /// <param name="recursive">
        /// True if a folder should be deleted recursively; false to prevent
        /// a recursive delete. This parameter can only be true if the path is
        /// for a folder. It can be false regardless of whether the path is
        /// for a file or folder.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        private void DeleteFileSystemEntryAsync(string path, bool isForFolder, bool recursive,
        Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            // DeleteFoldersRecursively is passed through as given. Callers for files always pass
            // false.
            FileSystemEntryDeleteRequest request = new FileSystemEntryDeleteRequest()
            {
                Path = path,
                IsForFolder = isForFolder,
                DeleteFoldersRecursively = recursive
            };

            Action<GreenglassResponse> successCallback = (GreenglassResponse r) =>
            {
                completionCallback();
            };

            Action<FailureResponse> failureCallback = (FailureResponse r) =>
            {
                errorCallback(new AsyncFileException(r.ErrorMessage));
            };

            DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint,
            request, successCallback, failureCallback, dispatcher);
        }
        #endregion

        #region Public Methods
        /******************************/
        /* File-specific Methods      */
        /******************************/

        /// <summary>
        /// Combines a series of strings into a path.
        /// </summary>
        /// <param name="paths">
        /// A collection of strings identifying the path. If no paths are provided, an empty
        /// string will be returned. Any empty strings provided for paths will be
        /// ignored.
        /// </param>
        /// <returns>
        /// A path combining all the names or portions thereof in the paths parameter.
        /// </returns>
        public string CombinePaths(params string[] paths)
        {
            // Null or empty parts are skipped. A separator is added after a part only if the part
            // does not already end with one and it is not the last element. For ("a", "b/", "c")
            // with '/', the result is "a/b/c".
            StringBuilder buffer = new StringBuilder();
            for (int index = 0; index < paths.Length; index++)
            {
                string path = paths[index];
                if (!String.IsNullOrEmpty(path))
                {
                    buffer.Append(path);
                    // The test uses the array position, not the position among non-empty parts. So
                    // ("a", "") yields "a/", while ("", "a") yields "a". A null array throws.
                    if ((path[path.Length - 1] != DirectorySeparator) && (index < paths.Length - 1))
                    {
                        buffer.Append(DirectorySeparator);
                    }
                }
            }
            return buffer.ToString();
        }

        /// <summary>
        /// Gets the File System's Directory Separator character.
        /// </summary>
        public char DirectorySeparator
        {
            get
            {
                // Only the first character of the endpoint's separator property is used. The
                // property must be a non-empty string, or the cast or the indexing throws.
                return ((string)_ownerEndpoint.SystemProperties[Device.Greenglass.PropertyID.DirectorySeparator])[0];
            }
        }

        /// <summary>
        /// Gets the File System's temporary files folder path.
        /// </summary>
        public string TempFolderPath
        {
            get
            {
                // The value is read from the endpoint on every call, not cached here.
                return (string)_ownerEndpoint.SystemProperties[Device.Greenglass.PropertyID.TempFolderPath];
            }
        }

        /// <summary>
        /// Finds and returns the folder path in which the provided file is located.
        /// </summary>
        /// <param name="fileName">
        /// The file path.
        /// </param>
        /// <returns>
        /// The folder path in which the provided file is located.
        /// </returns>
        /// <example>
        /// If a folder path for "X:\Folder1\TestFile.txt" is needed, the following usage 
        /// will provide "X:\Folder1".
        /// 
        /// string folderPath = FileSystemInstance.GetFolderPath("X:\Folder1\TestFile.txt");
        /// </example>
        public string GetFolderPath(string fileName)
        {
           // Everything before the last separator is returned, without a trailing separator. For
           // "X:\Folder1\TestFile.txt" the index is 10, giving "X:\Folder1". For "X:\" the result
           // is "X:". With no separator, LastIndexOf returns -1 and Substring throws
           // ArgumentOutOfRangeException.
           int i = fileName.LastIndexOf(DirectorySeparator);
           string tempString = fileName.Substring(0, i);
           return tempString;
        }

        /// <summary>
        /// Asynchronously moves a file, possibly between two different file systems.
        /// </summary>
        /// <param name="sourceFS">
        /// The file system holding the file to move.
        /// </param>
        /// <param name="sourcePath">
        /// The full, absolute path to the file to move.
        /// </param>
        /// <param name="targetFS">
        /// The file system to which the file will be moved.
        /// </param>
        /// <param name="targetPath">
        /// The full, desired, absolute path to where the file will be moved.
        /// </param>
        /// <param name="overwriteExisting">
        /// True if the move should occur despite the fact that a file already exists at targetPath.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public static void MoveFileAsync(FileSystem sourceFS, string sourcePath, FileSystem targetFS,
        string targetPath, bool overwriteExisting, Action completionCallback,
        Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            // Reference equality decides the path. Two FileSystem instances for the same endpoint
            // still take the streaming copy-and-delete route.
            if (sourceFS == targetFS)
            {
                /*
                 * Source & file systems the same; we can just move - easy!
                 */
                sourceFS.MoveFileAsync(sourcePath, targetPath, overwriteExisting,
                completionCallback, errorCallback, dispatcher);
            }
            else
            {
                /*
                 * Source and Target file systems differ, we must do a lot of copying & hopefully
                 * deleting, oh my!
                 */
                CopyFileAsync(sourceFS, sourcePath, targetFS, targetPath, overwriteExisting, 
                () => sourceFS.DeleteFileAsync(sourcePath, completionCallback, errorCallback, dispatcher),
                errorCallback, dispatcher);
            }
        }

        /// <summary>
        /// Asynchronously copies a file, possibly between two different file systems.
        /// </summary>
        /// <param name="sourceFS">
        /// The file system holding the file to copy.
        /// </param>
        /// <param name="sourcePath">
        /// The full, absolute path to the file to copy.
        /// </param>
        /// <param name="targetFS">
        /// The file system to which the file will be copied.
        /// </param>
        /// <param name="targetPath">
        /// The full, desired, absolute path to where the file will be copied.
        /// </param>
        /// <param name="overwriteExisting">
        /// True if the copy should occur despite the fact that a file already exists at targetPath.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public static void CopyFileAsync(FileSystem sourceFS, string sourcePath, FileSystem targetFS, 
        string targetPath, bool overwriteExisting, Action completionCallback, 
        Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            // The same reference lets the endpoint copy the file itself in one request, with no
            // data passing through this application.
            if (sourceFS == targetFS)
            {
                /*
                 * Source & file systems the same; we can just copy - easy!
                 */
                sourceFS.CopyFileAsync(sourcePath, targetPath, overwriteExisting, 
                completionCallback, errorCallback, dispatcher);
            }
            else if (!overwriteExisting)
            {
                // An existing target is refused; otherwise the copy goes on as an overwriting one.
                targetFS.GetFileInfoAsync(targetPath, (AsyncFile targetFile) =>
                {
                    if (targetFile.Exists)
                        errorCallback(new AsyncFileException("The target file already exists"));
                    else
                        CopyFileAsync(sourceFS, sourcePath, targetFS, targetPath, true, completionCallback, errorCallback, dispatcher);
                }, errorCallback, dispatcher);
            }
            else
            {
                // The chunk size is the smaller of the two constants, so each read asks for at
                // most 8158 bytes. The same buffer is reused for every chunk, so the next read
                // must not start until the write of the previous chunk has finished.
                byte[] buffer = new byte[Math.Min(8162, 8158)];

                // Closes the source stream first, then the target stream, and only then reports.
                // It reports completion only when no exception was passed in and both closes
                // succeeded. If the open of the target failed, targetStream is null, so only the
                // source is closed and the original exception is reported.
                Action<AsyncFileStream, AsyncFileStream, AsyncFileException> cleanupAction = (AsyncFileStream sourceStream, AsyncFileStream targetStream, AsyncFileException ex) =>
                {
                    sourceStream.Close((AsyncFileStream sourceStream__) =>
                    {
                        if (targetStream != null)
                        {
                            targetStream.Close(
                            (AsyncFileStream targetStream__) =>
                            {
                               if (ex == null)
                               {
                                  completionCallback();
                               }
                               else
                               {
                                  errorCallback(ex);
                               }
                            },
                            (AsyncFileStream targetStream__, AsyncFileException ex_) =>
                            {
                               // The exception from the copy outranks one from closing the target,
                               // so the first cause of failure is what the caller sees.
                               errorCallback(ex ?? ex_);
                            }, dispatcher);
                        }
                        else
                        {
                            errorCallback(ex);
                        }
                    }, (AsyncFileStream sourceStream__, AsyncFileException ex_) => 
                    {
                        // A failed close of the source still closes the target. The copy
                        // exception, if any, is still preferred over the close exception.
                        if (targetStream != null)
                            targetStream.Close(targetStream__ => errorCallback(ex ?? ex_), (targetStream__, ex__) => errorCallback(ex ?? ex_), dispatcher);
                        else
                            errorCallback(ex ?? ex_);
                    }, dispatcher);
                }; 

                // This is capturing copyAction, cleanupAction and buffer, so we do need a declaration.
                Action<AsyncFileStream, long, AsyncFileStream> copyAction = null;     
                // Copies one chunk per call and chains the next chunk from the write completion.
                // Reads and writes therefore never overlap, and the call stack does not grow with
                // the file size.
                copyAction = (AsyncFileStream sourceStream, long bytesRemaining, AsyncFileStream targetStream) =>
                {
                    sourceStream.Read(buffer, 0, buffer.Length,
                    (AsyncFileStream sourceStream_, byte[] data, int offset, int readCount) =>
                    {
                        // bytesRemaining is a copy held by this closure and passed on to the next
                        // call. For a 20000-byte file read in 8158-byte chunks it goes 11842,
                        // 3684, then -4474, and the copy stops after the third write.
                        bytesRemaining -= readCount;
                        // Only readCount bytes are written, so a short final read does not write
                        // stale bytes left in the buffer from the previous chunk.
                        targetStream.Write(data, offset, readCount,
                        (AsyncFileStream targetStream_, int writeCount) =>
                        {
                            // At zero or below, the whole source length has been written and the
                            // streams are closed with no exception; so they are when a read finds
                            // the source shorter than at open.
                            if (bytesRemaining > 0 && readCount > 0)
                            {
                                copyAction(sourceStream_, bytesRemaining, targetStream_);
                            }
                            else
                            {
                                cleanupAction(sourceStream_, targetStream_, null);
                            }
                        }, (AsyncFileStream targetStream_, AsyncFileException ex) =>
                        {
                            cleanupAction(sourceStream_, targetStream_, ex);
                        }, null);
                    }, (AsyncFileStream sourceStream_, AsyncFileException ex) =>
                    {
                        // A read failure still closes both streams before the error is reported.
                        cleanupAction(sourceStream_, targetStream, ex);
                    }, null);
                };

                // The target's own separator is used to find the parent folder. A target path
                // without that separator makes GetFolderPath throw here, before any request is
                // sent.
                string targetFolder = targetFS.GetFolderPath(targetPath);
                // The steps run strictly in sequence: create the target folder without
                // overwriting, open the source for reading, open or truncate the target for
                // writing (an existing one was refused above unless overwriting), then stream. A failure to create the folder or open the source goes
                // straight to errorCallback, with no stream to close.
                targetFS.CreateFolderAsync(targetFolder, false,
                () => sourceFS.OpenFileAsync(sourcePath, System.IO.FileAccess.Read, FileMode.OpenExisting,
                (sourceStream) => targetFS.OpenFileAsync(targetPath, System.IO.FileAccess.Write, FileMode.CreateOrTruncate,
                (targetStream) => 
                {
                    // The length reported when the source was opened fixes how many bytes are
                    // copied. Data appended to the source after opening is not copied.
                    long bytesRemaining = sourceStream.Length;
                    copyAction(sourceStream, bytesRemaining, targetStream);
                }, (AsyncFileException ex) => cleanupAction(sourceStream, null, ex),
                dispatcher), errorCallback, dispatcher), errorCallback, dispatcher);                
            }
        }

        /*****************************/
        /* File Asynchronous Methods */
        /*****************************/
        /// <summary>
        /// Gets asynchronoulsy information about the file at the specified path.
        /// </summary>
        /// <param name="path">
        /// The full, absolute path to the file for which to retrieve file information.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public void GetFileInfoAsync(string path, Action<AsyncFile> completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            // IsForFolder is not set here, unlike in GetFolderInfoAsync, so the request keeps that
            // property's default.
            FileSystemEntryInfoRequest request = new FileSystemEntryInfoRequest()
            {
                Path = path
            };
            Action<GreenglassResponse> successCallback = (GreenglassResponse r) =>
            {
                // The cast assumes the endpoint answers an info request with this response type
                // and a file entry. Any other type throws InvalidCastException inside the
                // callback.
                FileSystemEntryInfoResponse response = (FileSystemEntryInfoResponse)r;
                completionCallback((AsyncFile)response.FileSystemEntry);
            };
            Action<FailureResponse> failureCallback = (FailureResponse r) =>
            {
                errorCallback(new AsyncFileException(r.ErrorMessage));
            };
            DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, 
            request, successCallback, failureCallback, dispatcher);
        }

        /// <summary>
        /// Sets information about the file at the specified path.
        /// </summary>
        /// <param name="path">
        /// The full, absolute path to the file for which to set file information.
        /// </param>
        /// <param name="readOnly">
        /// True to assign a "read only" attribute to the specified file; false otherwise.
        /// </param>
        /// <param name="creationTime">
        /// The creation time of the file. If not supplied, the file's creation time will be
        /// passed through uneffected. This should be supplied as a Universal Coordinated Time.
        /// </param>
        /// <param name="modifiedTime">
        /// The modification time of the file. If not supplied, the file's modified time will be
        /// passed through uneffected. This should be supplied as a Universal Coordinated Time.
        /// </param>
        /// <param name="lastAccessTime">
        /// The last access time of the file. If not supplied, the file's last access time will be
        /// passed through uneffected. This should be supplied as a Universal Coordinated Time.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public void SetFileInfoAsync(string path, bool readOnly, DateTime creationTime, DateTime modifiedTime,
        DateTime lastAccessTime, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            FileSystemEntrySetInfoRequest request = new FileSystemEntrySetInfoRequest()
            {
                Path = path,
                IsForFolder = false,
                IsReadOnly = readOnly,
                CreationTime = creationTime,
                ModifiedTime = modifiedTime,
                LastAccessTime = lastAccessTime
            };
            Action<GreenglassResponse> successCallback = (GreenglassResponse r) =>
            {
                // The cast only checks that the response is a SuccessResponse. It throws
                // InvalidCastException for any other type, before completion is reported.
                _ = (SuccessResponse)r;
                completionCallback();

            };
            Action<FailureResponse> failureCallback = (FailureResponse r) =>
            {
                errorCallback(new AsyncFileException(r.ErrorMessage));
            };
            DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, 
            request, successCallback, failureCallback, dispatcher);
        }

        /// <summary>
        /// Opens the specified file asynchronously with the specified access capabilities and
        /// creation mode.
        /// </summary>
        /// <param name="path">
        /// The full, absolute path for the file to open.
        /// </param>
        /// <param name="access">
        /// Describes the expected accesses for the file being opened.
        /// </param>
        /// <param name="mode">
        /// Describes the file creation, overwrite or append mode for the file being opened.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public void OpenFileAsync(string path, System.IO.FileAccess access, FileMode mode, Action<AsyncFileStream> completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            FileOpenRequest request = new FileOpenRequest()
            {
                Path = path,
                Access = access,
                Mode = mode
            };
            Action<GreenglassResponse> successCallback = (GreenglassResponse r) =>
            {
                // The handle and size from the response, plus the requested access, make up the
                // stream. Its Length is the size at the time of opening.
                FileOpenResponse response = (FileOpenResponse)r;
                completionCallback(new AsyncFileStream(_ownerEndpoint, 
                response.Handle, response.Size, access));
            };
            Action<FailureResponse> failureCallback = (FailureResponse r) =>
            {
                errorCallback(new AsyncFileException(r.ErrorMessage));
            };
            DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, 
            request, successCallback, failureCallback, dispatcher);
        }

        /// <summary>
        /// Moves an existing file from one file system location to another.
        /// </summary>
        /// <param name="sourcePath">
        /// The full, absolute path to the file to move.
        /// </param>
        /// <param name="targetPath">
        /// The full, desired, absolute path to where the file will be moved.
        /// </param>
        /// <param name="overwriteExisting">
        /// True If the move should occur despite the fact that a file already
        /// exists at targetPath. False to fail with an Valvavel.WebApp.Framework.Greenglass.AsyncFileException.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public void MoveFileAsync(string sourcePath, string targetPath, bool overwriteExisting, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            // Files are moved within this endpoint with isForFolder false and keepOriginal false.
            CopyOrMoveFileSystemEntryAsync(sourcePath, targetPath, overwriteExisting, false, false,
            completionCallback, errorCallback, dispatcher);
        }

        /// <summary>
        /// Copies an existing file from one file system location to another.
        /// </summary>
        /// <param name="sourcePath">
        /// The full, absolute path to the file to copy.
        /// </param>
        /// <param name="targetPath">
        /// The full, desired, absolute path to where the file will be copied.
        /// </param>
        /// <param name="overwriteExisting">
        /// True if the copy should occur despite the fact that a file already
        /// exists at targetPath. False to fail with an Valvavel.WebApp.Framework.Greenglass.AsyncFileException.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public void CopyFileAsync(string sourcePath, string targetPath, bool overwriteExisting, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            // keepOriginal true makes this a copy.
            CopyOrMoveFileSystemEntryAsync(sourcePath, targetPath, overwriteExisting, false, true,
            completionCallback, errorCallback, dispatcher);
        }

        /// <summary>
        /// Creates a file with the specified path.
        /// </summary>
        /// <param name="path">
        /// The full, absolute path to the file to create.
        /// </param>
        /// <param name="overwriteExisting">
        /// True to overwrite any existing file at the specifed path; an exception
        /// will be thrown if overwriteExisting is false.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public void CreateFileAsync(string path, bool overwriteExisting, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            CreateFileSystemEntryAsync(path, overwriteExisting, false,
            completionCallback, errorCallback, dispatcher);
        }

        /// <summary>
        /// Asynchronously deletes a file at the specified path.
        /// </summary>
        /// <param name="path">
        /// The full, absolute path to the file to delete.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public void DeleteFileAsync(string path, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            // Files are never deleted recursively.
            DeleteFileSystemEntryAsync(path, false, false,
            completionCallback, errorCallback, dispatcher);
        }

        /*****************************/
        /* Folder Asynchronous Methods */
        /*****************************/
        
        /// <summary>
        /// Gets asynchronously information about the folder the specified folder path.
        /// </summary>
        /// <param name="path">
        /// The full, absolute path to the folder for which to retrieve folder information.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public void GetFolderInfoAsync(string path, Action<AsyncFolder> completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            // IsForFolder true asks the endpoint for folder information, and the entry is cast to
            // AsyncFolder.
            FileSystemEntryInfoRequest request = new FileSystemEntryInfoRequest()
            {
                Path = path, IsForFolder = true
            };
            Action<GreenglassResponse> successCallback = (GreenglassResponse r) =>
            {
                FileSystemEntryInfoResponse response = (FileSystemEntryInfoResponse)r;
                completionCallback((AsyncFolder)response.FileSystemEntry);
            };
            Action<FailureResponse> failureCallback = (FailureResponse r) =>
            {
                errorCallback(new AsyncFileException(r.ErrorMessage));
            };
            DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, 
            request, successCallback, failureCallback, dispatcher);
        }

        /// <summary>
        /// Sets information about the folder at the specified pat
        /// </summary>
        /// <param name="path">
        /// The full, absolute path to the folder for which to set file information.
        /// </param>
        /// <param name="readOnly">
        /// True to assign a "read only" attribute to the specified folder; false otherwise.
        /// </param>
        /// <param name="applyReadonlyRecursively">
        /// True to apply the read-only status recursively to children.
        /// </param>
        /// <param name="creationTime">
        /// The creation time of the folder. If not supplied, the folder's creation time will be
        /// passed through uneffected. This should be supplied as a Universal Coordinated Time.
        /// </param>
        /// <param name="modifiedTime">
        /// The modification time of the file. If not supplied, the folder's modified time will be
        /// passed through uneffected. This should be supplied as a Universal Coordinated Time.
        /// </param>
        /// <param name="lastAccessTime">
        /// The last access time of the folder. If not supplied, the folder's last access time will be
        /// passed through uneffected. This should be supplied as a Universal Coordinated Time.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public void SetFolderInfoAsync(string path, bool readOnly, bool applyReadonlyRecursively, DateTime creationTime, DateTime modifiedTime,
        DateTime lastAccessTime, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            // ApplyReadOnlyRecursively is set only for folders.
            FileSystemEntrySetInfoRequest request = new FileSystemEntrySetInfoRequest()
            {
                Path = path,
                IsForFolder = true,
                IsReadOnly = readOnly,
                ApplyReadOnlyRecursively = applyReadonlyRecursively,
                CreationTime = creationTime,
                ModifiedTime = modifiedTime,
                LastAccessTime = lastAccessTime
            };
            Action<GreenglassResponse> successCallback = (GreenglassResponse r) =>
            {
                _ = (SuccessResponse)r;
                completionCallback();

            };
            Action<FailureResponse> failureCallback = (FailureResponse r) =>
            {
                errorCallback(new AsyncFileException(r.ErrorMessage));
            };
            DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, 
            request, successCallback, failureCallback, dispatcher);
        }

        /// <summary>
        /// Gets asynchronously the contents of the folder at the specified folder path.
        /// </summary>
        /// <param name="path">
        /// The full, absolute path to the folder for which to retrieve folder contents.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public void GetFolderContentsAsync(string path, Action<FolderContents> completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            FolderContentsRequest request = new FolderContentsRequest()
            {
                Path = path
            };
            Action<GreenglassResponse> successCallback = (GreenglassResponse r) =>
            {
                FolderContentsResponse response = (FolderContentsResponse)r;
                completionCallback(response.FolderContents);
            };
            Action<FailureResponse> failureCallback = (FailureResponse r) =>
            {
                errorCallback(new AsyncFileException(r.ErrorMessage));
            };
            DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, 
            request, successCallback, failureCallback, dispatcher);
        }

        /// <summary>
        /// Moves an existing folder from one file system location to another including
        /// all the folder subcontents recursively.
        /// </summary>
        /// <param name="sourcePath">
        /// The full, absolute path to the folder to move.
        /// </param>
        /// <param name="targetPath">
        /// The full, desired, absolute path to where the folder will be moved.
        /// </param>
        /// <param name="overwriteExisting">
        /// True if the move should occur despite the fact that a file already
        /// exists at targetPath. False to fail with an Valvavel.WebApp.Framework.Greenglass.AsyncFileException.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public void MoveFolderAsync(string sourcePath, string targetPath, bool overwriteExisting, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            // The endpoint moves the folder together with its contents in a single request.
            CopyOrMoveFileSystemEntryAsync(sourcePath, targetPath, overwriteExisting, true, false,
            completionCallback, errorCallback, dispatcher);
        }

        /// <summary>
        /// Copies an existing folder from one file system location to another including
        /// all the folder's subcontents recursively.
        /// </summary>
        /// <param name="sourcePath">
        /// The full, absolute path to the folder to copy.
        /// </param>
        /// <param name="targetPath">
        /// The full, desired, absolute path to where the folder will be copied.
        /// </param>
        /// <param name="overwriteExisting">
        /// True If the copy should occur despite the fact that a folder already
        /// exists at targetPath. False to fail with an Valvavel.WebApp.Framework.Greenglass.AsyncFileException.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public void CopyFolderAsync(string sourcePath, string targetPath, bool overwriteExisting, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            CopyOrMoveFileSystemEntryAsync(sourcePath, targetPath, overwriteExisting, true, true,
            completionCallback, errorCallback, dispatcher);
        }

        /// <summary>
        /// Asynchronously creates a folder with the specified path.
        /// </summary>
        /// <param name="path">
        /// The full, absolute path to the folder to create.
        /// </param>
        /// <param name="overwriteExisting">
        /// True to overwrite any existing folder at the specified path; an exception
        /// will be thrown if overwriteExisting is false.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public void CreateFolderAsync(string path, bool overwriteExisting, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            // CopyFileAsync calls this with overwriteExisting false to make sure the target folder
            // exists before streaming.
            CreateFileSystemEntryAsync(path, overwriteExisting, true,
            completionCallback, errorCallback, dispatcher);
        }

        /// <summary>
        /// Asynchronously deletes folder at the specified path.
        /// </summary>
        /// <param name="path">
        /// The full, absolute path to the folder to delete.
        /// </param>
        /// <param name="recursive">
        /// True to delete all contents of the folder recursively; false to only
        /// delete the folder if it has no contents.
        /// </param>
        /// <param name="completionCallback">
        /// A callback delegate indicating an asynchronous action has successfully completed.
        /// </param>
        /// <param name="errorCallback">
        /// A callback delegate indicating an asynchronous action has completed in error.
        /// </param>
        /// <param name="dispatcher">
        /// The Dispatcher on which all delegates will be invoked.
        /// </param>
        public void DeleteFolderAsync(string path, bool recursive, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            // With recursive false, a folder that still has contents is not deleted.
            DeleteFileSystemEntryAsync(path, true, recursive,
            completionCallback, errorCallback, dispatcher);
        }
        #endregion
    }
}
