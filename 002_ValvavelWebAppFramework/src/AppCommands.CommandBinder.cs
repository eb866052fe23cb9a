/*
 * Lets XAML attach a registered command to any element through attached properties. Each
 * property's change handler fetches or lazily creates one CommandBinding, kept in a private
 * attached property on that element, and copies its value onto that binding. Because every handler
 * goes through FetchOrCreateBinding, the properties can be set in any order and all of them
 * configure the same binding. The Event handler hooks the element's event and registers the
 * binding with CommandRouter.Instance. Command, TextProperty, CaptureToolTip, CaptionMode and
 * CommandAvailabilityCue only adjust the binding's settings.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Valvavel.WebApp.Framework
{
    public static class CommandBinder
    {
        /// <summary>
        /// Private storage for the per-element CommandBinding. It has no public accessors, so only
        /// this class creates or reads it.
        /// </summary>
        private static readonly DependencyProperty BindingProperty = DependencyProperty.RegisterAttached("Binding", typeof(CommandBinding), typeof(CommandBinder), new PropertyMetadata(null));

        private static CommandBinding GetBinding(DependencyObject d)
        {
            return (CommandBinding)d.GetValue(BindingProperty);
        }

        private static void SetBinding(DependencyObject d, CommandBinding value)
        {
            d.SetValue(BindingProperty, value);
        }

        public static readonly DependencyProperty CommandProperty = DependencyProperty.RegisterAttached("Command", typeof(string), typeof(CommandBinder), new PropertyMetadata(null, OnCommandChanged));

        /// <summary>
        /// Stores only the command's Name, so a null Command throws before any lookup happens.
        /// </summary>
        public static void SetCommandValue(DependencyObject d, Command value)
        {
            SetCommand(d, value.Name);
        }

        public static string GetCommand(DependencyObject d)
        {
            return (string)d.GetValue(CommandProperty);
        }

        /// <summary>
        /// Through this setter, only names that AppCommands.TryGetCommand knows are stored. Any
        /// other name throws ArgumentException.
        /// </summary>
        public static void SetCommand(DependencyObject d, string value)
        {
            var command = AppCommands.TryGetCommand(value);

            if (command != null)
            {
                d.SetValue(CommandProperty, value);
            }
            else
            {
                throw new ArgumentException("Command " + value + " is not registered");
            }
        }

        /// <summary>
        /// Resolves the name through CommandRouter rather than AppCommands. If the router returns
        /// null, the change is ignored and no binding is created or altered.
        /// </summary>
        private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var command = CommandRouter.Instance.TryGetRegisteredCommand((string)e.NewValue);

            if (command != null)
            {
                var existingBinding = FetchOrCreateBinding(d);
                existingBinding.Command = command;
            }
        }
        
        public static readonly DependencyProperty EventProperty = DependencyProperty.RegisterAttached("Event", typeof(string), typeof(CommandBinder), new PropertyMetadata(string.Empty, OnEventChanged));

        public static string GetEvent(DependencyObject d)
        {
            return (string)d.GetValue(EventProperty);
        }

        public static void SetEvent(DependencyObject d, string value)
        {
            d.SetValue(EventProperty, value);
        }

        /// <summary>
        /// Unhooks a binding that already has an event and an owner before hooking the new event,
        /// so renaming the event doesn't leave the old handler attached. The element must be a
        /// FrameworkElement or the cast throws. The binding is registered with the router after
        /// every change.
        /// </summary>
        private static void OnEventChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var existingBinding = FetchOrCreateBinding(d);

            if (existingBinding.Event != null && existingBinding.Owner != null)
            {
                existingBinding.Dispose();
            }

            existingBinding.BindEvent((FrameworkElement)d, e.NewValue.ToString());
            CommandRouter.Instance.RegisterSourceBinding(existingBinding);
        }

        public static readonly DependencyProperty TextPropertyProperty = DependencyProperty.RegisterAttached("TextProperty", typeof(string), typeof(CommandBinder), new PropertyMetadata(null, OnTextPropertyChanged));

        public static string GetTextProperty(DependencyObject d)
        {
            return (string)d.GetValue(TextPropertyProperty);
        }

        public static void SetTextProperty(DependencyObject d, string value)
        {
            d.SetValue(TextPropertyProperty, value);
        }

        private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var existingBinding = FetchOrCreateBinding(d);
            
            // Looks up the public static field named after the value plus "Property", searching
            // base classes too, so "Text" on a TextBox finds TextBox.TextProperty. A name with no
            // such field makes GetField return null, and the next line throws.
            var propertyInfo = d.GetType().GetField(e.NewValue+"Property", System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.FlattenHierarchy);
            existingBinding.TextProperty = (DependencyProperty)propertyInfo.GetValue(d);
        }

        /// <summary>
        /// Defaults to true. WPF calls the change handler only when the value changes, so an
        /// element that never sets it leaves the binding's own CaptureToolTip value untouched.
        /// </summary>
        public static readonly DependencyProperty CaptureToolTipProperty = DependencyProperty.RegisterAttached("CaptureToolTip", typeof(bool), typeof(CommandBinder), new PropertyMetadata(true, OnCaptureToolTipChanged));

        public static bool GetCaptureToolTip(DependencyObject d)
        {
            return (bool)d.GetValue(CaptureToolTipProperty);
        }

        public static void SetCaptureToolTip(DependencyObject d, bool value)
        {
            d.SetValue(CaptureToolTipProperty, value);
        }

        private static void OnCaptureToolTipChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var existingBinding = FetchOrCreateBinding(d);
            existingBinding.CaptureToolTip = (bool)e.NewValue;
        }

        public static readonly DependencyProperty CaptionModeProperty = DependencyProperty.RegisterAttached("CaptionMode", typeof(CommandCaptionMode), typeof(CommandBinder), new PropertyMetadata(CommandCaptionMode.Default, OnCaptionModeChanged));

        public static CommandCaptionMode GetCaptionMode(DependencyObject d)
        {
            return (CommandCaptionMode)d.GetValue(CaptionModeProperty);
        }

        public static void SetCaptionMode(DependencyObject d, CommandCaptionMode value)
        {
            d.SetValue(CaptionModeProperty, value);
        }

        private static void OnCaptionModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var existingBinding = FetchOrCreateBinding(d);
            existingBinding.CaptionMode = (CommandCaptionMode)e.NewValue;
        }
        
        public static readonly DependencyProperty CommandAvailabilityCueProperty =
       DependencyProperty.RegisterAttached("CommandAvailabilityCue", typeof(CommandAvailabilityCue), typeof(CommandBinder), new PropertyMetadata(null, OnCommandAvailabilityCueChanged));
        
        public static CommandAvailabilityCue GetCommandAvailabilityCue(DependencyObject obj)
        {
            return (CommandAvailabilityCue)obj.GetValue(CommandAvailabilityCueProperty);
        }
        
        public static void SetCommandAvailabilityCue(DependencyObject obj, CommandAvailabilityCue value)
        {
            obj.SetValue(CommandAvailabilityCueProperty, value);
        }

        private static void OnCommandAvailabilityCueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var existingBinding = FetchOrCreateBinding(d);
            existingBinding.AvailabilityCue = (CommandAvailabilityCue)e.NewValue;
        }



        /// <summary>
        /// Every change handler calls this. The first call on an element creates the binding and
        /// stores it, and later calls return that same instance.
        /// </summary>
        private static CommandBinding FetchOrCreateBinding(DependencyObject d)
        {
            var existingBinding = GetBinding(d);

            if (existingBinding == null)
            {
                existingBinding = new CommandBinding();
                SetBinding(d, existingBinding);                
            }
            return existingBinding;
        }
    }
}
