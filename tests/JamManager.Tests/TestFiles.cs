/*
 * Writes and reads the files tests put on disk: 16-bit PCM WAV tones and pedal loops in PatchNN
 * folders. WritePedalLoop builds a loop from fixed patch.xml and phrase.xml text plus a tone from
 * WriteWav. ReadWav and HasWav let tests check the audio the program writes, including files still
 * being written.
 */
using System;
using System.IO;
using System.Text;

namespace JamManager.Tests
{
    /// <summary>The files a test puts where the program finds them: WAV audio and pedal loops.</summary>
    public static class TestFiles
    {
        /// <summary>A 440 Hz tone of the length, format and peak level (0..1) given.</summary>
        public static void WriteWav(string path, double seconds, int channels = 2, int rate = 44100, double level = 0.5)
        {
            // The frame count is truncated; for example, 1.5 s at 44100 Hz gives 66150 frames.
            var frames = (int)(seconds * rate);
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size is 36 plus the data bytes. For 66150 stereo 16-bit frames that is
                // 264600 data bytes, so the size is 264636.
                writer.Write(36 + frames * channels * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // A fmt chunk of size 16 with format tag 1 describes plain PCM.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)channels);
                writer.Write(rate);
                // Byte rate and block align assume 2 bytes per sample, matching the 16 bits
                // written next.
                writer.Write(rate * channels * 2);
                writer.Write((short)(channels * 2));
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(frames * channels * 2);
                // Every channel of a frame gets the same sample: a 440 Hz sine at time i / rate,
                // scaled by level × 32767.
                for (int i = 0; i < frames; i++)
                    for (int c = 0; c < channels; c++)
                        writer.Write((short)(level * short.MaxValue * Math.Sin(2 * Math.PI * 440 * i / rate)));
            }
        }

        /// <summary>What a WAV file holds: its format, length and peak level (0..1).</summary>
        public static (int Channels, int Rate, int Bits, double Seconds, double Peak) ReadWav(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                // The 12-byte RIFF/WAVE header is skipped, and the chunks are then walked by id
                // and size.
                reader.ReadBytes(12);
                int channels = 0, rate = 0, bits = 0;
                // The loop ends only at the data chunk. A file that stops earlier raises
                // EndOfStreamException, an IOException, which HasWav treats as not yet written.
                while (true)
                {
                    var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    var size = reader.ReadInt32();
                    if (id == "fmt ")
                    {
                        var format = reader.ReadBytes(size);
                        // Within the fmt body, channels are at offset 2, the sample rate at 4 and
                        // bits per sample at 14.
                        channels = BitConverter.ToInt16(format, 2);
                        rate = BitConverter.ToInt32(format, 4);
                        bits = BitConverter.ToInt16(format, 14);
                    }
                    else if (id == "data")
                    {
                        var peak = 0.0;
                        // The data is read as 16-bit samples and each magnitude is divided by
                        // 32768, keeping the peak between 0 and 1.
                        for (int i = 0; i < size / 2; i++)
                            peak = Math.Max(peak, Math.Abs(reader.ReadInt16() / 32768.0));
                        // Seconds are data bytes divided by bytes per second. For example, 264600
                        // / (2 × 44100 × 16 / 8) = 1.5.
                        return (channels, rate, bits, size / (double)(channels * rate * bits / 8), peak);
                    }
                    else
                        reader.ReadBytes(size);
                }
            }
        }

        /// <summary>Whether the file is (already wholly written as) a WAV file of that length.</summary>
        public static bool HasWav(string path, double seconds)
        {
            try
            {
                // A file counts as having that length when it is within 10 ms of it.
                return Math.Abs(ReadWav(path).Seconds - seconds) < 0.01;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>A loop in the pedal's format: PatchNN/patch.xml and PhraseA/phrase.xml with phrase.wav.</summary>
        public static void WritePedalLoop(string bankFolder, int number, string name, double seconds, int channels = 2, int rate = 44100)
        {
            // The number is padded to two digits, so 1 becomes Patch01 and 5 becomes Patch05.
            var folder = Path.Combine(bankFolder, "Patch" + number.ToString("00"));
            Directory.CreateDirectory(Path.Combine(folder, "PhraseA"));
            // The name goes into PatchName, and each file gets a fresh Guid as its ID. The rhythm,
            // stop mode and metadata are fixed values that tests later compare against.
            File.WriteAllText(Path.Combine(folder, "patch.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>" +
                "<JamManPatch xmlns=\"http://schemas.velmevik.com/JamMan/Patch\" device=\"JamManStereo\" version=\"1\">" +
                "<PatchName>" + name + "</PatchName><RhythmType>Click</RhythmType><StopMode>FadeOut</StopMode>" +
                "<SettingsVersion>0</SettingsVersion><ID>" + Guid.NewGuid() + "</ID>" +
                "<Metadata><Description>Pedal loop</Description><Artist>Band</Artist><Genre>Rock</Genre><Rating>0.5</Rating><Tags>live</Tags></Metadata>" +
                "</JamManPatch>");
            File.WriteAllText(Path.Combine(folder, "PhraseA", "phrase.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>" +
                "<JamManPhrase xmlns=\"http://schemas.velmevik.com/JamMan/Phrase\">" +
                "<BeatsPerMeasure>4</BeatsPerMeasure><BeatsPerMinute>120</BeatsPerMinute><IsReversed>0</IsReversed><IsLoop>1</IsLoop>" +
                "<SettingsVersion>0</SettingsVersion><AudioVersion>0</AudioVersion><ID>" + Guid.NewGuid() + "</ID></JamManPhrase>");
            WriteWav(Path.Combine(folder, "PhraseA", "phrase.wav"), seconds, channels, rate);
        }
    }
}
