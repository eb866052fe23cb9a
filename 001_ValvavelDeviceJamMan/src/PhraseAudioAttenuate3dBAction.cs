/*
 * Gives the shared audio-processing pipeline its AttenuatePhraseAudio3dB command and its
 * per-phrase step, which levels audio with the Attenuate3dB function.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;

namespace Valvavel.Device.JamMan
{
	public sealed class PhraseAudioAttenuate3dBAction : PhraseAudioProcessActionBase
	{
		public PhraseAudioAttenuate3dBAction(PatchContainerViewModel patchContainer)
			: base(patchContainer)
		{
			this.Command = AppCommands.GetCommand("AttenuatePhraseAudio3dB");
		}

		protected override void ProcessAsync(Phrase phrase, FileSystemPath sourceFilePath, FileSystemPath targetFilePath, Action completionHandler, Action<Exception> errorHandler)
		{
			// The base class passes the backed-up cache copy as source and the phrase's own audio
			// path as target, so the output replaces the original in place.
			Phrase.LevelAudioAsync(sourceFilePath, targetFilePath, LevelFunction.Attenuate3dB, completionHandler, errorHandler);
		}
		protected override string OperationName
		{
			get { return "Attenuating"; }
		}
	}
}
