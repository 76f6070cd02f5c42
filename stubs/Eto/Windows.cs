// Stand-in for Eto.Forms windows, dialogs, message boxes, timers and screens: shown windows are printed to and driven from the console; not Eto's code.
using System.ComponentModel;
using Eto.Drawing;

namespace Eto.Forms
{
    public enum WindowState { Normal, Maximized, Minimized }
    public enum WindowStyle { Default, None, Utility }
    public enum DialogResult { None, Ok, Cancel, Yes, No, Abort, Ignore, Retry }
    public enum MessageBoxButtons { OK, OKCancel, YesNo, YesNoCancel }
    public enum MessageBoxType { Information, Warning, Error, Question }
    public enum MessageBoxDefaultButton { Default, OK, Yes, No, Cancel }

    public class Window : Panel
    {
        internal volatile bool IsOpen;
        internal string LastRender;

        public Window() { Visible = false; }

        public string Title { get; set; }
        public bool Resizable { get; set; } = true;
        public bool ShowInTaskbar { get; set; } = true;
        public bool Topmost { get; set; }
        public Point Location { get; set; }
        public Window Owner { get; set; }
        public WindowState WindowState { get; set; }
        public WindowStyle WindowStyle { get; set; }
        public event EventHandler<CancelEventArgs> Closing;
        public event EventHandler<EventArgs> Closed;

        /// <summary>Closes the window as its title-bar X does: Closing (may cancel), then Closed.</summary>
        public virtual void Close()
        {
            if (IsDisposed) return;
            var e = new CancelEventArgs();
            Closing?.Invoke(this, e);
            if (e.Cancel) return;
            bool wasOpen = IsOpen;
            IsOpen = false;
            Visible = false;
            lock (WindowConsole.OpenForms) WindowConsole.OpenForms.Remove(this);
            if (wasOpen) Console.WriteLine($"[{Title}] closed");
            Closed?.Invoke(this, EventArgs.Empty);
            if (this is Form) IsDisposed = true;
        }
    }

    public class Dialog : Window
    {
        public Button DefaultButton { get; set; }
        public Button AbortButton { get; set; }
        public void ShowModal() => WindowConsole.RunModal(this);
        /// <summary>
        /// The owner is ignored here, while Eto makes it the dialog's owner.
        /// </summary>
        public void ShowModal(Control owner) => ShowModal();
    }

    public class Dialog<T> : Dialog
    {
        public T Result { get; set; }
        public new T ShowModal() { base.ShowModal(); return Result; }
        /// <summary>
        /// The owner is ignored here too, and the same console loop runs the dialog.
        /// </summary>
        public new T ShowModal(Control owner) => ShowModal();
        public void Close(T result) { Result = result; Close(); }
    }

    public class Form : Window
    {
        /// <summary>Non-modal: prints the window and returns; lines `#N` / `#N=value` drive it (StandInConsole.TryDriveOpenWindow).</summary>
        public void Show()
        {
            IsOpen = true;
            Visible = true;
            lock (WindowConsole.OpenForms) { WindowConsole.OpenForms.Remove(this); WindowConsole.OpenForms.Add(this); }
            WindowConsole.Print(this, false);
            Console.WriteLine("  (non-modal: #N clicks/toggles, #N=value sets, # reprints, #Esc closes)");
        }
    }

    public class FloatingForm : Form { }

    public class Screen
    {
        public static Screen PrimaryScreen { get; } = new Screen();
        /// <summary>
        /// Always a 1920 by 1080 area at the origin, whatever display is present, whereas Eto
        /// reports the real screen's working area.
        /// </summary>
        public RectangleF WorkingArea => new RectangleF(0, 0, 1920, 1080);
    }

    public class UITimer : Widget
    {
        static readonly HashSet<UITimer> running = new HashSet<UITimer>();
        Timer timer;
        int generation, queued;
        public double Interval { get; set; } = 1;
        public event EventHandler<EventArgs> Elapsed;

        /// <summary>Raises Elapsed on the UI queue every Interval seconds until Stop().</summary>
        public void Start()
        {
            Stop();
            int gen = generation;
            int ms = Math.Max(1, (int)(Interval * 1000));
            lock (running) running.Add(this);
            timer = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref queued, 1) == 1) return;
                Application.Instance.AsyncInvoke(() =>
                {
                    queued = 0;
                    if (gen == generation) Elapsed?.Invoke(this, EventArgs.Empty);
                });
            }, null, ms, ms);
        }

        public void Stop()
        {
            generation++;
            timer?.Dispose();
            timer = null;
            lock (running) running.Remove(this);
        }
    }

    public static class MessageBox
    {
        /// <summary>Prints caption, text and buttons; reads the answer (Yes/No or 1/2..., Enter = default button, Esc/end of input = No/Cancel).</summary>
        public static DialogResult Show(Control parent, string text, string caption, MessageBoxButtons buttons,
            MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default)
        {
            // The parent is not used in this stub, whereas Eto makes that window the box's owner;
            // the type is only printed, with no icon.
            var choices = buttons switch
            {
                MessageBoxButtons.OKCancel => new[] { DialogResult.Ok, DialogResult.Cancel },
                MessageBoxButtons.YesNo => new[] { DialogResult.Yes, DialogResult.No },
                MessageBoxButtons.YesNoCancel => new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel },
                _ => new[] { DialogResult.Ok }
            };
            var named = defaultButton switch
            {
                MessageBoxDefaultButton.OK => DialogResult.Ok,
                MessageBoxDefaultButton.Yes => DialogResult.Yes,
                MessageBoxDefaultButton.No => DialogResult.No,
                MessageBoxDefaultButton.Cancel => DialogResult.Cancel,
                _ => DialogResult.None
            };
            var byDefault = Array.IndexOf(choices, named) >= 0 ? named : choices[0];
            var escape = choices.Length == 1 ? choices[0] : choices[^1];
            Console.WriteLine($"[{caption}] ({type}) {text}");
            Console.WriteLine("  " + string.Join(" | ", choices.Select((c, i) => $"{i + 1} {Name(c)}{(c == byDefault ? " (Enter)" : "")}")) + " | Esc");
            while (true)
            {
                var line = StandInConsole.ReadLine()?.Trim();
                if (line == null || line.Equals("Esc", StringComparison.OrdinalIgnoreCase)) return escape;
                if (line.Length == 0) return byDefault;
                for (int i = 0; i < choices.Length; i++)
                    if (line == (i + 1).ToString() || line.Equals(Name(choices[i]), StringComparison.OrdinalIgnoreCase)) return choices[i];
                Console.WriteLine("  answer " + string.Join(" / ", choices.Select(Name)) + " (or its number)");
            }
        }

        static string Name(DialogResult r) => r == DialogResult.Ok ? "OK" : r.ToString();
    }
}
