/*
 * Binds the NormalizePhraseAudio command to the shared audio-processing pipeline, and the base
 * class supplies backup, progress, undo and history.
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
	public sealed class PhraseAudioNormalizeAction : PhraseAudioProcessActionBase
	{
		public PhraseAudioNormalizeAction(PatchContainerViewModel patchContainer)
			: base(patchContainer)
		{
			this.Command = AppCommands.GetCommand("NormalizePhraseAudio");
		}

		/// <summary>
		/// The source is the cached backup and the target is the phrase's live audio path, so a
		/// failed level leaves the base to copy the cache back.
		/// </summary>
		protected override void ProcessAsync(Phrase phrase, FileSystemPath sourceFilePath, FileSystemPath targetFilePath, Action completionHandler, Action<Exception> errorHandler)
		{
			// calculate normalization and then level audio
			Phrase.LevelAudioAsync(sourceFilePath, targetFilePath, LevelFunction.Normalize, completionHandler, errorHandler);
		}

		protected override string OperationName
		{
			// The base class puts this verb before the quoted loop name in the progress dialog's
			// status text.
			get { return "Normalizing"; }
		}
	}
}
