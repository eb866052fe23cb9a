/*
 * Describes a file or folder entry on a Greenglass endpoint and lets a file be opened, deleted,
 * moved, copied or created asynchronously. The abstract base holds the owning endpoint and
 * metadata with internal setters, so code inside the assembly fills those values in. AsyncFile
 * forwards each operation for its FullName to the endpoint's FileSystem. It wraps the callbacks so
 * that each one also receives this AsyncFile alongside the stream or exception.
 */
using System;
using System.Windows.Threading;

namespace Valvavel.WebApp.Framework.Greenglass {

	public abstract class AsyncFileSystemEntry {

		private EndPoint _ownerEndpoint;
		

		/// <summary>
		/// An endpoint is required; null throws ArgumentNullException without a parameter name.
		/// </summary>
		internal AsyncFileSystemEntry(EndPoint ownerEndpoint) {
			if (ownerEndpoint == null) {
				throw new ArgumentNullException();
			}
			_ownerEndpoint = ownerEndpoint;
		}

		public EndPoint OwnerEndPoint {
			get { return _ownerEndpoint; }
		}

		public string FullName { get; internal set; }

		public DateTime CreationTime { get; internal set; }

		public DateTime LastWriteTime { get; internal set; }

		public DateTime LastAccessTime { get; internal set; }

		public long Size { get; internal set; }

		public bool IsReadOnly { get; internal set; }

		public bool IsHidden { get; internal set; }

		public bool Exists { get; internal set; }

	}

	public class AsyncFile : AsyncFileSystemEntry {

		public AsyncFile(EndPoint ownerEndpoint) : base(ownerEndpoint) { }

		public void Open(System.IO.FileAccess access, FileMode mode, 
			Action<AsyncFile, AsyncFileStream> completionCallback,
			Action<AsyncFile, AsyncFileException> errorCallback, Dispatcher dispatcher) {
			// Uses FullName as already set on this entry, and passes the opened stream on together
			// with this file.
			OwnerEndPoint.FileSystem.OpenFileAsync(FullName, access,  mode,
				s => completionCallback(this, s),
				ex => errorCallback(this, ex), dispatcher);
		}

		public void Delete(Action<AsyncFile> completionCallback,
			Action<AsyncFile, AsyncFileException> errorCallback, Dispatcher dispatcher) {
			OwnerEndPoint.FileSystem.DeleteFileAsync(FullName, () => completionCallback(this),
				ex => errorCallback(this, ex), dispatcher);
		}

		public void Move(string targetPath, bool overwriteExisting,
			Action<AsyncFile> completionCallback,
			Action<AsyncFile, AsyncFileException> errorCallback, Dispatcher dispatcher) {
			// Only the target path is passed on; this object's FullName and other properties stay
			// unchanged after the move completes.
			OwnerEndPoint.FileSystem.MoveFileAsync(FullName, targetPath, overwriteExisting,
				() => completionCallback(this),
				ex => errorCallback(this, ex), dispatcher);
		}

		public void Copy(string targetPath, bool overwriteExisting,
			Action<AsyncFile> completionCallback,
			Action<AsyncFile, AsyncFileException> errorCallback, Dispatcher dispatcher) {
			OwnerEndPoint.FileSystem.CopyFileAsync(FullName, targetPath, overwriteExisting,
				() => completionCallback(this),
				ex => errorCallback(this, ex), dispatcher);
		}

		public void Create(bool overwriteExisting,
			Action<AsyncFile> completionCallback,
			Action<AsyncFile, AsyncFileException> errorCallback, Dispatcher dispatcher) {
			// Creates the file at FullName; overwriteExisting is passed through unchanged to the
			// file system.
			OwnerEndPoint.FileSystem.CreateFileAsync(FullName, overwriteExisting,
				() => completionCallback(this),
				ex => errorCallback(this, ex), dispatcher);
		}

	}
}
