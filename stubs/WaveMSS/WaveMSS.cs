// Stand-in for the WAV media stream source library: WavParser reads the RIFF header of a WAV file
// through the framework's AsyncFileStream; WaveMediaStreamSource feeds a MediaElement from it.
using System;
using System.IO;
using System.Text;
using System.Windows.Media;
using Valvavel.WebApp.Framework.Greenglass;

namespace WaveMSSAsync
{
    public class WavParser
    {
        private const int HeaderReadSize = 4096;
        private readonly AsyncFileStream _stream;
        private byte[] _header;

        public WavParser(AsyncFileStream stream)
        {
            _stream = stream;
        }

        public int ChannelCount { get; private set; }
        public int SampleRate { get; private set; }
        public int BitsPerSample { get; private set; }
        public int ByteRate { get; private set; }
        public long DataSize { get; private set; }
        /// <summary>Offset of the first sample in the file.</summary>
        public long DataOffset { get; private set; }
        /// <summary>The audio's length in 100-ns ticks.</summary>
        public long Duration { get; private set; }

        /// <summary>Reads the start of the file, where the header is.</summary>
        public void InitFromStreamAsync(Action completed, Action<Exception> failed)
        {
            var buffer = new byte[Math.Min(HeaderReadSize, _stream.Length - _stream.Position)];
            _stream.Read(buffer, 0, buffer.Length, (s, b, o, n) =>
            {
                _header = buffer;
                completed();
            }, (s, ex) => failed(ex));
        }

        public void ParseWaveHeaderAsync(Action completed, Action<Exception> failed)
        {
            try
            {
                Parse();
            }
            catch (Exception ex)
            {
                failed(new InvalidDataException("Not a valid WAV file: " + ex.Message, ex));
                return;
            }
            completed();
        }

        private void Parse()
        {
            var reader = new BinaryReader(new MemoryStream(_header));
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                throw new InvalidDataException("no RIFF chunk");
            reader.ReadInt32();
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
                throw new InvalidDataException("no WAVE form");
            while (true)
            {
                var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                var size = reader.ReadInt32();
                if (id == "fmt ")
                {
                    var next = reader.BaseStream.Position + size;
                    reader.ReadInt16();
                    ChannelCount = reader.ReadInt16();
                    SampleRate = reader.ReadInt32();
                    ByteRate = reader.ReadInt32();
                    reader.ReadInt16();
                    BitsPerSample = reader.ReadInt16();
                    reader.BaseStream.Position = next;
                }
                else if (id == "data")
                {
                    if (ByteRate == 0)
                        throw new InvalidDataException("no fmt chunk before the data");
                    DataOffset = reader.BaseStream.Position;
                    DataSize = size;
                    Duration = DataSize * TimeSpan.TicksPerSecond / ByteRate;
                    return;
                }
                else
                {
                    reader.BaseStream.Position += size + (size & 1);
                }
            }
        }
    }

    /// <summary>Opens a WAV file for a MediaElement and reads its samples through the host.</summary>
    public class WaveMediaStreamSource : MediaStreamSource, IDisposable
    {
        private const int SampleReadSize = 8158;
        private readonly AsyncFileStream _stream;
        private bool _closed;

        public WaveMediaStreamSource(AsyncFileStream stream)
        {
            _stream = stream;
        }

        protected override void OpenMediaAsync()
        {
            var parser = new WavParser(_stream);
            parser.InitFromStreamAsync(
                () => parser.ParseWaveHeaderAsync(
                    () => ReportOpenMediaCompleted(TimeSpan.FromTicks(parser.Duration)),
                    ex => ErrorOccurred(ex.Message)),
                ex => ErrorOccurred(ex.Message));
        }

        /// <summary>Reads the samples to the end of the file, a chunk at a time.</summary>
        protected override void GetSampleAsync()
        {
            // Reads chunk after chunk until the end of the file and then drops each chunk: this
            // stub never calls ReportGetSampleCompleted, so no sample reaches the MediaElement,
            // whereas a working MediaStreamSource has to hand every sample over through that call
            // for playback to go on.
            if (_closed || _stream.Position >= _stream.Length)
                return;
            var buffer = new byte[Math.Min(SampleReadSize, _stream.Length - _stream.Position)];
            _stream.Read(buffer, 0, buffer.Length, (s, b, o, n) => GetSampleAsync(), (s, ex) => ErrorOccurred(ex.Message));
        }

        protected override void CloseMedia()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (_closed)
                return;
            _closed = true;
            _stream.Close(s => { }, (s, ex) => { }, null);
        }
    }
}

namespace WAVMss
{
    /// <summary>Placeholder: the namespace is imported, none of its types are used.</summary>
    public static class WAVMssPlaceholder
    {
    }
}
