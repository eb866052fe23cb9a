/*
 * Keeps a bounded history of executed command actions on two stacks, one for undo and one for
 * redo. LogExecutedAction records each executed action on the undo stack and, unless a redo is
 * running, empties the redo stack. Undo moves the top entry from the undo stack to the redo stack
 * after calling the action's Undo with the saved memento. Redo pops the top redo entry and runs
 * the action again with its saved arguments. Both stacks share one capacity, and when a stack is
 * full its oldest entry is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvavel.WebApp.Framework
{
	public class ActionHistory
	{
		#region Private In-Classes 
		#region ActionStack
		/// <summary>
		/// A list used as a stack: the top is the last element, and index 0 holds the oldest entry,
		/// which is discarded first when space runs out.
		/// </summary>
		private class ActionStack
		{
			#region Constructors
			public ActionStack(int maxSize)
			{
				_items = new List<ActionState>();
				_maxCount = maxSize;
			}
			#endregion // Constructors

			#region Properties
			public int MaxCount
			{
				get { return _maxCount; }
				set
				{
					// Shrinking drops the oldest entries first, so with 50 items and a new value
					// of 30, RemoveRange(0, 20) keeps only the newest 30.
					_maxCount = value;
					if (_maxCount < _items.Count)
						_items.RemoveRange(0, _items.Count - _maxCount);
				}
			}
			#endregion // Properties

			#region Methods
			public void Clear()
			{
				_items.Clear();
				_items.TrimExcess();
			}

			public void Push(ActionState actionState)
			{
				// When the stack is at capacity the oldest entry is evicted, so with a maximum of
				// 50 a push onto 50 items leaves the count at 50.
				if (_items.Count == MaxCount)
					_items.RemoveAt(0);
				_items.Add(actionState);
			}

			public ActionState Peek()
			{
				// Peek and Pop throw on an empty stack, so callers check IsEmpty first.
				if (_items.Count > 0)
					return _items[_items.Count - 1];
				throw new InvalidOperationException("There are no items in the collection");
			}

			public ActionState Pop()
			{
				if (_items.Count > 0)
				{
					int iLastItem = _items.Count - 1;
					ActionState actionStateReturn = _items[iLastItem];
					_items.RemoveAt(iLastItem);
					return actionStateReturn;
				}
				throw new InvalidOperationException("There are no items in the collection");
			}
			#endregion // Methods

			#region Properties
			public bool IsEmpty
			{
				get
				{
					return _items.Count == 0;
				}
			}
			#endregion // Properties

			#region Member Variables
			List<ActionState> _items;
			int				  _maxCount;
			#endregion // Member Variables
		} // ActionStack
		#endregion // ActionStack
		#endregion // Private In-Classes

		#region Constructors
		public ActionHistory()
		{
			_undoableActions = new ActionStack(DefaultMaximumActionCount);
			_redoableActions = new ActionStack(DefaultMaximumActionCount);
		}
		#endregion // Constructors

		#region Properties
		public int MaximumActionCount
		{
			// The getter reads only the undo stack, because the setter always gives both stacks
			// the same value.
			get { return _undoableActions.MaxCount; }
			set
			{
				_undoableActions.MaxCount = value;
				_redoableActions.MaxCount = value;
			}
		}

		public bool CanUndo
		{
			get
			{
				if (_undoableActions.IsEmpty)
					return false;

				var nextActionState = _undoableActions.Peek();
				// The action itself decides, using the stored memento, so a non-empty stack can
				// still report false.
				return nextActionState.Action.CanUndo(nextActionState.UndoMemento);
			}
		}

		public bool CanRedo
		{
			get
			{
				if (_redoableActions.IsEmpty)
					return false;

				var nextActionState = _redoableActions.Peek();
				return nextActionState.Action.CanRedo;
			}
		}

		public bool ExecutingRedo
		{
			get
			{
				return _executingRedo;
			}
		}
		#endregion // Properties

		#region Methods
		public void Undo()
		{
			if (CanUndo == false)
				throw new InvalidOperationException("The action cannot be undone or the action history is empty");

			// The entry is popped, undone and then pushed onto the redo stack, so it becomes the
			// next candidate for Redo.
			var actionState = _undoableActions.Pop();
			actionState.Action.Undo(actionState.UndoMemento);

			_redoableActions.Push(actionState);

			OnChanged();
		}

		public void Redo()
		{
			if (CanRedo == false)
				throw new InvalidOperationException("The action cannot be undone or the action history is empty");

			var actionState = _redoableActions.Pop();

			try
			{
				// ExecutingRedo is true only while Execute runs, and the finally block resets it
				// even if Execute throws.
				_executingRedo = true;
				// No undo entry is pushed here; one appears only if LogExecutedAction is called,
				// and passing isRedoing true keeps the remaining redo entries.
				actionState.Action.Execute(actionState.RedoArgs);
			}
			finally
			{
				_executingRedo = false;
			}

			OnChanged();
		}

		public void ClearUndoHistory()
		{
			// Neither clear method raises Changed.
			_undoableActions.Clear();
		}

		public void ClearRedoHistory()
		{
			_redoableActions.Clear();
		}

		/// <summary>
		/// Unlike Peek, these internal lookups return null on an empty stack instead of throwing.
		/// </summary>
		internal ActionState TryGetNextRedoActionState()
		{
			if (_redoableActions.IsEmpty)
				return null;

			var nextActionState = _redoableActions.Peek();
			return nextActionState;
		}

		internal ActionState TryGetNextUndoActionState()
		{
			if (_undoableActions.IsEmpty)
				return null;

			var nextActionState = _undoableActions.Peek();
			return nextActionState;
		}

		public void LogExecutedAction(ICommandAction action, string stateCaption, object undoStateMemento, object redoArgs, bool isRedoing)
		{
			_undoableActions.Push(
				new ActionState()
				{
					Action = action,
					Caption = stateCaption,
					UndoMemento = undoStateMemento,
					RedoArgs = redoArgs,
				});

			// A newly executed action starts a new branch, so any pending redo entries are
			// discarded.
			if (isRedoing == false)
				_redoableActions.Clear();

			OnChanged();
		}

		private void OnChanged()
		{
			if (Changed != null)
				Changed(this, EventArgs.Empty);
		}
		#endregion // Methods

		#region Events
		public event EventHandler Changed;
		#endregion // Events

		#region Member Variables
		/// <summary>
		/// The initial capacity for both stacks until MaximumActionCount is set.
		/// </summary>
		private const int		  DefaultMaximumActionCount = 50;

		private ActionStack		  _undoableActions;
		private ActionStack		  _redoableActions;

		private bool			  _executingRedo;
		#endregion // Member Variables
	}
}
