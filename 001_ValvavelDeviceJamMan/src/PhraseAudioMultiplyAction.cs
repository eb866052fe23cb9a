using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;

namespace Valvavel.Device.JamMan
{
	/// <summary>
	/// Multiplies or extends a loop length 
	/// </summary>
	public sealed class PhraseAudioMultiplyAction : PhraseAudioProcessActionBase
	{
		/// <summary>
		/// Number of extra repeats. The result is count + 1 times the original length.
		/// </summary>
		readonly int _count;

		public PhraseAudioMultiplyAction(PatchContainerViewModel patchContainer, int count)
			: base(patchContainer)
		{
			_count = count;

			// The command name uses the total multiple, so a count of 1 maps to
			// MultiplyPhraseAudio2.
			this.Command = AppCommands.GetCommand("MultiplyPhraseAudio" + (count + 1));
		}

		protected override void ProcessAsync(Phrase phrase, FileSystemPath sourceFilePath, FileSystemPath targetFilePath, Action completionHandler, Action<Exception> errorHandler)
		{
			Phrase.MultiplyAudioAsync(sourceFilePath, targetFilePath, this._count,
				// for multiplying, correct the phrase length information
				() => 
				{
					// With a 2 s loop and a count of 2, the new length is 6 s.
					phrase.Length = new TimeSpan((this._count + 1) * phrase.Length.Ticks);
					// we don't need to anything to save the patch because the audio itself is the enquiry source and file system path does not change
					completionHandler();
				}, errorHandler);
		}

		protected override void OnUndone(IEnumerable<PatchTransferInfo> restoredPatchInfos)
		{
			restoredPatchInfos.ForEachAsync((patchInfo, cont) =>
			{
				var patch = patchInfo.OriginalPatch;

				// there is only one phrase with audio so far
				Phrase.CalcAudioLengthAsync(patch.GetActualPhraseAudioFilePaths().First(), length =>
				{
					// for multiplying, correct the phrase length information
					patch.Phrases[0].Length = length;
				}, ex =>
				{
					MessageBox.Show(ex.Message, this.Command.DefaultCaption + " Undo Failed", MessageBoxButton.OK);
				});
				// cont is called before the length read finishes, so the reads overlap and a
				// failure does not stop the other loops.
				cont();
			}, null);
		}
		protected override string OperationName
		{
			get { return "Multiplying"; }
		}
	}
}
