/*
 * Describes one application command by name, default caption, accelerator key with modifiers and
 * access key character, and turns the accelerator into readable gesture text. The constructors
 * differ only in which of those optional parts they fill. Keys left unset stay Key.None,
 * ModifierKeys.None and '\0'. GetHashCode depends on the name alone.
 */
using System;
using System.Text;
using System.Windows.Input;

namespace Valvavel.WebApp.Framework
{
    public class Command
    {
        /// <summary>
        /// Fixed to Control. Nothing in this class changes it per platform, unlike the Mac glyphs
        /// that GetAcceleratorGestureHint writes.
        /// </summary>
        public static readonly ModifierKeys PlatformCommandKey = ModifierKeys.Control;

        private string _name;
        private string _defaultCaption;
        private Key _acceleratorKey;
        private ModifierKeys _modifierKeys;
        private char _accessKeyChar;

        /// <summary>
        /// Name and caption are required and throw ArgumentNullException when null. Key, modifiers
        /// and access character accept any value, including the None and '\0' defaults that the
        /// shorter constructors pass.
        /// </summary>
        public Command(string name, string defaultCaption, Key acceleratorKey, ModifierKeys modifierKeys, char accessKeyChar)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (defaultCaption == null)
                throw new ArgumentNullException("defaultCaption");

            _name = name;
            _defaultCaption = defaultCaption;
            _acceleratorKey = acceleratorKey;
            _modifierKeys = modifierKeys;
            _accessKeyChar = accessKeyChar;
        }

        public Command(string name, string defaultCaption)
            : this(name, defaultCaption, Key.None, ModifierKeys.None, '\0')
        {
        }

        public Command(string name, string defaultText, char accessKeyChar)
            : this(name, defaultText, Key.None, ModifierKeys.None, accessKeyChar)
        {
        }

        public override int GetHashCode()
        {
            return _name.GetHashCode();
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public string DefaultCaption
        {
            get
            {
                return _defaultCaption;
            }
        }

        public Key AcceleratorKey
        {
            get
            {
                return _acceleratorKey;
            }
        }

        public ModifierKeys ModifierKeys
        {
            get
            {
                return _modifierKeys;
            }
        }

        public char AccessKeyChar
        {
            get
            {
                return _accessKeyChar;
            }
        }

        /// <summary>
        /// Builds text such as "Ctrl+Shift+S" from Control|Shift with Key.S. Modifiers are written
        /// in the fixed order Ctrl, Shift, Alt, Windows, and the key's enum name comes last. On Mac
        /// OS X, Shift becomes ⇧ and Windows becomes ⌘ with no plus sign, so the same command reads
        /// "Ctrl+⇧S". When no accelerator key is set, the result is empty even if modifiers are
        /// set.
        /// </summary>
        public string GetAcceleratorGestureHint()
        {
            if (AcceleratorKey != Key.None)
            {
                var buffer = new StringBuilder(12);

                if ((ModifierKeys & ModifierKeys.Control) != ModifierKeys.None)		
                {
                    buffer.Append("Ctrl+");
                }
                if ((ModifierKeys & ModifierKeys.Shift) != ModifierKeys.None)
                {
                    if (Environment.OSVersion.Platform == PlatformID.MacOSX)
                        buffer.Append('⇧');
                    else
                        buffer.Append("Shift+");
                }
                if ((ModifierKeys & ModifierKeys.Alt) != ModifierKeys.None)
                {
                    buffer.Append("Alt+");
                }
                if ((ModifierKeys & ModifierKeys.Windows) != ModifierKeys.None && Environment.OSVersion.Platform == PlatformID.MacOSX)
                {
                    buffer.Append('⌘');
                }
                else if ((ModifierKeys & ModifierKeys.Windows) != ModifierKeys.None)
                {
                    buffer.Append("Windows+");
                }
                buffer.Append(AcceleratorKey.ToString());

                return buffer.ToString();
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
