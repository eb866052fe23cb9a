/*
 * Defines the undoable commands behind the library tree's JamList operations: create, copy, cut,
 * paste, delete, rename, and starting a rename. Each action binds to one app command in its
 * constructor and acts on LibraryViewModel.SelectedNode. The value ExecuteCore returns is what
 * UndoInternal later casts back as its memento. Copy, cut and paste pass JamList objects through
 * the clipboard under the JamList.ClipboardDataFormat key. Paste raises a CanExecute change
 * whenever the clipboard or the selection changes. Copy and starting a rename report that they
 * cannot be undone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valvavel.WebApp.Framework;

namespace Valvavel.Device.JamMan
{
    public sealed class NewJamListAction : CommandAction
    {
        private LibraryViewModel _library;

        public NewJamListAction(LibraryViewModel library)
        {
            // A null library is rejected with ArgumentException, not ArgumentNullException; every
            // action below uses the same check.
            if (library == null)
                throw new ArgumentException();

            _library = library;
            this.Command = AppCommands.GetCommand("NewJamList");
        }

        public override bool CanExecute
        {
            get
            {
                return true;
            }
        }

        protected override object ExecuteCore(ref object args)
        {
            // The list is created with a null name, and its tree node, found by model, is put into
            // rename mode so the user can type a name at once. Single throws unless exactly one
            // node wraps the new list.
            var jamList = _library.AddNewJamList(null);
            
            JamListTreeNode node = _library.JamListsRoot.JamLists.Single(j => j.Model == jamList);
            node.IsRenaming = true;

            return jamList;
        }

        public override bool CanUndo(object stateMemento)
        {
            return true;
        }

        protected override void UndoInternal(object stateMemento)
        {
            // The memento is the JamList that ExecuteCore returned, and undo removes it through
            // the view model.
            JamList newJamList = (JamList)stateMemento;

            _library.RemoveJamList(newJamList);
        }
    }
    
    public sealed class CopyJamListNodeAction : CommandAction
    {
        private LibraryViewModel _library;

        public CopyJamListNodeAction(LibraryViewModel library)
        {
            if (library == null)
                throw new ArgumentException();

            _library = library;
            this.Command = AppCommands.Copy;
        }

        public override bool CanExecute
        {
            get
            {
                // Copy is offered only when the selected node is a JamList node, not the root.
                return _library.SelectedNode != null && _library.SelectedNode is JamListTreeNode;
            }
        }

        protected override object ExecuteCore(ref object args)
        {
            JamList n = (JamList)((JamListTreeNode)_library.SelectedNode).Model;
            
            // Puts the JamList object itself on the clipboard under the shared format key; paste
            // reads it back with the same key.
            Clipboard.SetData(JamList.ClipboardDataFormat, n);
            
            return null;
        }

        public override bool CanUndo(object stateMemento)
        {
            return false;
        }

        protected override void UndoInternal(object stateMemento)
        {
            throw new NotImplementedException();
        }
    }

    public sealed class PasteJamListNodeAction : CommandAction
    {
        private LibraryViewModel _library;

        public PasteJamListNodeAction(LibraryViewModel library)
        {
            if (library == null)
                throw new ArgumentException();

            _library = library;
            this.Command = AppCommands.Paste;
            // Both handlers raise a CanExecute change, so bound UI asks again whenever the
            // clipboard or the selection changes.
            Clipboard.ContentsChanged += new EventHandler(Clipboard_ContentsChanged);
            _library.SelectedNodeChanged += new EventHandler(_library_SelectedNodeChanged);
        }

        void _library_SelectedNodeChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged("CanExecute");
        }

        void Clipboard_ContentsChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged("CanExecute");
        }

        public override bool CanExecute
        {
            get
            {
                // Paste is allowed on the JamLists root or on any JamList node, and only while the
                // clipboard holds data in the JamList format.
                return (_library.SelectedNode is JamListsRootTreeNode || _library.SelectedNode is JamListTreeNode) && Clipboard.ContainsData(JamList.ClipboardDataFormat);
            }
        }

        protected override object ExecuteCore(ref object args)
        {
            // The list is added straight to the model collection rather than through
            // LibraryViewModel.AddNewJamList, and is returned as the undo memento.
            JamList jamList = Clipboard.GetData(JamList.ClipboardDataFormat) as JamList;

            _library.LocalLibrary.ModelAsLibrary.JamLists.Add(jamList);

            return jamList;
        }

        public override bool CanUndo(object stateMemento)
        {
            return true;
        }

        protected override void UndoInternal(object stateMemento)
        {
            JamList jamList = (JamList)stateMemento;

            // Undo removes the same instance that was pasted.
            _library.LocalLibrary.ModelAsLibrary.JamLists.Remove(jamList);
        }
    }

    public sealed class CutJamListNodeAction : CommandAction
    {
        private LibraryViewModel _library;

        public CutJamListNodeAction(LibraryViewModel library)
        {
            if (library == null)
                throw new ArgumentException();

            _library = library;
            this.Command = AppCommands.Cut;
        }

        public override bool CanExecute
        {
            get
            {
                return _library.SelectedNode != null && _library.SelectedNode is JamListTreeNode;
            }
        }

        protected override object ExecuteCore(ref object args)
        {
            var node = (JamList)((JamListTreeNode)_library.SelectedNode).Model;

            // This literal equals JamList.ClipboardDataFormat, so paste finds what cut stored.
            Clipboard.SetData("Valvavel.Device.JamMan.JamList", node);
            // The list is removed from the model after it has been placed on the clipboard, and
            // the removed instance is returned as the memento.
            _library.LocalLibrary.ModelAsLibrary.JamLists.Remove(node);
            return node;
        }

        public override bool CanUndo(object stateMemento)
        {
            return true;
        }

        protected override void UndoInternal(object stateMemento)
        {
            _ = (JamList)stateMemento;
        }
    }
    
    public sealed class DeleteJamListAction : CommandAction
    {
        private LibraryViewModel _library;

        public DeleteJamListAction(LibraryViewModel library)
        {
            if (library == null)
                throw new ArgumentException();

            _library = library;
            this.Command = AppCommands.Delete;
        }

        public override bool CanExecute
        {
            get
            {
                // The is test also rejects a null selection.
                return _library.SelectedNode is JamListTreeNode;
            }
        }

        protected override object ExecuteCore(ref object args)
        {
            var node = (JamListTreeNode)_library.SelectedNode;
            var jamList = node.ModelAsJamList;

            // RemoveJamList returns the list's former index, which is kept with the list so undo
            // can put it back in the same position.
            int index = _library.RemoveJamList(jamList);

            // For undo
            return new Tuple<int, JamList>(index, jamList);
        }

        public override bool CanUndo(object stateMemento)
        {
            return true;
        }

        protected override void UndoInternal(object stateMemento)
        {
            Tuple<int, JamList> tuple = (Tuple<int, JamList>)stateMemento;

            // Inserts the same instance back into the model collection at the saved index,
            // restoring its original order among the lists.
            _library.LocalLibrary.ModelAsLibrary.JamLists.Insert(tuple.Item1, tuple.Item2);
        }
    }

    public sealed class RenameNodeAction : CommandAction
    {
        private LibraryViewModel _library;

        public RenameNodeAction(LibraryViewModel library)
        {
            if (library == null)
                throw new ArgumentException();

            _library = library;
            this.Command = AppCommands.GetCommand("Rename");
        }

        public override bool CanExecute
        {
            get
            {
                return _library.SelectedNode is JamListTreeNode;
            }
        }

        protected override object ExecuteCore(ref object args)
        {
            // args must be the new name as a string; any other type throws InvalidCastException.
            string name = (string)args;
            var node = (JamListTreeNode)_library.SelectedNode;

            // The old name is captured before assignment so undo can restore it. The memento keeps
            // the tree node, not the JamList.
            var originalName = node.Name;
            node.Name = name;

            return new Tuple<string, JamListTreeNode>(originalName, node);
        }

        public override bool CanUndo(object stateMemento)
        {
            return true;
        }

        protected override void UndoInternal(object stateMemento)
        {
            Tuple<string, JamListTreeNode> tuple = (Tuple<string, JamListTreeNode>)stateMemento;
            var node = tuple.Item2;

            // Undo assigns the old name back on the same node object, whatever is selected at that
            // point.
            node.Name = tuple.Item1;
        }
    }
    
    public sealed class InitiateRenameNodeAction : CommandAction
    {
        private LibraryViewModel _library;

        public InitiateRenameNodeAction(LibraryViewModel library)
        {
            if (library == null)
                throw new ArgumentException();

            _library = library;
            this.Command = AppCommands.GetCommand("InitiateRename");
        }

        public override bool CanExecute
        {
            get
            {
                return _library.SelectedNode is JamListTreeNode;
            }
        }

        protected override object ExecuteCore(ref object args)
        {
            var node = (JamListTreeNode)_library.SelectedNode;

            // Only switches the selected node into rename mode and changes no data, so CanUndo
            // reports false.
            node.IsRenaming = true;

            return null;
        }

        public override bool CanUndo(object stateMemento)
        {
            return false;
        }

        protected override void UndoInternal(object stateMemento)
        {
            throw new System.NotImplementedException();
        }
    }
}
