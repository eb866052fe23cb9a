using System;
using System.Linq;
using System.Diagnostics.Contracts;

namespace Valvavel.WebApp.Framework
{
    ///<summary>
    /// Portable action type which stores a function to retrieve a captin from a command based upon a command target
    ///</summary>
    public sealed class CommandAction<T> : CommandAction
        where T : ICommandTarget
    {
        /// <summary>
        /// Every delegate below is called with this context as its first argument, and the
        /// constructor rejects a null context.
        /// </summary>
        T _context;
        Func<T, object, Tuple<object, object>> _executeFunction;
        Func<T, bool> _canExecuteFxn;
        Action<T, object> _undoAction;
        Func<T, object, bool> _canUndoFxn;
        Func<T, Command, string> _captionFxn;

        /// <summary>
        /// Only context and executeFunction are required; canUndoFxn, undoAction and captionFxn may
        /// be null, which makes the action non-undoable or gives it the base caption.
        /// </summary>
        public CommandAction(Command command, T context, Func<T, bool> canExecuteFxn, Func<T, object, Tuple<object, object>> executeFunction,  Func<T, object, bool> canUndoFxn, Action<T, object> undoAction, Func<T, Command, string> captionFxn)
        {
            // The exception is thrown without a parameter name, so it does not say which of the
            // two arguments was null.
            if (context == null || executeFunction == null)
                throw new ArgumentNullException();

            Command = command;
            _canExecuteFxn = canExecuteFxn;
            _executeFunction = executeFunction;
            _canUndoFxn = canUndoFxn;
            _undoAction = undoAction;
            _context = context;
            _captionFxn = captionFxn;
        }

        public override bool CanExecute
        {
            // Without a can-execute predicate the action can always execute.
            get { return _canExecuteFxn == null || _canExecuteFxn(_context); }
        }

        protected override object ExecuteCore(ref object args)
        {
            // The execute function returns a pair: Item1 becomes the result and Item2 replaces
            // args, which the caller can keep as the redo arguments.
            var parameters = _executeFunction(_context, args);
            // A null pair leaves args unchanged and gives a null result.
            if (parameters != null)
            {
                args = parameters.Item2;
                return parameters.Item1;
            }

            return null;
        }

        public override bool CanUndo(object stateMemento)
        {
            // Without an undo predicate the action is never undoable, even if an undo action was
            // given.
            if (_canUndoFxn == null)
                return false;
            return _canUndoFxn(_context, stateMemento);
        }

        protected override void UndoInternal(object stateMemento)
        {
            // Undo with no undo action is a usage error and is reported rather than silently
            // ignored.
            if (_undoAction == null)
                throw new InvalidOperationException("An undo action must be provided for an undoable action");

            _undoAction(_context, stateMemento);
        }

        public override string CurrentCaption
        {
            get
            {
                // The caption is recomputed on every read, so it can follow changes in the
                // context.
                if (_captionFxn != null)
                    return _captionFxn(_context, Command);
                else
                    return base.CurrentCaption;
            }
        }
    }

    /// <summary>
    /// ActionState class, used to save state to the stack
    /// </summary>
    class ActionState
    {
        /// <summary>
        /// Action
        /// </summary>
        public ICommandAction Action { get; set; }

        /// <summary>
        /// Caption to use
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// State information needed to reverse the command
        /// </summary>
        public object UndoMemento { get; set; }

        /// <summary>
        /// State information needed to redo the command
        /// </summary>
        public object RedoArgs { get; set; }
    }
}
