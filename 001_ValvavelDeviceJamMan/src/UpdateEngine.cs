/*
 * Checks a remote XML list of update revisions and downloads a chosen revision's image file into a
 * folder, using asynchronous callbacks throughout. Both CheckForUpdatesAsync overloads fetch the
 * same list with a WebClient and parse it through LoadRevisions for each device endpoint. They
 * keep revisions that have an image URL and are newer than the installed version, and they drop
 * prereleases unless asked to include them. DownloadUpdateAsync first buffers the whole response
 * in memory. It then copies it to an asynchronous file one IoBufferSize chunk at a time, reports
 * progress after each write, and stops when the progress callback returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Xml.Linq;
using Valvavel.WebApp.Framework.Greenglass;
using EndPoint = Valvavel.WebApp.Framework.Greenglass.EndPoint;
using FileMode = Valvavel.WebApp.Framework.Greenglass.FileMode;

namespace Valvavel.Device.JamMan
{
	public class UpdateEngine
	{
		/// <summary>
		/// The URL ends in "?" so that a new Guid is appended as the query, which gives every
		/// request a distinct URL.
		/// </summary>
		private const string UpdatesBaseUrl = "http://updates.example/updater/common/config/UpdateTargets.xml?";

		/// <summary>
		/// This value is read when a download starts, when the buffer is allocated, so a change
		/// affects only later downloads.
		/// </summary>
		public int IoBufferSize = 8158;

		public void CheckForUpdatesAsync(EndPoint endPoint,
                                         bool includePrereleasedVersions,
                                         Version existingVersion,
                                         Action<IEnumerable<RevisionInfo>> successHandler,
                                         Action<Exception> failureHandler)
		{
			var client = new WebClient();
			OpenReadCompletedEventHandler readHandler = null; // This is so silly in C#, you have to pre-declare readHandler rather than inline an anonymous method...
			readHandler = (sender, e) =>
			{
				// The handler removes itself on its first call, so it runs once and the client no
				// longer holds it.
				client.OpenReadCompleted -= readHandler;

                    // On error only failureHandler is called, and successHandler is not.
                    if (e.Error != null) { failureHandler(e.Error); return; }

				Stream s = e.Result;

				// LoadRevisions runs here and loads the whole document, so the stream can be
				// closed before the caller enumerates this still-deferred filter. Version compares
				// by component, so 1.10 is greater than an existing 1.2.
				IEnumerable<RevisionInfo> upgradeRevision = from r in LoadRevisions(s, endPoint)
															where r.ImageFileUrl != null &&
																(!r.IsPrerelease || includePrereleasedVersions) &&
																r.Version > existingVersion
															select r;
				s.Close();
				successHandler(upgradeRevision);
			};
			client.OpenReadCompleted += readHandler;
			client.OpenReadAsync(new Uri(UpdatesBaseUrl + Guid.NewGuid()));
		}
		
        public void CheckForUpdatesAsync(IEnumerable<EndPoint> endPoints,
                                         bool includePrereleasedVersions,
                                         Action<Dictionary<EndPoint, IEnumerable<RevisionInfo>>> successHandler,
                                         Action<Exception> failureHandler)
		{
			var client = new WebClient();
			OpenReadCompletedEventHandler readHandler = null;
			readHandler = (sender, e) =>
			{
				client.OpenReadCompleted -= readHandler; // This is so silly in C#, you have to pre-declare readHandler rather than inline an anonymous method...

                 if (e.Error != null) { failureHandler(e.Error); return; }

				Stream s = e.Result;

				// endPoints is enumerated here for the capacity and again in the loop below.
				var updateSet = new Dictionary<EndPoint, IEnumerable<RevisionInfo>>(endPoints.Count());
				foreach(EndPoint endPoint in endPoints) {
					// Each endpoint parses the list again from the start, so the stream is rewound
					// where it supports seeking.
					if (s.CanSeek) { s.Position = 0; }
					IEnumerable<RevisionInfo> upgradeRevision = from r in LoadRevisions(s, endPoint)
                                                                where r.ImageFileUrl != null && 
                                                                    (!r.IsPrerelease || includePrereleasedVersions) && 
                                                                    r.Version > endPoint.SoftwareVersion
                                                                select r;
					updateSet[endPoint] = upgradeRevision;
				}
				s.Close();
				successHandler(updateSet);
			};
			client.OpenReadCompleted += readHandler;
			client.OpenReadAsync(new Uri(UpdatesBaseUrl + Guid.NewGuid()));
		}

		private IEnumerable<RevisionInfo> LoadRevisions(Stream stream, EndPoint deviceEndpoint)
        {
            XDocument doc = XDocument.Load(stream);
            XNamespace ns = "http://schemas.harmanmusicgroup.com/updater/2008/10";

            // Selects the Brand named VelmeVik, then the Family and Product whose IDs, parsed as
            // hex, match the endpoint (for example, "1F" is 31). It gathers both Revision and
            // PrereleaseRevision elements under that product.
            IEnumerable<RevisionInfo> revisionsFound =
                from b in doc.Descendants(ns + "Brand")
                                .Where(b => b.Attribute("Name").Value == "VelmeVik")
                from f in b.Elements(ns + "Family")
                where Convert.ToUInt16(f.Attribute("FamilyID").Value, 16) == deviceEndpoint.FamilyID
                from p in f.Elements(ns + "Product")
                where Convert.ToUInt16(p.Attribute("ProductID").Value, 16) == deviceEndpoint.ProductID
                from r in p.Descendants(ns + "Revision").Concat(p.Descendants(ns + "PrereleaseRevision"))
                     select new RevisionInfo
                     {
                         // ImageUrl wins if present. Otherwise the Windows or Mac URL is chosen by
                         // the platform, and a missing one gives null, which the callers filter
                         // out.
                         ImageFileUrl =
                             r.Attribute("ImageUrl") != null
                                 ? new Uri(r.Attribute("ImageUrl").Value)
                                 : Environment.OSVersion.Platform == PlatformID.Win32NT
                                     ? r.Attribute("WinImageUrl") != null ? new Uri(r.Attribute("WinImageUrl").Value) : null
                                     : r.Attribute("MacImageUrl") != null ? new Uri(r.Attribute("MacImageUrl").Value) : null,
                         Version = new Version(r.Attribute("Version").Value),
                         PreInstructions = r.Attribute("SpecialPreInstructions") != null
                                               ? r.Attribute("SpecialPreInstructions").Value
                                               : "",
                         PostInstructions = r.Attribute("SpecialPostInstructions") != null
                                                ? r.Attribute("SpecialPostInstructions").Value
                                                : "",
                         IsPrerelease = r.Name == ns + "PrereleaseRevision",
                     };

		    // The query is deferred, so each enumeration builds new RevisionInfo objects from the
		    // loaded document.
		    return revisionsFound;
		}

		public void DownloadUpdateAsync(FileSystemPath targetFolderPath,
                                        RevisionInfo revision,
                                        Func<Double, bool> progressCallback,
                                        Action<string> successHandler,
                                        Action<Exception> failureHandler)
		{
			var client = new WebClient();
			OpenReadCompletedEventHandler readHandler = null;
			readHandler = (sender, e) =>
			{
				client.OpenReadCompleted -= readHandler; // This is so silly in C#, you have to pre-declare readHandler rather than inline an anonymous method...

			    if (e.Error != null) { failureHandler(e.Error); return; }

			    // The response is read whole first, as the plug-in's WebClient buffered it, so that the
			    // progress can use its Position and Length.
			    Stream sourceStream = new MemoryStream();
			    e.Result.CopyTo(sourceStream);
			    sourceStream.Position = 0;
			    // The file name is the last segment of the URL path; for example,
			    // .../fw/Image_2.1.bin gives Image_2.1.bin in the target folder.
			    string targetFilePath = targetFolderPath.FileSystem.CombinePaths(
			        targetFolderPath.Path,
			        revision.ImageFileUrl.AbsolutePath.Split('/').Last());

			    // One buffer serves every chunk, because each read happens only after the previous
			    // write has completed.
			    var buffer = new byte[IoBufferSize];


			    // This is the single exit for every outcome: it closes the source and, if the
			    // target never opened, reports the open error.
			    Action<AsyncFileStream, bool, Exception> cleanup = (targetStream, completed, ex) =>
			    {
			        sourceStream.Close();
			        if (targetStream == null) { failureHandler(ex); return; }
			        // A failed write fails the download; a cancelled one reports no file.
			        targetStream.Close(targetStream_ => { if (ex != null) failureHandler(ex); else successHandler(completed ? targetFilePath : null); },
			            (targetStream_, ex_) => failureHandler(ex ?? ex_),
			            Deployment.Current.Dispatcher);
			    };
			    targetFolderPath.FileSystem.OpenFileAsync(targetFilePath, FileAccess.Write, FileMode.Create, 
			        targetStream =>
			        {
			            Action transferFile = null;
			            // Writing is chained: the completion of each write triggers the next read,
			            // so only one write is pending at a time.
			            transferFile = () =>
			            {
			                var bytesRead = sourceStream.Read(buffer, 0, buffer.Length);
			                if (bytesRead > 0)
			                {
			                    targetStream.Write(buffer, 0, bytesRead,
			                        (targetStream_, writeCount) =>
			                        {
			                            // The source is fully in memory, so Position counts the
			                            // bytes consumed; for example, 16316 of 32632 gives 0.5.
			                            Boolean keepDownloadGoing = progressCallback((Double)sourceStream.Position / sourceStream.Length);
			                            if (keepDownloadGoing) { transferFile(); } else cleanup(targetStream, false, null);
			                        },
			                        (targetStream_, ex) => cleanup(targetStream, false, ex),
			                        Deployment.Current.Dispatcher);
			                }
			                else
			                {
			                    // A read of zero bytes marks the end, so the download completes
			                    // and successHandler receives the file path.
			                    cleanup(targetStream, true, null);
			                }
			            };
			            // This starts the first chunk; the write callbacks carry the rest.
			            transferFile();
			        },
			        ex => cleanup(null, false, ex),
			        Deployment.Current.Dispatcher);


				
			};
			client.OpenReadCompleted += readHandler;
			// The download is fetched from the revision's chosen image URL.
			client.OpenReadAsync(revision.ImageFileUrl);
		}

	}
}
