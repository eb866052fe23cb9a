/*
 * Routes application commands from key presses and bound UI element events to whichever action
 * currently handles each command, and keeps bound elements' enabled state, visibility, text and
 * tooltip in step with those actions. The singleton router registers commands by name and by key
 * gesture. It gathers actions from background targets and from the foreground target that last
 * raised Activated, and rebuilds its name-to-action map whenever a target is added, removed or
 * activated, then rebinds every registered element. A key press or a bound event becomes a
 * command, is looked up in that map, and runs only if its action reports it can run. CommandAction
 * supplies the execute path that records undoable results in the shared ActionHistory, while the
 * nested undo and redo actions work that history directly and serve as fallbacks when no target
 * supplies them.
 */
using System;
using System.Windows;
using System.Collections.Generic;

namespace Valvavel.WebApp.Framework
{
    /// <summary>
    /// Reached only through the static Instance field; the private constructor registers the
    /// built-in commands and creates the shared history.
    /// </summary>
    public class CommandRouter
    {
        #region KeyGesture

        /// <summary>
        /// Dictionary key pairing a key with its modifiers; only GetHashCode is overridden, so
        /// lookups compare both fields through the default struct equality.
        /// </summary>
        private struct KeyGesture
        {
            public System.Windows.Input.Key Key
            {
                get;
                set;
            }

            public System.Windows.Input.ModifierKeys ModifierKeys
            {
                get;
                set;
            }

            /// <summary>
            /// Shifts the key left three bits and ORs in the modifier flags: with Control (2) and
            /// Shift (4) the low bits read 6, so the same key with different modifiers lands on
            /// different hash values.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)Key << 3 | (int)ModifierKeys;
            }
        }

        #endregion

        #region HistoricalAction

        /// <summary>
        /// Base for the built-in undo and redo actions: they replace Execute outright, so the
        /// logging path through ExecuteCore is not used and they are never themselves recorded in
        /// the history.
        /// </summary>
        public abstract class HistoricalAction : CommandAction
        {
            /// <summary>
            /// Subscribes to the given history's Changed event so bound buttons refresh their
            /// caption and enabled state whenever the undo or redo stacks change.
            /// </summary>
            protected HistoricalAction(ActionHistory history)
            {
                history.Changed += history_Changed;
            }

            /// <summary>
            /// Reads the router singleton's history on every access rather than keeping the
            /// constructor argument; for the two instances the router builds, both are the same
            /// object.
            /// </summary>
            public ActionHistory History
            {
                get
                {
                    return CommandRouter.Instance.ActionHistory;
                }
            }

            /// <summary>
            /// Undo and redo override Execute without calling the base, so they do not use this
            /// path and it throws if reached.
            /// </summary>
            protected override object ExecuteCore(ref object args)
            {
                throw new InvalidOperationException();
            }

            /// <summary>
            /// Returns false so an undo or redo step is never treated as undoable through its own
            /// memento.
            /// </summary>
            public override bool CanUndo(object stateMemento)
            {
                return false;
            }

            protected override void UndoInternal(object stateMemento)
            {
                throw new InvalidOperationException();
            }

            /// <summary>
            /// Raises change notifications, by name, for the two properties the router binds to, so
            /// bindings on CanExecute and CurrentCaption re-read them.
            /// </summary>
            private void OnAllBindablePropertiesChanged()
            {
                OnPropertyChanged("CurrentCaption");
                OnPropertyChanged("CanExecute");
            }

            private void history_Changed(object sender, EventArgs e)
            {
                OnAllBindablePropertiesChanged();
            }
        }

        #endregion

        #region UndoAction

        /// <summary>
        /// Always-available action for the Undo command; FindActiveCommandAction returns it when no
        /// target supplies its own Undo action.
        /// </summary>
        public class UndoAction : CommandRouter.HistoricalAction
        {
            public UndoAction(ActionHistory history)
                : base(history)
            {
                Command = AppCommands.Undo;
            }

            public override bool CanExecute
            {
                get
                {
                    return History != null && History.CanUndo;
                }
            }

            /// <summary>
            /// Calls the history directly instead of the base Execute, so no CanExecute check
            /// happens here; the router's ExecuteAvailableCommandAction checks it before calling.
            /// </summary>
            public override void Execute(object args)
            {
                History.Undo();
            }

            /// <summary>
            /// Appends the caption of the next step to undo, with access-key underscores stripped:
            /// a default caption "Undo" and a step caption "_Paste" give "Undo Paste"; with nothing
            /// to undo, the default caption stands alone.
            /// </summary>
            public override string CurrentCaption
            {
                get
                {
                    if (History != null)
                    {
                        ActionState state = History.TryGetNextUndoActionState();
                        if (state != null)
                        {
                            return Command.DefaultCaption + " " + state.Caption.Replace("_", "");
                        }
                    }

                    return Command.DefaultCaption;
                }
            }
        }

        #endregion

        #region RedoAction

        /// <summary>
        /// Mirror of UndoAction for the Redo command, reading the redo side of the same history.
        /// </summary>
        public class RedoAction : CommandRouter.HistoricalAction
        {
            public RedoAction(ActionHistory history)
                : base(history)
            {
                Command = AppCommands.Redo;
            }

            public override bool CanExecute
            {
                get
                {
                    return History != null && History.CanRedo;
                }
            }

            public override void Execute(object args)
            {
                History.Redo();
            }

            /// <summary>
            /// Same caption rule as undo, using the next redo step: "Redo" with a step caption
            /// "Cu_t" gives "Redo Cut".
            /// </summary>
            public override string CurrentCaption
            {
                get
                {
                    if (History != null)
                    {
                        ActionState state = History.TryGetNextRedoActionState();
                        if (state != null)
                        {
                            return Command.DefaultCaption + " " + state.Caption.Replace("_", "");
                        }
                    }

                    return Command.DefaultCaption;
                }
            }
        }

        #endregion

        #region ToolTipCommandActionValueConverter

        /// <summary>
        /// Feeds tooltips: turns an action's current caption into tooltip text, appending the
        /// command's accelerator hint when one exists.
        /// </summary>
        private class ToolTipCommandActionValueConverter : System.Windows.Data.IValueConverter
        {
            private static ToolTipCommandActionValueConverter _instance;

            /// <summary>
            /// Created lazily on first access and then reused for every tooltip binding.
            /// </summary>
            public static ToolTipCommandActionValueConverter Instance
            {
                get
                {
                    if (_instance == null)
                    {
                        _instance = new ToolTipCommandActionValueConverter();
                    }
                    return _instance;
                }
            }

            private ToolTipCommandActionValueConverter()
            {
            }

            #region IValueConverter Members

            /// <summary>
            /// value is the bound CurrentCaption and parameter must be the action itself, since the
            /// action is the only way to reach the command and its hint. Example: caption "_Save"
            /// with hint H yields "Save (H)", a null or empty hint yields "Save", and an action
            /// whose Command is null yields an empty tooltip.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                string caption = value.ToString();
                ICommandAction action = parameter as ICommandAction;
                if (action == null)
                {
                    throw new InvalidOperationException();
                }

                // The is test is true only when the action's Command is non-null.
                if (action.Command is Command)
                {
                    string acceleratorHint = action.Command.GetAcceleratorGestureHint();
                    if (string.IsNullOrEmpty(acceleratorHint))
                    {
                        return caption.Replace("_", "");
                    }
                    else
                    {
                        return string.Format("{0} ({1})", caption.Replace("_", ""), acceleratorHint);
                    }
                }
                else
                {
                    return string.Empty;
                }
            }

            /// <summary>
            /// Tooltips are bound one-way, so converting back is not supported.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new System.NotSupportedException();
            }

            #endregion

        }

        #endregion

        /// <summary>
        /// Created during type initialization; the undo and redo actions built in the constructor
        /// read their history through this field only when it is later accessed.
        /// </summary>
        public static readonly CommandRouter Instance = new CommandRouter();

        /// <summary>
        /// Targets whose actions are always in effect; a command name must not repeat across them,
        /// because UpdateActiveActions adds their actions with Add.
        /// </summary>
        private List<ICommandTarget> _backgroundTargets;
        /// <summary>
        /// Targets whose actions apply only while the target is the active one.
        /// </summary>
        private List<IActivableCommandTarget> _foregroundTargets;
        /// <summary>
        /// Command name to the action that currently handles it, rebuilt from scratch by
        /// UpdateActiveActions.
        /// </summary>
        private Dictionary<string, ICommandAction> _activeActions;
        /// <summary>
        /// Used by key handling; only commands with a key or a modifier are entered.
        /// </summary>
        private Dictionary<KeyGesture, Command> _commandsByKeyGesture;
        private Dictionary<string, Command> _commandsByName;
        /// <summary>
        /// One binding per element; triggerEventFired finds the binding by the event's sender.
        /// </summary>
        private Dictionary<FrameworkElement, CommandBinding> _commandBindingsByElement;
        /// <summary>
        /// The foreground target that last raised Activated, or null before any activation and
        /// after that target is unregistered.
        /// </summary>
        private IActivableCommandTarget _activeForegroundTarget;
        private UIElement _rootVisual;
        private ActionHistory _actionHistory;
        private HistoricalAction _undoAction;
        private HistoricalAction _redoAction;

        /// <summary>
        /// The name and gesture dictionaries must exist before the RegisterCommand calls; with
        /// replaceExisting false, a repeated name or gesture among these built-ins throws during
        /// construction.
        /// </summary>
        private CommandRouter()
        {
            _commandsByName = new Dictionary<string, Command>();
            _commandsByKeyGesture = new Dictionary<KeyGesture, Command>();
            RegisterCommand(AppCommands.Copy, false);
            RegisterCommand(AppCommands.Cut, false);
            RegisterCommand(AppCommands.Paste, false);
            RegisterCommand(AppCommands.Delete, false);

            RegisterCommand(AppCommands.FileOpen, false);

            RegisterCommand(AppCommands.FileSave, false);
            RegisterCommand(AppCommands.FileSaveAs, false);

            RegisterCommand(AppCommands.AppExit, false);
            RegisterCommand(AppCommands.WindowNew, false);
            RegisterCommand(AppCommands.HelpContents, false);
            RegisterCommand(AppCommands.HelpIndex, false);
            RegisterCommand(AppCommands.HelpSearch, false);
            RegisterCommand(AppCommands.Help, false);


            RegisterCommand(AppCommands.Undo, false);
            RegisterCommand(AppCommands.Redo, false);

            _backgroundTargets = new List<ICommandTarget>();
            _foregroundTargets = new List<IActivableCommandTarget>();
            _commandBindingsByElement = new Dictionary<FrameworkElement, CommandBinding>();

            _activeActions = new Dictionary<string, ICommandAction>();

            // The undo and redo actions subscribe to this history's Changed event, so the history
            // must be created first.
            _actionHistory = new ActionHistory();
            _undoAction = new UndoAction(_actionHistory);
            _redoAction = new RedoAction(_actionHistory);
        }

        public ActionHistory ActionHistory
        {
            get
            {
                return _actionHistory;
            }
        }

        /// <summary>
        /// This should be typically the root panel of the whole application.
        /// </summary>
        public UIElement RootVisual
        {
            get
            {
                return _rootVisual;
            }
            set
            {
                // Detaches the key handler from the previous root before attaching it to the new
                // one, so key presses are handled from one root only.
                if (_rootVisual != null)
                {
                    _rootVisual.RemoveHandler(UIElement.KeyDownEvent, new System.Windows.Input.KeyEventHandler(RootVisual_KeyDown));
                    _rootVisual.KeyDown -= RootVisual_KeyDown;
                }
                _rootVisual = value;

                // handledEventsToo is false, so key events already marked handled by elements
                // below the root do not reach the router.
                value.AddHandler(UIElement.KeyDownEvent, new System.Windows.Input.KeyEventHandler(RootVisual_KeyDown), false);
                value.KeyDown += RootVisual_KeyDown;

            }
        }

        /// <summary>
        /// With replaceExisting false, Dictionary.Add throws on a duplicate name or gesture; with
        /// true, the newer command takes over both lookups. A command with key 0 (Key.None) and no
        /// modifiers gets only a name entry and cannot be triggered from the keyboard.
        /// </summary>
        internal void RegisterCommand(Command command, bool replaceExisting)
        {
            if (replaceExisting)
            {
                _commandsByName[command.Name] = command;
            }
            else
            {
                _commandsByName.Add(command.Name, command);
            }

            if (command.AcceleratorKey != 0 || command.ModifierKeys != System.Windows.Input.ModifierKeys.None)
            {
                KeyGesture gesture = new KeyGesture { Key = command.AcceleratorKey, ModifierKeys = command.ModifierKeys };
                if (replaceExisting)
                {
                    _commandsByKeyGesture[gesture] = command;
                }
                else
                {
                    _commandsByKeyGesture.Add(gesture, command);
                }
            }
        }

        /// <summary>
        /// Returns null when no command has that name, since TryGetValue leaves the out value at
        /// its default.
        /// </summary>
        internal Command TryGetRegisteredCommand(string name)
        {
            Command command;
            _commandsByName.TryGetValue(name, out command);
            return command;
        }

        /// <summary>
        /// Each change to the target lists rebuilds the active actions and rebinds every element
        /// immediately.
        /// </summary>
        public void RegisterBackgroundTarget(ICommandTarget target)
        {
            _backgroundTargets.Add(target);
            UpdateActiveActions();
        }

        public void UnregisterBackgroundTarget(ICommandTarget target)
        {
            _backgroundTargets.Remove(target);
            UpdateActiveActions();
        }

        /// <summary>
        /// Registration alone does not make a foreground target active; its actions take effect
        /// only after it raises Activated.
        /// </summary>
        public void RegisterForegroundTarget(IActivableCommandTarget target)
        {
            _foregroundTargets.Add(target);
            target.Activated += target_Activated;
            UpdateActiveActions();
        }

        /// <summary>
        /// Unsubscribes first so a late Activated event cannot reactivate the removed target, and
        /// clears the active target if it was this one so its actions drop out of the map.
        /// </summary>
        public void UnregisterForegroundTarget(IActivableCommandTarget target)
        {
            target.Activated -= target_Activated;
            _foregroundTargets.Remove(target);
            if (_activeForegroundTarget == target)
            {
                _activeForegroundTarget = null;
            }
            UpdateActiveActions();
        }

        /// <summary>
        /// Lets callers check before RegisterSourceBinding, which throws on a second binding for
        /// the same element.
        /// </summary>
        internal bool IsElementBindingRegistered(FrameworkElement element)
        {
            return _commandBindingsByElement.ContainsKey(element);
        }

        /// <summary>
        /// Hooks the binding's event on its owner with a handler built for that event's own
        /// delegate type, which forwards only the sender to triggerEventFired. The method is found
        /// by name, so renaming triggerEventFired or making it non-public breaks registration. The
        /// owner is then recorded so the forwarded sender maps back to this binding.
        /// </summary>
        internal void RegisterSourceBinding(CommandBinding binding)
        {
            System.Reflection.EventInfo eventInfo = binding.Event;
            System.Reflection.MethodInfo mi = typeof(CommandRouter).GetMethod("triggerEventFired", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            Delegate handler = CreateDelegate(eventInfo.EventHandlerType, mi, this);
            eventInfo.AddEventHandler(binding.Owner, handler);
            _commandBindingsByElement.Add(binding.Owner, binding);
        }

        /// <summary>
        /// Builds, at run time, a method with the event handler's exact parameter list that passes
        /// its first argument to methodToInvoke, so one static handler serves events of any
        /// void-returning delegate type; the event's first parameter must fit methodToInvoke's
        /// single object parameter.
        /// </summary>
        private static Delegate CreateDelegate(Type eventHandlerType, System.Reflection.MethodInfo methodToInvoke, object methodInvoker)
        {
            System.Reflection.MethodInfo eventHandlerInvokeMethod = eventHandlerType.GetMethod("Invoke");
            Type eventHandlerReturnType = eventHandlerInvokeMethod.ReturnParameter.ParameterType;
            // A non-void handler type is rejected because the emitted body returns nothing.
            if (eventHandlerReturnType != typeof(void))
            {
                throw new Exception("Only void event handlers with void return types are supported");
            }

            System.Reflection.ParameterInfo[] eventHandlerParameters = eventHandlerInvokeMethod.GetParameters();
            Type[] delegateParameters = new Type[eventHandlerParameters.Length];
            for (int i = 0; i < eventHandlerParameters.Length; i++)
            {
                delegateParameters[i] = eventHandlerParameters[i].ParameterType;
            }

            System.Reflection.Emit.DynamicMethod dynamicMethod = new System.Reflection.Emit.DynamicMethod("", typeof(void), delegateParameters);
            System.Reflection.Emit.ILGenerator ilGenerator = dynamicMethod.GetILGenerator();

            // Loads the first handler argument, the sender for standard events, calls the target,
            // then returns.
            ilGenerator.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            ilGenerator.EmitCall(System.Reflection.Emit.OpCodes.Call, methodToInvoke, null);
            ilGenerator.Emit(System.Reflection.Emit.OpCodes.Ret);

            return dynamicMethod.CreateDelegate(eventHandlerType);
        }

        /// <summary>
        /// sender must be an IActivableCommandTarget; the cast throws otherwise.
        /// </summary>
        private void target_Activated(object sender, EventArgs e)
        {
            _activeForegroundTarget = (IActivableCommandTarget)sender;
            UpdateActiveActions();
        }

        /// <summary>
        /// Background actions enter the map first, then the active foreground target's actions
        /// overwrite entries with the same name. Example: background Copy A and Paste P with
        /// foreground Copy B leaves Copy B and Paste P. An action with no Command, or a repeated
        /// background command name, stops the rebuild with an exception.
        /// </summary>
        private void UpdateActiveActions()
        {
            _activeActions.Clear();
            foreach (var target in _backgroundTargets)
            {
                foreach (var action in target.Actions)
                {
                    if (action.Command == null)
                    {
                        throw new InvalidOperationException("Command has not been set");
                    }
                    _activeActions.Add(action.Command.Name, action);
                }
            }

            if (_activeForegroundTarget != null)
            {
                foreach (var action in _activeForegroundTarget.Actions)
                {
                    if (action.Command == null)
                    {
                        throw new InvalidOperationException("Command has not been set");
                    }
                    _activeActions[action.Command.Name] = action; // The foreground action always overrides the background action for the same command
                }
            }

            // Rebinding is needed because bindings point at specific action objects, which may
            // have just been replaced.
            UpdateUiBindings();
        }

        /// <summary>
        /// Public and static so RegisterSourceBinding can find it by reflection and the emitted
        /// handler can call it without an instance; sender must be an element registered through
        /// RegisterSourceBinding, or the dictionary lookup throws KeyNotFoundException.
        /// </summary>
        public static void triggerEventFired(object sender)
        {
            System.Windows.FrameworkElement fe = (System.Windows.FrameworkElement)sender;
            CommandBinding binding = Instance._commandBindingsByElement[fe];
            Instance.ExecuteAvailableCommandAction(binding.Command);
        }

        /// <summary>
        /// The gesture combines the pressed key with the modifiers held at that moment. The event
        /// is marked handled whenever the gesture maps to a command, even if no action runs, so a
        /// registered shortcut does not reach later handlers.
        /// </summary>
        private void HandleKeyDown(UIElement sender, System.Windows.Input.KeyEventArgs e)
        {
            KeyGesture gesture = new KeyGesture { Key = e.Key, ModifierKeys = System.Windows.Input.Keyboard.Modifiers };
            Command command;
            if (_commandsByKeyGesture.TryGetValue(gesture, out command))
            {
                ExecuteAvailableCommandAction(command);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Does nothing when no action handles the command or it cannot run now, which keeps
        /// CommandAction.Execute from throwing on a disabled command.
        /// </summary>
        private void ExecuteAvailableCommandAction(Command command)
        {
            ICommandAction action = FindActiveCommandAction(command.Name);
            if (action != null && action.CanExecute)
            {
                action.Execute(null);
            }
        }

        /// <summary>
        /// Should be called after context switches or any situation that influences the value of CanExecute or Caption
        /// </summary>
        public void UpdateUiBindings()
        {
            // Each registered element is rebound against whichever action now handles its command,
            // or against none.
            foreach (KeyValuePair<FrameworkElement, CommandBinding> keyval in _commandBindingsByElement)
            {
                FrameworkElement element = keyval.Key;
                CommandBinding binding = keyval.Value;
                ICommandAction action = FindActiveCommandAction(binding.Command.Name);
                SetCommandAvailabilityBinding(element, binding, action, "CanExecute");

                // A contextual caption is used only when an action exists, its caption is
                // non-empty at this moment, and the binding asks for Contextual mode; otherwise
                // the text shows the command's default caption.
                if (binding.TextProperty != null)
                {
                    if (action != null && !string.IsNullOrEmpty(action.CurrentCaption) && binding.CaptionMode == CommandCaptionMode.Contextual)
                    {
                        element.SetBinding(binding.TextProperty, CreateSimpleOneWayBinding(action, "CurrentCaption"));
                    }
                    else
                    {
                        element.SetBinding(binding.TextProperty, CreateSimpleOneWayBinding(binding.Command, "DefaultCaption"));
                    }
                }

                // Without an action, any tooltip binding already on the element is left as it was.
                if (binding.CaptureToolTip && action != null)
                {
                    System.Windows.Data.Binding toolTipBinding = new System.Windows.Data.Binding("CurrentCaption");
                    toolTipBinding.Mode = System.Windows.Data.BindingMode.OneWay;
                    toolTipBinding.Source = action;
                    toolTipBinding.Converter = ToolTipCommandActionValueConverter.Instance;
                    toolTipBinding.ConverterParameter = action; //We just need this to get to CommandAction.Command
                    System.Windows.Data.BindingOperations.SetBinding(element, System.Windows.Controls.ToolTipService.ToolTipProperty, toolTipBinding);
                }
            }
        }

        /// <summary>
        /// With the DisabledGraphic cue on a Control, availability drives IsEnabled and a missing
        /// action disables the control; in every other case it drives Visibility through
        /// BoolToVisibilityConverter, and a missing action collapses the element.
        /// </summary>
        private void SetCommandAvailabilityBinding(FrameworkElement element, CommandBinding commandBinding, object source, string propertyPath)
        {
            if (commandBinding.AvailabilityCue == CommandAvailabilityCue.DisabledGraphic && element is System.Windows.Controls.Control)
            {
                var control = element as System.Windows.Controls.Control;
                if (control == null)
                {
                    throw new InvalidCastException();
                }
                if (source != null)
                {
                    element.SetBinding(System.Windows.Controls.Control.IsEnabledProperty, CreateSimpleOneWayBinding(source, propertyPath));
                }
                else
                {
                    element.SetValue(System.Windows.Controls.Control.IsEnabledProperty, false);
                }
                return;
            }

            if (source != null)
            {
                System.Windows.Data.Binding visibilityBinding = CreateSimpleOneWayBinding(source, propertyPath);
                visibilityBinding.Converter = new BoolToVisibilityConverter();
                element.SetBinding(UIElement.VisibilityProperty, visibilityBinding);
            }
            else
            {
                element.SetValue(UIElement.VisibilityProperty, System.Windows.Visibility.Collapsed);
            }
        }

        /// <summary>
        /// One-way, since the UI only reflects the action's state and never writes back.
        /// </summary>
        private System.Windows.Data.Binding CreateSimpleOneWayBinding(object source, string propertyPath)
        {
            return new System.Windows.Data.Binding { Mode = System.Windows.Data.BindingMode.OneWay, Source = source, Path = new System.Windows.PropertyPath(propertyPath) };
        }

        /// <summary>
        /// Actions from targets win over the built-in ones, so a target can supply its own Undo or
        /// Redo. The fallback compares literal names, so it applies only to commands named exactly
        /// "Undo" or "Redo"; any other unhandled name returns null.
        /// </summary>
        private ICommandAction FindActiveCommandAction(string commandName)
        {
            ICommandAction action;
            if (_activeActions.TryGetValue(commandName, out action))
            {
                return action;
            }

            // The history actions are always active.
            if (commandName == "Undo")
            {
                return _undoAction;
            }

            if (commandName == "Redo")
            {
                return _redoAction;
            }

            return null;
        }

        /// <summary>
        /// sender is the root visual the handler was attached to.
        /// </summary>
        private void RootVisual_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            HandleKeyDown((UIElement)sender, e);
        }
    }



    /// <summary>
    /// Base for routed actions: the router reads CanExecute, CurrentCaption and Command, and
    /// Execute records any undoable outcome in the router's shared history.
    /// </summary>
    public abstract class CommandAction : PropertyChangedNotifier, ICommandAction
    {
        private Command _command;

        public abstract bool CanExecute { get; }

        /// <summary>
        /// Falls back to the command's default caption; an action whose Command is still unset
        /// throws here, and the router rejects such actions when it rebuilds its map.
        /// </summary>
        public virtual string CurrentCaption
        {
            get
            {
                if (Command != null)
                {
                    return Command.DefaultCaption;
                }
                throw new InvalidOperationException("The Command property has not been set");
            }
        }

        /// <summary>
        /// Subclasses assign it, as the undo and redo constructors do, and the change is announced
        /// so bindings on Command update.
        /// </summary>
        public Command Command
        {
            get
            {
                return _command;
            }
            protected set
            {
                _command = value;
                OnPropertyChanged("Command");
            }
        }

        protected CommandAction()
        {
        }

        /// <summary>
        /// Defaults to CanExecute, so an action that can run now is taken as able to run again for
        /// redo; subclasses may narrow this.
        /// </summary>
        public virtual bool CanRedo
        {
            get { return CanExecute; }
        }

        /// <summary>
        /// Throws when CanExecute is false, runs ExecuteCore, and logs only when it returns a
        /// non-null memento, so a null result keeps the action out of the history. The logged args
        /// are those left after ExecuteCore, which may replace them through ref, together with
        /// whether the history is replaying a redo.
        /// </summary>
        public virtual void Execute(object args)
        {
            if (!CanExecute)
            {
                throw new InvalidOperationException("The action can't be executed in the current state");
            }
            // The caption is captured first because the text properties of the buttons
            // may already have been updated by the binding before we get here.
            string caption = CurrentCaption;

            object state = ExecuteCore(ref args);

            if (state != null)
            {
                CommandRouter.Instance.ActionHistory.LogExecutedAction(this, caption, state, args, CommandRouter.Instance.ActionHistory.ExecutingRedo);
            }
        }

        /// <summary>
        /// Returns the memento that UndoInternal later receives, or null when there is nothing to
        /// undo.
        /// </summary>
        protected abstract object ExecuteCore(ref object args);

        /// <summary>
        /// Lets the history decide, per recorded memento, whether that step can still be undone.
        /// </summary>
        public abstract bool CanUndo(object stateMemento);

        /// <summary>
        /// Explicit, so outside code undoes only through the interface, while each subclass
        /// supplies the work in UndoInternal.
        /// </summary>
        void ICommandAction.Undo(object stateMemento)
        {
            UndoInternal(stateMemento);
        }

        protected abstract void UndoInternal(object stateMemento);
    }
}
