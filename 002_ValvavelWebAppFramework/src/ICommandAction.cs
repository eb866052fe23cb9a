using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Valvavel.WebApp.Framework
{
	/// <summary>
	/// An action that can be executed, undone and redone
	/// </summary>
	public interface ICommandAction : INotifyPropertyChanged
	{
		/// <summary>
		/// Tells the UI whether the action can currently run.
		/// </summary>
		bool CanExecute { get; }

		bool CanRedo { get; }

		/// <summary>
		/// Restores state from the memento captured when the action was logged in the history.
		/// </summary>
		void Undo(object stateMemento);

		/// <summary>
		/// Checked against the memento before undo, so an action can refuse a specific history
		/// entry.
		/// </summary>
		bool CanUndo(object stateMemento);

		string CurrentCaption { get; }

		Command Command { get; }

		/// <summary>
		/// Also used for redo with the logged args, when ActionHistory.ExecutingRedo is true.
		/// </summary>
		void Execute(object args);
	}

	/// <summary>
	/// An object that provides command actions
	/// </summary>
	public interface ICommandTarget
	{
		IEnumerable<ICommandAction> Actions { get; }
	}

	/// <summary>
	/// A command target that can be activated
	/// </summary>
	public interface IActivableCommandTarget : ICommandTarget
	{
		new IEnumerable<ICommandAction> Actions { get; }

		event EventHandler Activated;
	}
}
