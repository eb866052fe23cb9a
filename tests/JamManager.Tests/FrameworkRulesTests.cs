/*
 * Tests the framework's command routing, undo history and ownership rules directly, without
 * starting the program. Each test registers its own Command through AppCommands.AddCustom, with
 * its own name and key, and sets a fresh UserControl as CommandRouter.Instance.RootVisual. Key
 * presses are simulated with PlugIn.PressKey, and each registered target is removed again in
 * finally. CountAction counts how often it runs and undoes by restoring the count it returned, and
 * Target exposes such actions to the router. CommandRouter.Instance and its ActionHistory are
 * shared by every test, so the assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using Silverlight.Hosting;
using Valvavel.WebApp.Framework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JamManager.Tests
{
    /// <summary>The command and undo rules every job's keys and clicks rest on.</summary>
    public class FrameworkRulesTests
    {
        /// <summary>An undoable action that adds one to a shared count.</summary>
        private sealed class CountAction : CommandAction
        {
            public int Count;
            /// <summary>
            /// Read by CanExecute; setting it to false lets a test check that a matched key does
            /// not run the action.
            /// </summary>
            public bool Enabled = true;

            public CountAction(Command command)
            {
                Command = command;
            }

            public override bool CanExecute { get { return Enabled; } }
            /// <summary>
            /// Always true, so the history never refuses an undo for this action.
            /// </summary>
            public override bool CanUndo(object stateMemento) { return true; }
            /// <summary>
            /// Count++ returns the count before the increment, and that value is the memento
            /// UndoInternal restores. For example, Count 1 → execute returns 1 and leaves 2 → undo
            /// sets 1.
            /// </summary>
            protected override object ExecuteCore(ref object args) { return Count++; }
            protected override void UndoInternal(object stateMemento) { Count = (int)stateMemento; }
        }

        private sealed class Target : IActivableCommandTarget
        {
            public List<ICommandAction> List = new List<ICommandAction>();
            public IEnumerable<ICommandAction> Actions { get { return List; } }
            public event EventHandler Activated;
            /// <summary>
            /// Raises Activated for whatever subscribed when the target was registered; the
            /// override test calls it to make the foreground target the active one.
            /// </summary>
            public void Activate() { Activated(this, EventArgs.Empty); }
        }

        private sealed class Owned : IOwnable<object>
        {
            public object Owner { get; set; }
        }

        private static Command NewCommand(string name, Key key)
        {
            // Each test passes its own name and key, since AddCustom adds the command for the
            // whole run.
            var command = new Command(name, name, key, ModifierKeys.Control, '\0');
            AppCommands.AddCustom(command, true);
            return command;
        }

        private static UserControl NewRoot()
        {
            var root = new UserControl();
            // PressKey is given this same root, so key routing starts from the visual the router
            // knows.
            CommandRouter.Instance.RootVisual = root;
            return root;
        }

        [Fact]
        public void KeyGestureRunsTheActiveActionOnlyWhenItCanExecute()
        {
            var root = NewRoot();
            var action = new CountAction(NewCommand("TestGesture", Key.F5));
            var target = new Target { List = { action } };
            CommandRouter.Instance.RegisterBackgroundTarget(target);
            try
            {
                // PressKey returns true when the gesture matched a command. Ctrl+F5 matches, so
                // the action runs once.
                Assert.True(PlugIn.PressKey(Key.F5, ModifierKeys.Control, root));
                Assert.Equal(1, action.Count);

                // Plain F5 matches no gesture, so it returns false and nothing runs.
                Assert.False(PlugIn.PressKey(Key.F5, ModifierKeys.None, root));
                Assert.Equal(1, action.Count);

                action.Enabled = false;
                // The gesture still counts as handled, but with CanExecute false the action does
                // not run and the count stays 1.
                Assert.True(PlugIn.PressKey(Key.F5, ModifierKeys.Control, root));
                Assert.Equal(1, action.Count);
            }
            finally
            {
                CommandRouter.Instance.UnregisterBackgroundTarget(target);
            }
        }

        [Fact]
        public void ActivatedForegroundTargetOverridesBackgroundTarget()
        {
            var root = NewRoot();
            var command = NewCommand("TestOverride", Key.F6);
            var background = new CountAction(command);
            var foreground = new CountAction(command);
            var backgroundTarget = new Target { List = { background } };
            var foregroundTarget = new Target { List = { foreground } };
            CommandRouter.Instance.RegisterBackgroundTarget(backgroundTarget);
            CommandRouter.Instance.RegisterForegroundTarget(foregroundTarget);
            try
            {
                // Only the background target's action has run so far, so the first press reaches
                // it.
                PlugIn.PressKey(Key.F6, ModifierKeys.Control, root);
                Assert.Equal(1, background.Count);

                foregroundTarget.Activate();
                PlugIn.PressKey(Key.F6, ModifierKeys.Control, root);
                // After Activate the foreground action takes the command: background stays at 1
                // while foreground reaches 1.
                Assert.Equal(1, background.Count);
                Assert.Equal(1, foreground.Count);
            }
            finally
            {
                CommandRouter.Instance.UnregisterForegroundTarget(foregroundTarget);
                CommandRouter.Instance.UnregisterBackgroundTarget(backgroundTarget);
            }
        }

        [Fact]
        public void UndoAndRedoKeysKeepOnlyTheLastStepWhenTheMaximumIsOne()
        {
            var root = NewRoot();
            var history = CommandRouter.Instance.ActionHistory;
            // The shared history is emptied first, so steps left by earlier tests cannot be undone
            // or redone here.
            history.ClearUndoHistory();
            history.ClearRedoHistory();
            history.MaximumActionCount = 1;
            var action = new CountAction(NewCommand("TestUndo", Key.F7));
            var target = new Target { List = { action } };
            CommandRouter.Instance.RegisterBackgroundTarget(target);
            try
            {
                PlugIn.PressKey(Key.F7, ModifierKeys.Control, root);
                PlugIn.PressKey(Key.F7, ModifierKeys.Control, root);
                // Two runs with room for one step: the first run is dropped, and only the second
                // (memento 1) is kept.
                Assert.Equal(2, action.Count);

                PlugIn.PressKey(Key.Z, ModifierKeys.Control, root);
                // Ctrl+Z restores memento 1; the dropped first run leaves nothing more to undo.
                Assert.Equal(1, action.Count);
                Assert.False(history.CanUndo);
                PlugIn.PressKey(Key.Z, ModifierKeys.Control, root);
                // A second Ctrl+Z with an empty undo list changes nothing.
                Assert.Equal(1, action.Count);

                PlugIn.PressKey(Key.Y, ModifierKeys.Control, root);
                // Ctrl+Y runs the action again, from 1 to 2; it is back on the undo list and
                // nothing is left to redo.
                Assert.Equal(2, action.Count);
                Assert.True(history.CanUndo);
                Assert.False(history.CanRedo);
            }
            finally
            {
                CommandRouter.Instance.UnregisterBackgroundTarget(target);
                // The limit is put back to 50 so later tests using the shared history are not held
                // to a single step.
                history.MaximumActionCount = 50;
            }
        }

        [Fact]
        public void OwnedItemsKeepTheOwnerWhenMovedOrReplacedByThemselvesAndLoseItWhenCleared()
        {
            var owner = new object();
            var first = new Owned();
            var second = new Owned();
            // The collection initializer adds through the collection, which sets each item's Owner
            // to owner.
            var items = new OwnerCollection<Owned, object>(owner) { first, second };
            items.Move(0, 1);
            // Moving an item and assigning an item to its own slot must both leave the owner in
            // place.
            items[0] = items[0];
            Assert.Same(owner, first.Owner);
            Assert.Same(owner, second.Owner);

            items.Clear();
            // Clear takes the owner away from every item it removes.
            Assert.Null(first.Owner);
            Assert.Null(second.Owner);
        }
    }
}
