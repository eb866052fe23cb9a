// Stand-in for the host window that shows the plug-in: it runs the app through the Silverlight
// stand-in on its UI thread, and takes the user's keyboard and mouse from the console, one command
// a line (key, click, select, rows, type, edit, show).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Silverlight.Hosting;

namespace GreenglassHost
{
    internal static class PlugInConsole
    {
        private static readonly string[] Commands = { "key", "click", "select", "open", "rows", "type", "edit", "drag", "rightclick", "show" };

        /// <summary>The console's own complaint about a line (an unknown name, a bad number); the app never saw it.</summary>
        private sealed class LineException : Exception
        {
            public LineException(string message) : base(message)
            {
            }
        }

        /// <summary>Creates the app on the UI thread and raises its Startup with the port.</summary>
        public static void Start(int port)
        {
            PlugIn.Ask = Program.Ask;
            PlugIn.Start(() => new Valvavel.Device.JamMan.App(), new Dictionary<string, string> { { "port", port.ToString(CultureInfo.InvariantCulture) } });
        }

        public static bool IsCommand(string word)
        {
            return Commands.Contains(word);
        }

        /// <summary>
        /// Runs the command on the UI thread and returns once it is done, or once the UI waits for
        /// an answer (a message box), so that the next line can answer it. What the app's handlers
        /// throw goes to the plug-in's unhandled-exception path, as the dispatcher's work does.
        /// </summary>
        public static void Execute(string[] words, Func<bool> waitingForAnswer)
        {
            var done = new ManualResetEventSlim();
            PlugIn.Invoke(() =>
            {
                try
                {
                    Run(words);
                    // The window lays itself out again after the input.
                    foreach (var root in Roots.ToList())
                        FrameworkElement.RaiseLayoutUpdated(root);
                }
                catch (LineException ex)
                {
                    Program.Print("[host] " + words[0] + ": " + ex.Message);
                }
                catch (Exception ex)
                {
                    while (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
                        ex = ex.InnerException;
                    Application.ReportUnhandledException(ex);
                }
                finally
                {
                    done.Set();
                }
            });
            while (!done.Wait(20) && !waitingForAnswer())
            {
            }
        }

        private static void Run(string[] words)
        {
            var rest = string.Join(" ", words.Skip(1));
            if (words.Length < 2 && words[0] != "show")
                throw new LineException("what to " + words[0] + "?");
            switch (words[0])
            {
                case "key":
                    PressKey(rest);
                    break;
                case "click":
                    Click(Find(rest));
                    break;
                case "select":
                    Select(rest);
                    break;
                case "open":
                    Open(rest);
                    break;
                case "rows":
                    SelectRows(words[1], words.Length > 2 ? Number(words[2]) : 0);
                    break;
                case "type":
                    Type(Find(words[1]), string.Join(" ", words.Skip(2)));
                    break;
                case "edit":
                    Edit(words[1], string.Join(" ", words.Skip(2)));
                    break;
                case "drag":
                    var onto = rest.IndexOf(" onto ", StringComparison.Ordinal);
                    if (onto < 0)
                        throw new LineException("drag <source> onto <target>");
                    Drag(Target(rest.Substring(0, onto)), Target(rest.Substring(onto + 6)));
                    break;
                case "rightclick":
                    RightClick(Target(rest));
                    break;
                case "show":
                    Show();
                    break;
            }
        }

        #region Finding elements

        /// <summary>What the user sees: open dialogs, open popups and menus, then the page.</summary>
        private static IEnumerable<UIElement> Roots
        {
            get
            {
                foreach (var window in ChildWindow.OpenWindows.AsEnumerable().Reverse())
                    yield return window;
                foreach (var popup in Popup.OpenPopups.AsEnumerable().Reverse())
                    yield return popup;
                foreach (var menu in ContextMenu.OpenMenus.AsEnumerable().Reverse())
                    yield return menu;
                if (Application.Current != null && Application.Current.RootVisual != null)
                    yield return Application.Current.RootVisual;
            }
        }

        private static IEnumerable<UIElement> Visible(UIElement root)
        {
            if (root.Visibility != Visibility.Visible)
                yield break;
            yield return root;
            foreach (var child in root.VisualChildren.ToArray())
                foreach (var e in Visible(child))
                    yield return e;
        }

        private static string Caption(UIElement e)
        {
            switch (e)
            {
                case Divelements.SandRibbon.Button ribbonButton:
                    return ribbonButton.Text;
                case HeaderedItemsControl headered when headered.Header is string header:
                    return header;
                case ContentControl content when content.Content is string text:
                    return text;
                case TextBlock block:
                    return block.Text;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The element with the name, else with the caption, where the user sees it first;
        /// "name#n" is the n-th of them (as in the n-th row shown).
        /// </summary>
        private static UIElement Find(string name)
        {
            var nth = 1;
            var mark = name.LastIndexOf('#');
            if (mark > 0 && int.TryParse(name.Substring(mark + 1), out nth))
                name = name.Substring(0, mark);
            else
                nth = 1;
            var elements = Roots.SelectMany(Visible).ToList();
            var named = elements.Where(e => e is FrameworkElement fe && fe.Name == name).ToList();
            if (named.Count == 0)
                named = elements.Where(e => Caption(e) == name && !(e is TextBlock)).ToList();
            return named.ElementAtOrDefault(nth - 1) ?? throw new LineException("nothing named " + name);
        }

        /// <summary>
        /// The point in the window over the element named ("row:n" is row n of the loop list
        /// with the focus), where desktop files are dropped.
        /// </summary>
        public static Point PointOf(string target)
        {
            var point = new Point();
            var done = new ManualResetEventSlim();
            PlugIn.Invoke(() =>
            {
                try
                {
                    point = Target(target).RootOrigin;
                }
                catch (Exception ex)
                {
                    Program.Print("[host] drop: " + ex.Message);
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait();
            return point;
        }

        /// <summary>
        /// An element to point at: "row:n" (row n of the loop list with the focus, "row:n@p" of
        /// pane p), "tree:caption" (a tree item), else a name or caption.
        /// </summary>
        private static UIElement Target(string target)
        {
            if (target.StartsWith("tree:"))
                return Roots.SelectMany(Visible).OfType<TreeViewItem>().FirstOrDefault(t => NodeCaption(t) == target.Substring(5))
                    ?? throw new LineException("no tree item " + target.Substring(5));
            if (!target.StartsWith("row:"))
                return Find(target);
            var parts = target.Substring(4).Split('@');
            return Row(Grid(parts.Length > 1 ? Number(parts[1]) : 0), parts[0]);
        }

        private static int Number(string text)
        {
            int number;
            if (!int.TryParse(text, out number))
                throw new LineException("not a number: " + text);
            return number;
        }

        /// <summary>Row n (from 1) of the grid.</summary>
        private static DataGridRow Row(DataGrid grid, string number)
        {
            var n = Number(number);
            if (n < 1 || n > grid.Rows.Count)
                throw new LineException("no row " + number);
            return grid.Rows[n - 1];
        }

        /// <summary>
        /// Drags with the mouse from one element to another: the button goes down over the first,
        /// the mouse moves to the second (where the drag begins and the target is found) and the
        /// button comes up there.
        /// </summary>
        private static void Drag(UIElement source, UIElement target)
        {
            Press(source);
            var from = source.RootOrigin;
            var to = target.RootOrigin;
            var root = Application.Current.RootVisual;
            var pressed = VisualTreeHelper.FindElementsInHostCoordinates(from, root).First();
            pressed.RaiseRoutedEvent(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventArgs(from));
            pressed.RaiseRoutedEvent(UIElement.MouseMoveEvent, new MouseEventArgs(to));
            var captured = UIElement.MouseCaptured ?? VisualTreeHelper.FindElementsInHostCoordinates(to, root).First();
            captured.RaiseRoutedEvent(UIElement.MouseMoveEvent, new MouseEventArgs(to));
            captured.RaiseRoutedEvent(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventArgs(to));
        }

        /// <summary>Presses the right mouse button over the element (a context menu may open).</summary>
        private static void RightClick(UIElement target)
        {
            Press(target);
            var point = target.RootOrigin;
            var pressed = VisualTreeHelper.FindElementsInHostCoordinates(point, Application.Current.RootVisual).First();
            pressed.RaiseRoutedEvent(UIElement.MouseRightButtonDownEvent, new MouseButtonEventArgs(point));
        }

        /// <summary>A press of the mouse on the element closes the open context menus it is not in.</summary>
        private static void Press(UIElement element)
        {
            foreach (var menu in ContextMenu.OpenMenus.ToList())
                if (!menu.SelfAndDescendants().Contains(element))
                    menu.IsOpen = false;
        }

        private static void Focus(UIElement element)
        {
            for (var e = element; e != null; e = e.VisualParent)
                if (e is Control control && control.Focus())
                    return;
        }

        #endregion

        #region Input

        private static void PressKey(string gesture)
        {
            var parts = gesture.Split('+');
            var modifiers = ModifierKeys.None;
            foreach (var modifier in parts.Take(parts.Length - 1))
                modifiers |= modifier.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ? ModifierKeys.Control : KeyNamed<ModifierKeys>(modifier);
            var name = parts.Last();
            var key = KeyNamed<Key>(name.Length == 1 && char.IsDigit(name[0]) ? "D" + name : name);
            PlugIn.PressKey(key, modifiers);
        }

        private static T KeyNamed<T>(string name) where T : struct
        {
            T key;
            if (!Enum.TryParse(name, true, out key))
                throw new LineException("no key " + name);
            return key;
        }

        private static void Click(UIElement element)
        {
            Press(element);
            for (var e = element; e != null; e = e.VisualParent)
                if (e is Control control && !control.IsEnabled)
                    throw new LineException("it is disabled");
            // Ribbon buttons do not take the keyboard focus.
            if (!(element is Divelements.SandRibbon.Button))
                Focus(element);
            switch (element)
            {
                case ButtonBase button:
                    button.PerformClick();
                    break;
                case System.Windows.Controls.MenuItem menuItem:
                    menuItem.PerformClick();
                    break;
                case Divelements.SandRibbon.Button ribbonButton:
                    ribbonButton.PerformActivate();
                    break;
                default:
                    throw new LineException("it cannot be clicked");
            }
        }

        /// <summary>Clicks the tree item with the caption: a press and release on its header, which selects it.</summary>
        private static void Select(string caption)
        {
            var item = Roots.SelectMany(Visible).OfType<TreeViewItem>().FirstOrDefault(t => NodeCaption(t) == caption)
                ?? throw new LineException("no tree item " + caption);
            var header = item.HeaderElement.SelfAndDescendants().OfType<ButtonBase>().First();
            Press(header);
            header.RaiseRoutedEvent(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventArgs(header.RootOrigin));
            Focus(item);
            item.IsSelected = true;
            header.RaiseRoutedEvent(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventArgs(header.RootOrigin));
        }

        /// <summary>Double-clicks the tree item with the caption: two presses on its header.</summary>
        private static void Open(string caption)
        {
            var item = Roots.SelectMany(Visible).OfType<TreeViewItem>().FirstOrDefault(t => NodeCaption(t) == caption)
                ?? throw new LineException("no tree item " + caption);
            var header = item.HeaderElement.SelfAndDescendants().OfType<ButtonBase>().First();
            Press(header);
            header.RaiseRoutedEvent(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventArgs(new Point()));
            Focus(item);
            item.IsSelected = true;
            header.RaiseRoutedEvent(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventArgs(new Point()));
        }

        private static string NodeCaption(TreeViewItem item)
        {
            var property = item.DataContext == null ? null : item.DataContext.GetType().GetProperty("Caption");
            return property != null ? property.GetValue(item.DataContext) as string : item.Header as string;
        }

        /// <summary>The grid the user works in: an open dialog's, the one with the focus, else the pane given (1, 2).</summary>
        private static DataGrid Grid(int pane)
        {
            var grids = Roots.SelectMany(Visible).OfType<DataGrid>().ToList();
            var dialogGrid = ChildWindow.OpenWindows.Count == 0 ? null : Visible(ChildWindow.OpenWindows.Last()).OfType<DataGrid>().FirstOrDefault();
            if (dialogGrid != null)
                return dialogGrid;
            var focused = FocusManager.Focused;
            if (pane == 0 && focused != null)
            {
                var withFocus = grids.FirstOrDefault(g => g.SelfAndDescendants().Contains(focused));
                if (withFocus != null)
                    return withFocus;
            }
            return grids.ElementAtOrDefault(Math.Max(pane, 1) - 1) ?? throw new LineException("no list is shown");
        }

        /// <summary>Selects the rows (numbers from 1), as clicks with Ctrl do.</summary>
        private static void SelectRows(string numbers, int pane)
        {
            var grid = Grid(pane);
            var rows = numbers.Split(',').Select(n => Row(grid, n)).ToList();
            Press(grid);
            Focus(grid);
            grid.SetSelection(rows.Select(row => row.DataContext).ToList());
        }

        private static void Type(UIElement element, string text)
        {
            Focus(element);
            switch (element)
            {
                case TextBox box:
                    box.Text = text;
                    break;
                case AutoCompleteBox autoComplete:
                    autoComplete.Text = text;
                    break;
                case Selector selector:
                    selector.SelectedItem = selector.ItemsView.Cast<object>().FirstOrDefault(i => i.ToString() == text);
                    break;
                case ToggleButton toggle:
                    bool isChecked;
                    if (!bool.TryParse(text, out isChecked))
                        throw new LineException("true or false, not " + text);
                    toggle.IsChecked = isChecked;
                    break;
                default:
                    throw new LineException("nothing can be typed into it");
            }
        }

        /// <summary>Edits a cell of the grid ("column value", the column named by its header) through its editing element, then commits it.</summary>
        private static void Edit(string rowNumber, string columnAndValue)
        {
            var grid = Grid(0);
            var row = Row(grid, rowNumber);
            var column = grid.Columns.Where(c => c.Header is string h && columnAndValue.StartsWith(h + " "))
                .OrderByDescending(c => ((string)c.Header).Length).FirstOrDefault() ?? throw new LineException("no column for " + columnAndValue);
            var value = columnAndValue.Substring(((string)column.Header).Length + 1);
            Press(grid);
            Focus(grid);
            grid.SetSelection(new[] { row.DataContext });
            var editor = row.EditCell(column, true);
            try
            {
                var input = editor.SelfAndDescendants().FirstOrDefault(e => e is TextBox || e is AutoCompleteBox || e is Selector || e is ToggleButton)
                    ?? throw new LineException("the cell cannot be edited");
                Type(input, value);
            }
            finally
            {
                row.EditCell(column, false);
            }
        }

        #endregion

        #region Show

        /// <summary>Prints what is on the screen: dialogs, the page's elements with their texts, tree items and rows.</summary>
        private static void Show()
        {
            var text = new StringBuilder();
            foreach (var root in Roots)
                Print(root, 0, text);
            text.Append("[end]");
            Program.Print(text.ToString());
        }

        private static void Print(UIElement element, int depth, StringBuilder text)
        {
            if (element.Visibility != Visibility.Visible)
                return;
            var line = Describe(element);
            if (line != null)
            {
                text.Append(' ', depth * 2).AppendLine(line);
                depth++;
            }
            if (element is ButtonBase && line != null)
                return;
            if (element is DataGridRow row)
            {
                // The cells are on the row's line; the row details follow it.
                foreach (var details in row.VisualChildren.Where(c => !(c is DataGridCell)))
                    Print(details, depth, text);
                return;
            }
            var header = element is TreeViewItem item ? item.HeaderElement : null;
            foreach (var child in element.VisualChildren.ToArray())
                if (child != header)
                    Print(child, depth, text);
        }

        private static string Describe(UIElement element)
        {
            var name = element is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name) ? " " + fe.Name : string.Empty;
            var disabled = element is Control c && !c.IsEnabled ? " (disabled)" : string.Empty;
            switch (element)
            {
                case ChildWindow window:
                    return "[dialog" + name + "] " + window.Title;
                case ContextMenu _:
                    return "[menu]";
                case System.Windows.Controls.MenuItem menuItem:
                    return "[item] " + menuItem.Header + disabled;
                case TreeViewItem item:
                    var renaming = item.HeaderElement == null ? null : Visible(item.HeaderElement).OfType<TextBox>().FirstOrDefault();
                    return "[tree] " + NodeCaption(item) + (item.IsSelected ? " (selected)" : string.Empty) +
                        (renaming != null ? " (renaming: " + renaming.Text + ")" : string.Empty);
                case DataGrid grid:
                    return "[list" + name + "] " + string.Join(" | ", grid.Columns.Where(col => col.Visibility == Visibility.Visible).Select(col => col.Header));
                case DataGridRow row:
                    var cells = row.Cells.Where(cell => cell.Column.Visibility == Visibility.Visible).Select(cell => CellText(cell));
                    var selected = row.Owner.SelectedItems.Contains(row.DataContext) ? " (selected)" : string.Empty;
                    return "[row " + (row.GetIndex() + 1) + "] " + string.Join(" | ", cells) + selected;
                case Divelements.SandRibbon.Button ribbonButton:
                    return "[button" + name + "] " + ribbonButton.Text + disabled;
                case ButtonBase button:
                    var check = button is ToggleButton toggle && toggle.IsChecked == true ? " (checked)" : string.Empty;
                    if (button is CheckBox)
                        return "[checkbox" + name + "] " + button.Content + check + disabled;
                    return "[button" + name + "] " + (button.Content as string ?? string.Empty) + check + disabled;
                case TextBox box:
                    return "[textbox" + name + "] " + box.Text;
                case AutoCompleteBox autoComplete:
                    return "[textbox" + name + "] " + autoComplete.Text;
                case TextBlock block when !string.IsNullOrEmpty(block.Text):
                    return "[text" + name + "] " + block.Text;
                case MediaElement media:
                    return "[media" + name + "] " + media.CurrentState;
                case ProgressBar bar:
                    return "[progress" + name + "] " + bar.Value.ToString(CultureInfo.InvariantCulture) + " of " + bar.Maximum.ToString(CultureInfo.InvariantCulture);
                default:
                    return null;
            }
        }

        private static string CellText(DataGridCell cell)
        {
            var shown = Visible(cell).ToList();
            var texts = shown.Select(e => e is TextBox box ? "[" + box.Text + "]" : e is TextBlock block ? block.Text : null)
                .Concat(shown.OfType<System.Windows.Controls.Image>().Where(i => i.Source != null).Select(i => i.Source.ToString()));
            return string.Join(" ", texts.Where(t => !string.IsNullOrEmpty(t)));
        }

        #endregion
    }
}
