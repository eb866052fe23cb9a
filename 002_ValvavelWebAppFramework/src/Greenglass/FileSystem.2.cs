/*
 * Gives web-app code asynchronous file and folder operations on a device endpoint. Each instance
 * is bound to one EndPoint. Each instance operation builds a Greenglass request and sends it
 * through DesktopIntegrationManager.Instance.SendAsyncRequest with the caller's dispatcher. The
 * reply becomes either a completion call or, from a FailureResponse message, an AsyncFileException
 * passed to the error callback. Path helpers read the separator and temp folder from the
 * endpoint's system properties. The static MoveFile and CopyFile span two instances: on one
 * instance they send a single request, while across instances CopyFile streams the bytes chunk by
 * chunk and MoveFile deletes the source only after the copy succeeds.
 */
using System;
using System.Text;
using System.Windows.Threading;
using System.IO;
using System.Runtime.CompilerServices;

using Valvavel.Device.Greenglass;
using Valvavel.WebApp.Framework;
namespace Valvavel.WebApp.Framework.Greenglass
{
	/// <summary>
	/// Wraps one endpoint and exposes its file system through callback-style methods, so results
	/// arrive later through the callbacks rather than as return values.
	/// </summary>
	public class AsyncFileSystem 
	{
		/// <summary>
		/// Endpoint that every request is sent to and whose SystemProperties supply the separator
		/// and temp path; the constructor guarantees it is not null.
		/// </summary>
		private EndPoint _ownerEndpoint;

		/// <summary>
		/// Joins the parts with the endpoint's separator and skips null or empty parts. A separator
		/// is added after a part only when that part does not already end with one and it is not
		/// the last array entry. Example with '/': ("a", "b/", "c") gives "a", then "a/", then
		/// "a/b/" with no extra separator, then "a/b/c".
		/// </summary>
		public string CombinePaths(params string[] paths)
		{
			StringBuilder strResult = new StringBuilder();

			for (int nCounter = 0; nCounter < paths.Length; nCounter++)
			{
				string strPath = paths[nCounter];
				if (!string.IsNullOrEmpty(strPath))
				{
					strResult.Append(strPath);
					// Reading DirectorySeparator here looks up the endpoint's SystemProperties
					// again for each non-empty part.
					if (strPath[strPath.Length - 1] != DirectorySeparator && nCounter < paths.Length - 1)
						strResult.Append(DirectorySeparator);
				}
			}

			return strResult.ToString();
		}

		public char DirectorySeparator
		{
			get
			{
				// Takes the first character of the string property, so an empty string would throw
				// IndexOutOfRangeException.
				return ((string)_ownerEndpoint.SystemProperties[PropertyID.DirectorySeparator])[0];
			}
		}

		public string TempFolderPath
		{
			get
			{
				return (string)_ownerEndpoint.SystemProperties[PropertyID.TempFolderPath];
			}
		}

		/// <summary>
		/// Returns everything before the last separator, e.g. "x/y/z.txt" with '/' gives "x/y". A
		/// name with no separator makes LastIndexOf return -1, and Substring then throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public string GetFolderPath(string fileName)
		{
			string strFolderPath;
			int nFilenameIndex = fileName.LastIndexOf(DirectorySeparator);

			strFolderPath = fileName.Substring(0, nFilenameIndex);
			return strFolderPath;
		}

		/// <summary>
		/// Internal, so only code in this assembly can bind a file system to an endpoint.
		/// </summary>
		internal AsyncFileSystem(EndPoint ownerEndpoint)
		{
            if (ownerEndpoint == null)
			{
				throw new ArgumentNullException();
			}

			_ownerEndpoint = ownerEndpoint;
		}

		/// <summary>
		/// On one instance this is a single move request. Across instances it copies and then
		/// deletes the source inside the copy's completion callback. If that delete fails, the
		/// error callback receives its exception while the copied target stays in place.
		/// </summary>
		public static void MoveFile(AsyncFileSystem sourceFS, string sourcePath, AsyncFileSystem targetFS, string targetPath, bool overwriteExisting, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			if (sourceFS == targetFS)
			{
				sourceFS.MoveFile(sourcePath, targetPath, overwriteExisting, completionCallback, errorCallback, dispatcher);
			}
			else
			{
				CopyFile(sourceFS, sourcePath, targetFS, targetPath, overwriteExisting, () =>
				{
					sourceFS.DeleteFile(sourcePath, completionCallback, errorCallback, dispatcher);
				}, errorCallback, dispatcher);
			}
		}

		/// <summary>
		/// Reports the result only through completionCallback or errorCallback. The cross-instance
		/// path must open, stream and close both files itself, because no single request spans two
		/// endpoints.
		/// </summary>
		public static void CopyFile(AsyncFileSystem sourceFS, string sourcePath, AsyncFileSystem targetFS, string targetPath, bool overwriteExisting, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			if (sourceFS == targetFS)
			{
				sourceFS.CopyFile(sourcePath, targetPath, overwriteExisting, completionCallback, errorCallback, dispatcher);
			}
			else if (!overwriteExisting)
			{
				// An existing target is refused; otherwise the copy goes on as an overwriting one.
				targetFS.GetFileInfo(targetPath, (AsyncFile targetFile) =>
				{
					if (targetFile.Exists)
						errorCallback.Invoke(new AsyncFileException("The target file already exists"));
					else
						CopyFile(sourceFS, sourcePath, targetFS, targetPath, true, completionCallback, errorCallback, dispatcher);
				}, errorCallback, dispatcher);
			}
			else
			{
				// One buffer of 8158 bytes is reused for every chunk. This works only because the
				// next read is issued after the previous write completes.
				byte[] buffer = new byte[Math.Min(8162, 8158)];

				// Closes the source first and then the target if one was opened. It reports
				// success only when ex is null and both closes succeed. The exception passed in
				// always takes priority over any close failure, so the first error that stopped
				// the copy is the one the caller sees.
				Action<AsyncFileStream, AsyncFileStream, AsyncFileException> cleanupAction = (AsyncFileStream sourceStream, AsyncFileStream targetStream, AsyncFileException ex) =>
				{
					sourceStream.Close((AsyncFileStream sourceStream_) =>
					{
						if (targetStream != null)
						{

							targetStream.Close((AsyncFileStream targetStream_) =>
							{
								if (ex == null)
								{
									completionCallback.Invoke();
								}
								else
								{
									errorCallback.Invoke(ex);
								}
							}, (AsyncFileStream targetStream_, AsyncFileException ex_) =>
							{
								errorCallback.Invoke(ex == null ? ex_ : ex);
							}, dispatcher);
						}
						else
						{
							// Reached when the target never opened, where ex is the target-open
							// failure, so the error callback is invoked and completion is not.
							errorCallback.Invoke(ex);
						}
					}, (AsyncFileStream sourceStream_, AsyncFileException ex_) =>
					{
						if (targetStream != null)
							targetStream.Close(targetStream_ => errorCallback.Invoke(ex == null ? ex_ : ex), (targetStream_, ex__) => errorCallback.Invoke(ex == null ? ex_ : ex), dispatcher);
						else
							errorCallback.Invoke(ex == null ? ex_ : ex);
					}, dispatcher);
				};

				// Declared as null first so the lambda can call itself for the next chunk.
				Action<AsyncFileStream, long, AsyncFileStream> copyAction = null;
				// Each chunk is read, written, and only after the write completes is the next read
				// issued, so at most one request per stream is in flight. The loop ends when the
				// byte count taken from the source length at open time reaches zero or below, or when
				// a read returns zero bytes because the source became shorter. Example: a 20000-byte file takes reads of 8158,
				// 8158 and 3684 bytes.
				copyAction = (AsyncFileStream sourceStream, long bytesRemaining, AsyncFileStream targetStream) =>
				{
					sourceStream.Read(buffer, 0, buffer.Length, (AsyncFileStream sourceStream_, byte[] data, int offset, int readCount) =>
					{
						// bytesRemaining is a lambda parameter, so each recursive call carries its
						// own decremented count and no shared counter is mutated.
						bytesRemaining -= readCount;

						targetStream.Write(data, offset, readCount, (AsyncFileStream targetStream_, int writeCount) =>
						{
							// An empty source still does one read and one write. With size 0, the
							// read returns 0, bytesRemaining stays 0, the test fails and cleanup
							// reports success.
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
							// A write failure still closes both streams before the error reaches
							// the caller.
							cleanupAction(sourceStream_, targetStream_, ex);
						}, null);
					}, (AsyncFileStream sourceStream_, AsyncFileException ex) =>
					{
						// A read failure passes the outer targetStream because the write callback,
						// and with it targetStream_, was never reached.
						cleanupAction(sourceStream_, targetStream, ex);
					}, null);
				};

				// The target's parent folder is created before the file is opened. Steps run in
				// order: create folder, open source, open target, copy.
				string strTargetFolder = targetFS.GetFolderPath(targetPath);

				targetFS.CreateFolder(strTargetFolder, false, () =>
				{
					// If the source cannot be opened, errorCallback is invoked directly, since no
					// stream exists yet to close.
					sourceFS.OpenFile(sourcePath, FileAccess.Read, FileMode.OpenExisting, (AsyncFileStream sourceStream) =>
					{
						// CreateOrTruncate replaces an existing target, which only an overwriting
						// copy reaches.
						targetFS.OpenFile(targetPath, FileAccess.Write, FileMode.CreateOrTruncate, (AsyncFileStream targetStream) =>
						{
							long sourceFileSize = sourceStream.Length;

							copyAction(sourceStream, sourceFileSize, targetStream);
						}, (AsyncFileException ex) =>
						{
							// A failed target open passes null as the target so cleanupAction
							// closes only the source.
							cleanupAction(sourceStream, null, ex);
						}, dispatcher);
					}, errorCallback, dispatcher);
				}, errorCallback, dispatcher);
			}
		}

		/// <summary>
		/// Sends an info request without setting IsForFolder. The reply's entry is cast to
		/// AsyncFile, and a reply of a different type throws InvalidCastException inside the
		/// success callback.
		/// </summary>
		public void GetFileInfo(string path, Action<AsyncFile> completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			FileSystemEntryInfoRequest request = new FileSystemEntryInfoRequest();
			request.Path = path;

			Action<GreenglassResponse> successCallback = new Action<GreenglassResponse>((GreenglassResponse response) =>
			{
				// The cast assumes the endpoint answers an info request with
				// FileSystemEntryInfoResponse.
				FileSystemEntryInfoResponse resp = (FileSystemEntryInfoResponse)response;
				completionCallback.Invoke((AsyncFile)resp.FileSystemEntry);
			});

			Action<FailureResponse> failureCallback = new Action<FailureResponse>((FailureResponse response) =>
			{
				errorCallback.Invoke(new AsyncFileException(response.ErrorMessage));
			});

			DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, request, successCallback, failureCallback, dispatcher);
		}

		/// <summary>
		/// Writes the read-only flag and all three timestamps in one request, so callers cannot
		/// change one value without supplying the others.
		/// </summary>
		public void SetFileInfo(string path, bool readOnly, DateTime creationTime, DateTime modifiedTime,
			DateTime lastAccessTime, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			FileSystemEntrySetInfoRequest request = new FileSystemEntrySetInfoRequest();
			request.Path = path;
			request.IsForFolder = false;
			request.IsReadOnly = readOnly;
			request.CreationTime = creationTime;
			request.ModifiedTime = modifiedTime;
			request.LastAccessTime = lastAccessTime;

			Action<GreenglassResponse> successCallback = new Action<GreenglassResponse>((GreenglassResponse response) =>
			{
				// The discarded cast throws InvalidCastException when the reply is not a
				// SuccessResponse, and in that case completionCallback is not invoked.
				_ = (SuccessResponse)response;
				completionCallback.Invoke();
			});

			Action<FailureResponse> failureCallback = new Action<FailureResponse>((FailureResponse response) =>
			{
				errorCallback.Invoke(new AsyncFileException(response.ErrorMessage));
			});

			DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, request, successCallback, failureCallback, dispatcher);
		}

		/// <summary>
		/// On success the endpoint's handle and reported size are wrapped in an AsyncFileStream
		/// along with the requested access. CopyFile closes the streams it gets this way through
		/// Close.
		/// </summary>
		public void OpenFile(string path, FileAccess access, FileMode mode, Action<AsyncFileStream> completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			FileOpenRequest request = new FileOpenRequest();

			request.Path = path;
			request.Access = access;
			request.Mode = mode;

			Action<GreenglassResponse> successCallback = new Action<GreenglassResponse>((GreenglassResponse response) =>
			{
				FileOpenResponse resp = (FileOpenResponse)response;
				completionCallback.Invoke
				(
					new AsyncFileStream(_ownerEndpoint, resp.Handle, resp.Size, access)
				);
			});

			Action<FailureResponse> failureCallback = new Action<FailureResponse>((FailureResponse response) =>
			{
				errorCallback.Invoke(new AsyncFileException(response.ErrorMessage));
			});

			DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, request, successCallback, failureCallback, dispatcher);
		}

		/// <summary>
		/// One move request serves both copy and move: KeepOriginal true keeps the source, giving a
		/// copy, and false removes it. The public file and folder wrappers differ only in the
		/// isForFolder and keepOriginal flags they pass.
		/// </summary>
		private void CopyOrMoveFileSystemEntry(string sourcePath, string targetPath, bool overwriteExisting, bool isForFolder, bool keepOriginal,
			Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			FileSystemEntryMoveRequest request = new FileSystemEntryMoveRequest();

			request.SourcePath = sourcePath;
			request.DestinationPath = targetPath;
			request.KeepOriginal = keepOriginal;
			request.OverwriteExisting = overwriteExisting;
			request.IsForFolder = isForFolder;

			// The reply is not inspected; any non-failure response counts as success.
			Action<GreenglassResponse> successCallback = new Action<GreenglassResponse>((GreenglassResponse response) =>
			{
				completionCallback.Invoke();
			});

			Action<FailureResponse> failureCallback = new Action<FailureResponse>((FailureResponse response) =>
			{
				errorCallback.Invoke(new AsyncFileException(response.ErrorMessage));
			});

			DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, request, successCallback, failureCallback, dispatcher);
		}

		/// <summary>
		/// Shared by CreateFile and CreateFolder, which differ only in isForFolder.
		/// </summary>
		private void CreateFileSystemEntry(string path, bool overwriteExisting, bool isForFolder, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			FileSystemEntryCreateRequest request = new FileSystemEntryCreateRequest();

			request.Path = path;
			request.OverwriteExisting = overwriteExisting;
			request.IsForFolder = isForFolder;

			Action<GreenglassResponse> successCallback = new Action<GreenglassResponse>((GreenglassResponse response) =>
			{
				completionCallback.Invoke();
			});

			Action<FailureResponse> failureCallback = new Action<FailureResponse>((FailureResponse response) =>
			{
				errorCallback.Invoke(new AsyncFileException(response.ErrorMessage));
			});

			DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, request, successCallback, failureCallback, dispatcher);
		}

		/// <summary>
		/// recursive is forwarded as DeleteFoldersRecursively; DeleteFile always passes false for
		/// it.
		/// </summary>
		private void DeleteFileSystemEntry(string path, bool isForFolder, bool recursive, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			FileSystemEntryDeleteRequest request = new FileSystemEntryDeleteRequest();

			request.Path = path;
			request.IsForFolder = isForFolder;
			request.DeleteFoldersRecursively = recursive;

			Action<GreenglassResponse> successCallback = new Action<GreenglassResponse>((GreenglassResponse response) =>
			{
				completionCallback.Invoke();
			});

			Action<FailureResponse> failureCallback = new Action<FailureResponse>((FailureResponse response) =>
			{
				errorCallback.Invoke(new AsyncFileException(response.ErrorMessage));
			});

			DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, request, successCallback, failureCallback, dispatcher);
		}

		public void MoveFile(string sourcePath, string targetPath, bool overwriteExisting, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			CopyOrMoveFileSystemEntry(sourcePath, targetPath, overwriteExisting, false, false, completionCallback, errorCallback, dispatcher);
		}

		public void CopyFile(string sourcePath, string targetPath, bool overwriteExisting, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			CopyOrMoveFileSystemEntry(sourcePath, targetPath, overwriteExisting, false, true, completionCallback, errorCallback, dispatcher);
		}


		public void CreateFile(string path, bool overwriteExisting, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			CreateFileSystemEntry(path, overwriteExisting, false, completionCallback, errorCallback, dispatcher);
		}

		public void DeleteFile(string path, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			DeleteFileSystemEntry(path, false, false, completionCallback, errorCallback, dispatcher);
		}

		/// <summary>
		/// Unlike GetFileInfo, this sets IsForFolder and casts the entry to AsyncFolder.
		/// </summary>
		public void GetFolderInfo(string path, Action<AsyncFolder> completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			FileSystemEntryInfoRequest request = new FileSystemEntryInfoRequest();
			request.Path = path;
			request.IsForFolder = true;

			Action<GreenglassResponse> successCallback = new Action<GreenglassResponse>((GreenglassResponse response) =>
			{
				FileSystemEntryInfoResponse resp = (FileSystemEntryInfoResponse)response;
				completionCallback.Invoke((AsyncFolder)resp.FileSystemEntry);
			});

			Action<FailureResponse> failureCallback = new Action<FailureResponse>((FailureResponse response) =>
			{
				errorCallback.Invoke(new AsyncFileException(response.ErrorMessage));
			});

			DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, request, successCallback, failureCallback, dispatcher);
		}

		/// <summary>
		/// ApplyReadOnlyRecursively is the only field this request has beyond SetFileInfo's.
		/// </summary>
		public void SetFolderInfo(string path, bool readOnly, bool applyReadonlyRecursively, DateTime creationTime, DateTime modifiedTime,
			DateTime lastAccessTime, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			FileSystemEntrySetInfoRequest request = new FileSystemEntrySetInfoRequest();
			request.Path = path;
			request.IsForFolder = true;
			request.IsReadOnly = readOnly;
			request.ApplyReadOnlyRecursively = applyReadonlyRecursively;
			request.CreationTime = creationTime;
			request.ModifiedTime = modifiedTime;
			request.LastAccessTime = lastAccessTime;

			Action<GreenglassResponse> successCallback = new Action<GreenglassResponse>((GreenglassResponse response) =>
			{
				_ = (SuccessResponse)response;
				completionCallback.Invoke();
			});

			Action<FailureResponse> failureCallback = new Action<FailureResponse>((FailureResponse response) =>
			{
				errorCallback.Invoke(new AsyncFileException(response.ErrorMessage));
			});

			DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, request, successCallback, failureCallback, dispatcher);
		}

		/// <summary>
		/// Passes the endpoint's FolderContents object through unchanged.
		/// </summary>
		public void GetFolderContents(string path, Action<FolderContents> completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			FolderContentsRequest request = new FolderContentsRequest();
			request.Path = path;

			Action<GreenglassResponse> successCallback = new Action<GreenglassResponse>((GreenglassResponse response) =>
			{
				FolderContentsResponse resp = (FolderContentsResponse)response;
				completionCallback.Invoke(resp.FolderContents);
			});

			Action<FailureResponse> failureCallback = new Action<FailureResponse>((FailureResponse response) =>
			{
				errorCallback.Invoke(new AsyncFileException(response.ErrorMessage));
			});

			DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndpoint, request, successCallback, failureCallback, dispatcher);
		}

		public void MoveFolder(string sourcePath, string targetPath, bool overwriteExisting, Action completionCallback, 
			Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			CopyOrMoveFileSystemEntry(sourcePath, targetPath, overwriteExisting, true, false, completionCallback, errorCallback, dispatcher);
		}

		public void CopyFolder(string sourcePath, string targetPath, bool overwriteExisting, Action completionCallback,
			Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			CopyOrMoveFileSystemEntry(sourcePath, targetPath, overwriteExisting, true, true, completionCallback, errorCallback, dispatcher);
		}

		public void CreateFolder(string path, bool overwriteExisting, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			CreateFileSystemEntry(path, overwriteExisting, true, completionCallback, errorCallback, dispatcher);
		}

		public void DeleteFolder(string path, bool recursive, Action completionCallback, Action<AsyncFileException> errorCallback, Dispatcher dispatcher)
		{
			DeleteFileSystemEntry(path, true, recursive, completionCallback, errorCallback, dispatcher);
		}
	}

	/// <summary>
	/// Drive data whose setters are internal, so only this assembly fills them in.
	/// </summary>
	public class DriveInfo
	{
		public string DrivePath { get; internal set; }
		public string VolumeName { get; internal set; }
	}

	/// <summary>
	/// Whether a drive appeared or disappeared.
	/// </summary>
	public enum DriveStatus
	{
		Added,
		Removed,
	}
}
