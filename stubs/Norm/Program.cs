// Stand-in for the audio tool that the app has the host launch: it reads a WAV file, converts its
// channels, rate and bits, normalises it (-n dBFS) or scales it (-s dB), appends copies of it (-m),
// and writes the result. Usage: Norm "source" "target" -c channels -b bits -r rate -m copies
// [-n level | -s gain]; a value of 0 keeps the source's. Exit code 0 on success.
using System;
using System.Globalization;
using System.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Norm
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                var source = args[0].Trim('"');
                var target = args[1].Trim('"');
                Func<string, double?> option = name =>
                {
                    var i = Array.IndexOf(args, name);
                    return i < 0 ? (double?)null : double.Parse(args[i + 1], CultureInfo.InvariantCulture);
                };
                var channels = (int)(option("-c") ?? 0);
                var bits = (int)(option("-b") ?? 0);
                var rate = (int)(option("-r") ?? 0);
                var copies = (int)(option("-m") ?? 0);

                float[] samples;
                WaveFormat format;
                using (var reader = new WaveFileReader(source))
                {
                    ISampleProvider provider = reader.ToSampleProvider();
                    if (channels == 1 && provider.WaveFormat.Channels == 2)
                        provider = new StereoToMonoSampleProvider(provider);
                    else if (channels == 2 && provider.WaveFormat.Channels == 1)
                        provider = new MonoToStereoSampleProvider(provider);
                    if (rate != 0 && rate != provider.WaveFormat.SampleRate)
                        provider = new WdlResamplingSampleProvider(provider, rate);
                    format = new WaveFormat(provider.WaveFormat.SampleRate, bits != 0 ? bits : reader.WaveFormat.BitsPerSample, provider.WaveFormat.Channels);
                    samples = ReadAll(provider);
                }

                var gain = 1.0;
                var normalizeTo = option("-n");
                var scaleBy = option("-s");
                if (normalizeTo.HasValue)
                {
                    var peak = samples.Length == 0 ? 0 : samples.Max(s => Math.Abs(s));
                    gain = peak == 0 ? 1 : Math.Pow(10, normalizeTo.Value / 20) / peak;
                }
                else if (scaleBy.HasValue)
                {
                    gain = Math.Pow(10, scaleBy.Value / 20);
                }
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = (float)(samples[i] * gain);

                using (var writer = new WaveFileWriter(target, format))
                    for (int copy = 0; copy <= copies; copy++)
                        writer.WriteSamples(samples, 0, samples.Length);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Norm: " + ex.Message);
                return 1;
            }
        }

        private static float[] ReadAll(ISampleProvider provider)
        {
            var all = new System.Collections.Generic.List<float>();
            var buffer = new float[provider.WaveFormat.SampleRate * provider.WaveFormat.Channels];
            int read;
            while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
                all.AddRange(buffer.Take(read));
            return all.ToArray();
        }
    }
}
