// Stand-in for the commercial ribbon control library: the members the app calls and the elements
// its main page uses. There is no licence server here: the activation accepts no key.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Divelements.SandRibbon
{
    public class ActivateEventArgs : EventArgs
    {
    }

    public delegate void ActivateEventHandler(object sender, ActivateEventArgs e);

    /// <summary>The ribbon: its tabs are its items.</summary>
    public class Ribbon : ItemsControl
    {
        /// <summary>Always refuses: the ribbon stays not activated, and says so.</summary>
        public static void ActivateProduct(string licenseKey)
        {
            Silverlight.Hosting.PlugIn.Output.WriteLine("[ribbon] not activated: the licence key is not valid");
        }
    }

    public class RibbonTab : ItemsControl
    {
        public string Text { get; set; }
    }

    public class RibbonGroup : ItemsControl
    {
        public string Header { get; set; }
    }

    /// <summary>A ribbon button: a caption and an Activate event.</summary>
    public class Button : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(Button), new PropertyMetadata(string.Empty));

        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }

        public event ActivateEventHandler Activate;

        /// <summary>What a click on the button does.</summary>
        internal void PerformActivate()
        {
            if (IsEnabled)
                Activate?.Invoke(this, new ActivateEventArgs());
        }
    }

    /// <summary>A menu entry; its Content may hold a popup with a sub-menu.</summary>
    public class MenuItem : Button
    {
        private object _content;

        public object Content
        {
            get { return _content; }
            set
            {
                Disown(_content);
                _content = value;
                Adopt(value);
            }
        }

        internal override System.Collections.Generic.IEnumerable<UIElement> VisualChildren
        {
            get { return _content is UIElement e ? new[] { e } : new UIElement[0]; }
        }
    }

    public class Menu : ItemsControl
    {
    }

    public class RibbonPopup : ItemsControl
    {
    }

    public class ToolBar : ItemsControl
    {
    }
}

namespace Divelements.SandRibbon.OfficeXml
{
    /// <summary>Placeholder: the namespace is imported, none of its types are used.</summary>
    public static class OfficeXmlPlaceholder
    {
    }
}
