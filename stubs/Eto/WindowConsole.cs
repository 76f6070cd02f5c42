// Stand-in for Eto.Forms: how a shown window is written to the console and driven from the command-line input; not Eto's code.
namespace Eto.Forms
{
    internal static class WindowConsole
    {
        internal static readonly List<Window> OpenForms = new List<Window>();

        /// <summary>The visible controls of the window, in layout order, numbered from 1.</summary>
        internal static List<Control> Controls(Window window)
        {
            var list = new List<Control>();
            void Walk(Control c)
            {
                if (c == null || !c.Visible) return;
                if (c is Panel || c is Layout) { foreach (var child in c.Children) Walk(child); }
                else list.Add(c);
            }
            Walk(window.Content);
            return list;
        }

        static string Kind(Control c)
        {
            var t = c.GetType();
            while (t.Assembly != typeof(Control).Assembly) t = t.BaseType;
            return t.Name;
        }

        static string OneLine(string s, int max)
        {
            s = (s ?? string.Empty).Replace("\r\n", " / ").Replace('\n', ' ').Replace('\r', ' ');
            return max > 0 && s.Length > max ? s.Substring(0, max) + "…" : s;
        }

        static string Describe(Control c, bool compact)
        {
            string s = c switch
            {
                Label l => "Label: " + OneLine(l.Text, compact ? 60 : 0),
                PasswordBox p => "PasswordBox: " + new string('*', (p.Text ?? "").Length),
                TextBox t => "TextBox: " + OneLine(t.Text, 0) + (string.IsNullOrEmpty(t.Text) && !string.IsNullOrEmpty(t.PlaceholderText) ? $" ({t.PlaceholderText})" : ""),
                CheckBox b => $"CheckBox [{(b.Checked == true ? "x" : b.Checked == null ? "-" : " ")}] {b.Text}",
                RadioButton r => $"RadioButton ({(r.Checked ? "*" : " ")}) {r.Text}",
                Button b => $"Button [{b.Text}]",
                ListControl lc => Kind(c) + ": " + string.Join(" | ", lc.Items.Select((o, i) => (i == lc.SelectedIndex ? "*" : "") + i + " " + OneLine(ListControl.ItemText(o), 0))),
                WebView w => "WebView: " + w.Url,
                _ => Kind(c)
            };
            return c.Enabled ? s : s + " (disabled)";
        }

        static string Render(Window window, bool compact)
        {
            var lines = Controls(window).Select((c, i) => $"  {i + 1}. {Describe(c, compact)}");
            return string.Join(Environment.NewLine, lines);
        }

        internal static void Print(Window window, bool compact)
        {
            window.LastRender = Render(window, false);
            Console.WriteLine($"=== {window.Title} ===");
            Console.WriteLine(compact ? Render(window, true) : window.LastRender);
        }

        internal static void ReprintIfChanged(Window window)
        {
            if (window.IsOpen && Render(window, false) != window.LastRender) Print(window, true);
        }

        /// <summary>
        /// Where Eto shows a modal dialog in a native window, this stub prints the dialog's
        /// controls to the console and reads command lines on the calling thread, running the
        /// Application queue between reads, until IsOpen turns false; a close from a queued action
        /// also ends the wait, because the stopWaiting check then returns true.
        /// </summary>
        internal static void RunModal(Dialog dialog)
        {
            dialog.IsOpen = true;
            dialog.Visible = true;
            Print(dialog, false);
            Console.WriteLine("  (N clicks/toggles, N=value sets text or list item, Enter = default button, Esc closes)");
            while (dialog.IsOpen)
            {
                var line = StandInConsole.ReadLine(() =>
                {
                    if (!dialog.IsOpen) return true;
                    ReprintIfChanged(dialog);
                    return false;
                });
                if (!dialog.IsOpen) break;
                Handle(dialog, line);
            }
        }

        /// <summary>One line for a shown window: null/`Esc` = Escape, empty = Enter, `N` = click/toggle/check, `N=value` = set.</summary>
        internal static void Handle(Window window, string line)
        {
            var dialog = window as Dialog;
            line = line?.Trim();
            if (line == null || line.Equals("Esc", StringComparison.OrdinalIgnoreCase))
            {
                if (dialog?.AbortButton is Button abort && abort.Enabled && abort.Visible) Click(abort);
                if (window.IsOpen) window.Close();
                return;
            }
            if (line.Length == 0)
            {
                if (dialog?.DefaultButton is Button def && def.Enabled && def.Visible) Click(def);
                else Print(window, true);
                ReprintIfChanged(window);
                return;
            }
            int eq = line.IndexOf('=');
            var numberText = (eq < 0 ? line : line.Substring(0, eq)).Trim();
            var value = eq < 0 ? null : line.Substring(eq + 1).Trim();
            var controls = Controls(window);
            if (!int.TryParse(numberText, out int n) || n < 1 || n > controls.Count)
            {
                Console.WriteLine($"  no control '{numberText}' (1..{controls.Count}); Esc closes the window");
                return;
            }
            Act(controls[n - 1], n, value);
            ReprintIfChanged(window);
        }

        static void Act(Control c, int n, string value)
        {
            if (!c.Enabled) { Console.WriteLine($"  {n} is disabled"); return; }
            switch (c)
            {
                case Button b when value == null: Click(b); return;
                case CheckBox b when value == null: WithUiContext(() => b.Checked = !(b.Checked ?? false)); return;
                case RadioButton r when value == null: WithUiContext(() => r.Checked = true); return;
                case TextBox or PasswordBox when value != null: WithUiContext(() => ((TextControl)c).Text = value); return;
                case ListControl lc when value != null:
                    var items = lc.Items;
                    int index = int.TryParse(value, out int i) && i >= 0 && i < items.Count ? i
                        : items.FindIndex(o => string.Equals(ListControl.ItemText(o), value, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(ListControl.ItemKey(o), value, StringComparison.OrdinalIgnoreCase));
                    if (index < 0) Console.WriteLine($"  {n} has no item '{value}'");
                    else WithUiContext(() => lc.SelectedIndex = index);
                    return;
            }
            Console.WriteLine(c is TextBox or PasswordBox or ListControl ? $"  type {n}=value" : $"  {n} ({Kind(c)}) takes no input here");
        }

        static void Click(Button b) => WithUiContext(b.PerformClick);

        /// <summary>Runs an event with the UI synchronization context, so async handlers resume on the UI queue.</summary>
        internal static void WithUiContext(Action action)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(UiSynchronizationContext.Instance);
            try { action(); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        internal static bool TryDrive(string line)
        {
            line = line?.Trim();
            if (line == null || !line.StartsWith('#')) return false;
            Window window;
            lock (OpenForms) window = OpenForms.LastOrDefault(w => w.IsOpen);
            if (window == null) return false;
            var rest = line.Substring(1).Trim();
            if (rest.Length == 0) Print(window, false);
            else Handle(window, rest);
            return true;
        }
    }

    internal sealed class UiSynchronizationContext : SynchronizationContext
    {
        internal static readonly UiSynchronizationContext Instance = new UiSynchronizationContext();
        /// <summary>
        /// Unlike the base SynchronizationContext, whose Post queues the callback to the thread
        /// pool, this Post adds it to the Application queue, so it runs only at the next
        /// RunIteration, on the thread that calls it, and again under this context.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => Application.Instance.AsyncInvoke(() => WindowConsole.WithUiContext(() => d(state)));
        public override void Send(SendOrPostCallback d, object state) => d(state);
        /// <summary>
        /// The base class returns a new SynchronizationContext here, while this stub returns the
        /// same instance.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
    }
}
