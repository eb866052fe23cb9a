/*
 * Provides a static front end to the command registry and a set of predefined commands. Lookups
 * and registrations go to the CommandRouter singleton, so the registered commands live there and
 * not in this class. GetCommand turns a missing name into an exception, while TryGetCommand
 * returns whatever the router returns. Each predefined command is a static readonly field built
 * from a name, a caption and a character, plus a key gesture for most of them.
 */
using System;
using System.Windows.Input;

namespace Valvavel.WebApp.Framework {
	public static class AppCommands {

		/// <summary>
		/// Throws ArgumentOutOfRangeException when the router returns null for the name, so callers
		/// always receive a non-null command.
		/// </summary>
		public static Command GetCommand(string name) {
			Command command = TryGetCommand(name);
			if (command == null) {
				throw new ArgumentOutOfRangeException("name");
			}
			return command;
		}

		public static Command TryGetCommand(string name) {
			return CommandRouter.Instance.TryGetRegisteredCommand(name);
		}

		/// <summary>
		/// Registers with replaceExisting set to false; how a name clash is then handled is decided
		/// by the router.
		/// </summary>
		public static void AddCustom(Command command) {
			CommandRouter.Instance.RegisterCommand(command, false);
		}

		public static void AddCustom(Command command, bool replaceExisting) {
			CommandRouter.Instance.RegisterCommand(command, replaceExisting);
		}

		// predefined commands

		public static readonly Command Copy = new Command("Copy",
			"Copy", Key.C, Command.PlatformCommandKey, 'C');
		public static readonly Command Cut = new Command("Cut",
			"Cut", Key.X, Command.PlatformCommandKey, 't');
		public static readonly Command Paste = new Command("Paste",
			"Paste", Key.V, Command.PlatformCommandKey, 'P');
		public static readonly Command Delete = new Command("Delete",
			"Delete", Key.Delete, ModifierKeys.None, 'D');

		public static readonly Command FileOpen = new Command("Open", 
			"Open...", Key.O, Command.PlatformCommandKey, 'O');
		public static readonly Command FileSave = new Command("Save",
			"Save", Key.S, Command.PlatformCommandKey, 'S');
		/// <summary>
		/// Save As, Close, Exit and New Window use the constructor with no Key or ModifierKeys
		/// argument.
		/// </summary>
		public static readonly Command FileSaveAs = new Command("Save As",
			"Save As...", 'A');
		public static readonly Command FileClose = new Command("Close",
			"Close", 'C');
		public static readonly Command AppExit = new Command("Exit",
			"Exit", 'x');
		public static readonly Command WindowNew = new Command("New Window",
			"New Window", 'N');

		public static readonly Command HelpContents = new Command("Help Contents",
			"Contents", Key.F1, ModifierKeys.Alt | ModifierKeys.Control, 'C');
		public static readonly Command HelpIndex = new Command("Help Index",
			"Index", Key.F2, ModifierKeys.Alt | ModifierKeys.Control, 'I');
		public static readonly Command HelpSearch = new Command("Help Search",
			"Search", Key.F3, ModifierKeys.Alt | ModifierKeys.Control, 'S');
		public static readonly Command Help = new Command("Help",
			"Help", Key.F1, ModifierKeys.None, 'H');

		public static readonly Command Undo = new Command("Undo",
			"Undo", Key.Z, Command.PlatformCommandKey, 'U');
		public static readonly Command Redo = new Command("Redo", 
			"Redo", Key.Y, ModifierKeys.Control, 'R');

	}
}
