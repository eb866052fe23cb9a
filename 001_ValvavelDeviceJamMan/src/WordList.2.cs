/*
 * Reads a word list, either all at once from a stream or asynchronously from a host file, and
 * parses it into WordEntry records. Both paths end in ParseWordList, which pairs the word and the
 * part-of-speech code string on each tab-separated, carriage-return-terminated line. The async
 * path opens the file, reads it into one buffer, parses it, and closes the file before calling
 * either handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using Valvavel.WebApp.Framework.Greenglass;
using System.Windows;

namespace Valvavel.Device.JamMan
{
    public class WordList
    {
        public static IEnumerable<WordEntry> LoadList(Stream stream)
        {
            // The reader uses its default encoding detection, while the async path always decodes
            // as UTF-8.
            StreamReader reader = new StreamReader(stream);
            string wordList = reader.ReadToEnd();
            return ParseWordList(wordList);
        }

        public static void LoadListAsync(string listFilePath, Action<IEnumerable<WordEntry>> successHandler, Action<Exception> failureHandler)
        {
            var fs = DesktopIntegrationManager.Instance.HostEndPoint.FileSystem;

            // Closes the file before reporting either way. A read exception is reported in
            // preference to the close exception when both exist.
            Action<IEnumerable<WordEntry>, AsyncFileStream, Exception> cleanup = (list, filestream, ex) =>
                filestream.Close(fileStream => { if (ex != null) failureHandler(ex); else successHandler(list); }, (fileStream, ex_) => { failureHandler(ex ?? ex_); }, Deployment.Current.Dispatcher);

            fs.OpenFileAsync(listFilePath, FileAccess.Read, Valvavel.WebApp.Framework.Greenglass.FileMode.Open, fileStream =>
                {
                    // The buffer is sized to the whole file so one read can fetch it; only the
                    // count bytes actually returned are decoded.
                    byte[] buffer = new byte[fileStream.Length];
                    fileStream.Read(buffer, 0, buffer.Length, (fileStream_, data, offset, count) =>
                        {
                            string wordList = Encoding.UTF8.GetString(data, 0, count);
                            var list = ParseWordList(wordList);

                            cleanup(list, fileStream_, null);
                        },
                        (fileStream_, readException) =>
                        {
                            cleanup(null, fileStream_, readException);
                        });
                },
                ex =>
                {
                    // An open failure goes straight to failureHandler, since there is no stream to
                    // close.
                    failureHandler(ex);
                }, Deployment.Current.Dispatcher);
        }

        private static IEnumerable<WordEntry> ParseWordList(string wordList)
        {
            // Lazily matches text up to a tab and then up to a carriage return, so a line ending
            // only in a newline, or a last line with no terminator, gives no entry. For example,
            // "storm\tN\r" gives Word "storm" with code "N".
            Regex findData = new Regex(@"(.*?)\t(.*?)\r", RegexOptions.CultureInvariant);
            var matches = findData.Matches(wordList);
            // The query is deferred: WordEntry objects are built, and an empty code field throws
            // its ArgumentException, only when the result is enumerated, which in the async path
            // happens after successHandler receives it.
            var entries = from Match m in matches select new WordEntry { Word = m.Groups[1].Value, PartCharCodes = m.Groups[2].Value };
            return entries;
        }
    }
}
