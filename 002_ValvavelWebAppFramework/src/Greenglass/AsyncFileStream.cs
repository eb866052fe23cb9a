/*
 * Wraps a file handle owned by a Greenglass endpoint and performs asynchronous read, write, seek
 * and close by sending request objects through the DesktopIntegrationManager singleton. Each
 * operation checks its arguments synchronously and throws on bad input, then reports its result
 * only through the callbacks, optionally marshalled through a Dispatcher. Reads and writes larger
 * than the per-request cap are split into chunks: each response handler sends the next chunk until
 * the count is reached, then advances the position. Position and length are tracked on this side,
 * read when a call starts and updated when it completes, so overlapping calls on one stream would
 * work from stale values.
 */
using System;
using System.Windows.Threading;
using System.IO;

namespace Valvavel.WebApp.Framework.Greenglass {

	public class AsyncFileStream {

		/// <summary>
		/// Largest byte count asked for in one read request; longer reads are split across several
		/// requests.
		/// </summary>
		private const int MaxReadChunkSize = 8162;
		/// <summary>
		/// Largest byte count sent in one write request.
		/// </summary>
		private const int MaxWriteChunkSize = 8158;

		private long _position;
		/// <summary>
		/// Handle issued for the open file; the constructor rejects zero.
		/// </summary>
		private long _fileHandle;
		/// <summary>
		/// Locally known file length, grown by Write and used by Read and Seek as the bound.
		/// </summary>
		private long _length;
		private FileAccess _access;
		private EndPoint _ownerEndPoint;

		/// <summary>
		/// Internal, so only code in this assembly can create streams.
		/// </summary>
		internal AsyncFileStream(EndPoint ownerEndPoint, long fileHandle,
			long length, FileAccess access) {
			if (ownerEndPoint == null) {
				throw new ArgumentNullException();
			}
			if (fileHandle == 0) {
				throw new ArgumentOutOfRangeException("fileHandle");
			}
			_ownerEndPoint = ownerEndPoint;
			_fileHandle = fileHandle;
			_length = length;
			_access = access;
		}



		// Read

		public void Read(byte[] buffer, int offset, int maxCount,
			Action<AsyncFileStream, byte[], int, int> completionCallback,
			Action<AsyncFileStream, AsyncFileException> errorCallback, Dispatcher dispatcher = null) {
			// validate parameters
			if (completionCallback == null) {
				throw new ArgumentNullException("completionCallback");
			}
			if (errorCallback == null) {
				throw new ArgumentNullException("errorCallback");
			}
			if (!CanRead) {
				throw new InvalidOperationException("Stream is write-only");
			}
			// An offset at or past the buffer end is an error only when bytes are requested, so an
			// empty read at the end of the buffer passes.
			if (offset >= buffer.Length && maxCount > 0) {
				throw new ArgumentOutOfRangeException("offset");
			}
			// A negative count means the rest of the buffer from the offset: a 100-byte buffer
			// with offset 30 reads up to 70 bytes.
			if (maxCount < 0) {
				maxCount = buffer.Length - offset;
			}
			if (maxCount + offset > buffer.Length) {
				throw new ArgumentOutOfRangeException("maxCount",
					"Offset and count combination exceeds buffer length");
			}

			// limit maxCount to file size
			if (maxCount > (Length - Position)) {
				maxCount = (int)(Length - Position);
			}

			// async read may be called with 0 bytes to read, too
			if (maxCount == 0) {
				Action completionAction = delegate {
					completionCallback(this, buffer, 0, 0);
				};
				if (dispatcher != null) {
					dispatcher.BeginInvoke(completionAction);
				} else {
					completionAction();
				}
				return;
			}

			// this might be a buffer that is longer than greenglass can actually handle in one operation,
			// so we keep a counter of total bytes read and issue further read requests until we are done
			int totalReadCount = 0;

			// The first request asks for at most one chunk.
			int currentMax = Math.Min(maxCount, MaxReadChunkSize);
			FileReadRequest request = new FileReadRequest {
				Handle = _fileHandle,
				Count = currentMax
			};

			// error handler
			Action<FailureResponse> errorMsgHandler = r => errorCallback(this,
				new AsyncFileException(r.ErrorMessage));

			// incoming read response
			Action<GreenglassResponse> readMsgHandler = null;
			// Each response's data is placed right after what earlier chunks filled, and the same
			// request object is renewed for the next chunk. If every response returns the full
			// count, 20000 bytes take three requests of 8162, 8162 and 3676.
			readMsgHandler = r => {
				FileReadResponse response = (FileReadResponse)r;
				// copy data into target buffer
				response.Data.CopyTo(buffer, offset + totalReadCount);
				totalReadCount += response.Data.Length;

				if (totalReadCount < maxCount) {
					request.Renew();
					request.Count = Math.Min(maxCount - totalReadCount,
						MaxReadChunkSize);
					DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndPoint,
						request, readMsgHandler, errorMsgHandler);
				} else {
					// Position moves only after the last chunk has arrived; the callback receives
					// the caller's offset and the total byte count.
					_position += totalReadCount;
					if (dispatcher == null) {
						completionCallback(this, buffer, offset, totalReadCount);
					} else {
						dispatcher.BeginInvoke(delegate {
							completionCallback(this, buffer, offset, totalReadCount);
						});
					}
				}
			};

			DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndPoint,
				request, readMsgHandler, errorMsgHandler, dispatcher);
		}

		// Write

		public void Write(byte[] buffer, int offset, int count,
			Action<AsyncFileStream, int> completionCallback,
	Action<AsyncFileStream, AsyncFileException> errorCallback, Dispatcher dispatcher) {
			// validate parameters
			if (completionCallback == null) {
				throw new ArgumentNullException("completionCallback");
			}
			if (errorCallback == null) {
				throw new ArgumentNullException("errorCallback");
			}
			if (!CanWrite) {
				throw new InvalidOperationException("Stream is read-only");
			}
			// Unlike Read, an offset at or past the buffer end is always rejected, even for an
			// empty write.
			if (offset >= buffer.Length) {
				throw new ArgumentOutOfRangeException("offset");
			}
			// A negative count writes everything from the offset to the end of the buffer.
			if (count < 0) {
				count = buffer.Length - offset;
			}
			if (count + offset > buffer.Length) {
				throw new ArgumentOutOfRangeException("count",
					"Offset and count combination exceeds buffer length");
			}
			// this might be a buffer that is longer than greenglass can actually handle in one operation,
			// so we keep a counter of total bytes written and issue further calls to Write until we are done
			int totalWrittenCount = 0; 

			int currentCount = Math.Min(count, MaxWriteChunkSize);
			FileWriteRequest request = new FileWriteRequest(_fileHandle, buffer,
				offset, currentCount);

			// error handler
			Action<FailureResponse> errorMsgHandler = r => errorCallback(this,
				new AsyncFileException(r.ErrorMessage));

			// incoming write response
			Action<GreenglassResponse> writeMsgHandler = null;
			writeMsgHandler = response => {
				// Progress is counted from the request's ActualCount rather than the size asked
				// for, so the next chunk starts right after the counted bytes.
				totalWrittenCount += ((FileWriteRequest)response.Request).ActualCount;

				if (totalWrittenCount < count) {
					// more data to write, send another chunk
					int newOffset = offset + totalWrittenCount;
					int newCount = Math.Min(count - totalWrittenCount,
						MaxWriteChunkSize);
					request.Renew(newOffset, newCount);
					DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndPoint,
						request, writeMsgHandler, errorMsgHandler);
				} else {
					// all data written, call callback
					_position += totalWrittenCount;
					// Writing past the end extends the local length: at length 100 and position
					// 90, writing 30 bytes makes both position and length 120.
					if (_length < _position) {
						_length = _position;
					}
					if (dispatcher == null) {
						completionCallback(this, totalWrittenCount);
					} else {
						dispatcher.BeginInvoke(delegate {
							completionCallback(this, totalWrittenCount);
						});
					}
				}
			};

			// send initial request
			DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndPoint,
				request, writeMsgHandler, errorMsgHandler, dispatcher);
		}

		// Seek

		public void Seek(long offset, SeekOrigin origin,
			Action<AsyncFileStream> completionCallback,
			Action<AsyncFileStream, AsyncFileException> errorCallback, Dispatcher dispatcher) {
			// validate parameters
			if (completionCallback == null) {
				throw new ArgumentNullException("completionCallback");
			}
			if (errorCallback == null) {
				throw new ArgumentNullException("errorCallback");
			}

			// validate offsets to prevent clients from overrunning the file
			long newPosition = 0;
			// The target is computed locally from the tracked position or length; with length 500,
			// an offset of -100 from End gives 400.
			if (origin == SeekOrigin.Begin) {
				newPosition = offset;
			} else if (origin == SeekOrigin.Current) {
				newPosition = _position + offset;
			} else {
				newPosition = _length + offset;
			}
			// Targets are limited to 0 through Length inclusive, and an out-of-range target throws
			// before any request is sent.
			if (newPosition > _length || newPosition < 0) {
				throw new ArgumentOutOfRangeException("offset");
			}

			// The host receives the caller's offset and origin, not the position computed here.
			FileSeekRequest request = new FileSeekRequest {
				Handle = _fileHandle,
				Offset = offset,
				Origin = origin
			};

			// The local position changes only after the host reports success.
			Action<GreenglassResponse> readMsgHandler = r => {
				_position = newPosition;
				completionCallback(this);
			};
			Action<FailureResponse> errorMsgHandler = r => errorCallback(this,
				new AsyncFileException(r.ErrorMessage));
			DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndPoint, request,
				readMsgHandler, errorMsgHandler, dispatcher);
		}

		// Close

		public void Close(Action<AsyncFileStream> completionCallback,
			Action<AsyncFileStream, AsyncFileException> errorCallback, Dispatcher dispatcher) {
			// validate parameters
			if (completionCallback == null) {
				throw new ArgumentNullException("completionCallback");
			}
			if (errorCallback == null) {
				throw new ArgumentNullException("errorCallback");
			}

			FileCloseRequest request = new FileCloseRequest {
				Handle = _fileHandle,
			};

			// No local state is changed on close; the callback only receives this stream.
			Action<GreenglassResponse> readMsgHandler = r => {
				completionCallback(this);
			};
			Action<FailureResponse> errorMsgHandler = r => errorCallback(this,
				new AsyncFileException(r.ErrorMessage));
			DesktopIntegrationManager.Instance.SendAsyncRequest(_ownerEndPoint, request,
				readMsgHandler, errorMsgHandler, dispatcher);
		}

		#region Synchronous Methods

		/// <summary>
		/// A stream opened with ReadWrite can both read and write.
		/// </summary>
		public bool CanRead {
			// Tested bitwise against the access flags given at construction.
			get { return (_access & FileAccess.Read) != 0; }
		}

		public bool CanSeek {
			// Always true; Seek still bounds each target by the local Length.
			get { return true; }
		}

		public bool CanWrite {
			get { return (_access & FileAccess.Write) != 0; }
		}

		public long Length {
			get { return _length; }
		}

		public long Position {
			get { return _position; }
		}

		#endregion Synchronous Methods
	}

}
