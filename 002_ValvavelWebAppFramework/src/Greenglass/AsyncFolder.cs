/*
 * Wraps a folder path on an end point and offers asynchronous get-contents, delete, move, copy and
 * create operations on it. Each method passes FullName and the caller's dispatcher to the matching
 * call on OwnerEndPoint.FileSystem. It wraps the callbacks so they receive this folder as their
 * first argument. Delete and Create also update the folder's cached attributes before the
 * completion callback runs, so handlers see the new state.
 */
using System;
using System.Windows.Threading;

namespace Valvavel.WebApp.Framework.Greenglass
{
    public class AsyncFolder : AsyncFileSystemEntry
    {
        /// <summary>
        /// Folders can only be built inside the assembly, and each is tied to the end point whose
        /// file system serves it.
        /// </summary>
        internal AsyncFolder(EndPoint ownerEndPoint)
            : base(ownerEndPoint)
        {
        }

        public void GetContents(Action<AsyncFolder, FolderContents> completionCallback, Action<AsyncFolder, AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            OwnerEndPoint.FileSystem.GetFolderContentsAsync(
                FullName,
                delegate(FolderContents contents)
                {
                    completionCallback(this, contents);
                },
                (AsyncFileException ex) =>
                {
                    errorCallback(this, ex);
                },
                dispatcher);
        }

        public void Delete(bool recursive, Action<AsyncFolder> completionCallback, Action<AsyncFolder, AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            OwnerEndPoint.FileSystem.DeleteFolderAsync(
                FullName,
                recursive,
                delegate()
                {
                    // After a successful delete, the cached attributes are reset to empty values
                    // (flags false, times MinValue, size 0) before the caller is told.
                    IsReadOnly = IsHidden = Exists = false;
                    CreationTime = LastAccessTime = LastWriteTime = DateTime.MinValue;
                    Size = 0;

                    completionCallback(this);
                },
                (AsyncFileException ex) =>
                {
                    errorCallback(this, ex);
                },
            dispatcher);
        }

        public void Move(string targetPath, bool overwriteExisting, Action<AsyncFolder> completionCallback, Action<AsyncFolder, AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            OwnerEndPoint.FileSystem.MoveFolderAsync(
                FullName,
                targetPath,
                overwriteExisting,
                delegate()
                {
                    completionCallback(this);
                },
                (AsyncFileException ex) =>
                {
                    errorCallback(this, ex);
                },
            dispatcher);
        }

        public void Copy(string targetPath, bool overwriteExisting, Action<AsyncFolder> completionCallback, Action<AsyncFolder, AsyncFileException> errorCallback, Dispatcher dispatcher)
        {
            OwnerEndPoint.FileSystem.CopyFolderAsync(
                FullName,
                targetPath,
                overwriteExisting,
                delegate()
                {
                    completionCallback(this);
                },
                (AsyncFileException ex) =>
                {
                    errorCallback(this, ex);
                },
            dispatcher);
        }

        /// <summary>
        /// Here the completion callback comes before overwriteExisting, and the error callback
        /// takes a plain Exception, so it receives the AsyncFileException as that base type.
        /// </summary>
        public void Create(Action<AsyncFolder> completionCallback, bool overwriteExisting, Action<AsyncFolder, Exception> errorCallback, Dispatcher dispatcher)
        {
            OwnerEndPoint.FileSystem.CreateFolderAsync(
                FullName,
                overwriteExisting,
                delegate()
                {
                    Exists = true;
                    // The times come from the local clock when the completion runs, not from the
                    // file system.
                    CreationTime = LastAccessTime = LastWriteTime = DateTime.Now;

                    completionCallback(this);
                },
                (AsyncFileException ex) =>
                {
                    errorCallback(this, ex);
                },
            dispatcher);
        }
    }
}
