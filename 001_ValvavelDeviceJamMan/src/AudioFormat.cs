/*
 * Describes an audio stream by its channel count, sample rate and bits per sample. Two separately
 * built instances with the same three values compare equal and hash alike.
 */
using System;

namespace Valvavel.Device.JamMan
{
	public class AudioFormat
	{
		public AudioFormat()
		{
			ChannelCount = 0;
			SampleRate = 0;
			BitsPerSample = 0;
		}
		
		public AudioFormat(int channelCount, int sampleRate, int bitsPerSample)
		{
			ChannelCount = channelCount;
			SampleRate = sampleRate;
			BitsPerSample = bitsPerSample;
		}
		
		public override bool Equals(object obj)
		{
			AudioFormat that = obj as AudioFormat;
			return !ReferenceEquals(that, null) && that.ChannelCount == this.ChannelCount &&
				that.SampleRate == this.SampleRate &&
				that.BitsPerSample == this.BitsPerSample;
		}
		
		/// <summary>
		/// Routes through static object.Equals. That returns true for two nulls and false when only
		/// one side is null, before it calls the Equals override.
		/// </summary>
		public static bool operator == (AudioFormat a, AudioFormat b)
		{
			return Equals(a, b);
		}

		public static bool operator != (AudioFormat a, AudioFormat b)
		{
			return !Equals(a, b);
		}

		public override int GetHashCode()
		{
			// Mixes the same three fields that Equals compares, so equal formats always produce
			// the same hash code.
			return (ChannelCount * 397 ^ SampleRate) * 397 ^ BitsPerSample;
		}
		
		public int ChannelCount { get; private set; }
		public int SampleRate { get; private set; }
		public int BitsPerSample { get; private set; }
	}
}
