// Stand-in for Rhino's API (Rhino.UI): mouse callbacks the host can fire, panels, the main window (none) and the open-file dialog read from the command line.
using Eto.Forms;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public class MouseCallbackEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public abstract class MouseCallback
    {
        static readonly List<MouseCallback> enabled = new List<MouseCallback>();

        public bool Enabled
        {
            get { lock (enabled) return enabled.Contains(this); }
            set { lock (enabled) { enabled.Remove(this); if (value) enabled.Add(this); } }
        }

        protected virtual void OnMouseDoubleClick(MouseCallbackEventArgs e) { }

        /// <summary>A double-click in the viewport: calls every enabled callback; returns how many were called.</summary>
        internal static int FireDoubleClick()
        {
            MouseCallback[] now;
            lock (enabled) now = enabled.ToArray();
            foreach (var c in now) c.OnMouseDoubleClick(new MouseCallbackEventArgs());
            return now.Length;
        }
    }

    public enum PanelType { PerDoc = 0, System = 1 }

    public static class Panels
    {
        static readonly Dictionary<Type, string> captions = new Dictionary<Type, string>();
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, object icon, PanelType panelBehavior)
        {
            lock (captions) captions[panelType] = caption;
        }

        /// <summary>Creates the registered panel once and says it is open.</summary>
        public static void OpenPanel(Type panelId)
        {
            string caption;
            lock (captions) if (panelId == null || !captions.TryGetValue(panelId, out caption)) return;
            lock (instances) if (!instances.ContainsKey(panelId)) instances[panelId] = Activator.CreateInstance(panelId);
            Console.WriteLine($"[面板] {caption} 已打开");
        }

        public static T GetPanel<T>(RhinoDoc doc) where T : class
        {
            lock (instances) return instances.TryGetValue(typeof(T), out var p) ? p as T : null;
        }
    }

    public static class RhinoEtoApp
    {
        /// <summary>The stand-in host has no main window.</summary>
        public static Window MainWindow => null;
    }

    public class OpenFileDialog
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; }

        /// <summary>Reads the path as one line; Enter or Esc cancels.</summary>
        public bool ShowOpenDialog()
        {
            Console.WriteLine($"{Title} ({Filter}) 输入文件路径:");
            var line = StandInConsole.ReadLine()?.Trim().Trim('"');
            if (string.IsNullOrEmpty(line) || line.Equals("Esc", StringComparison.OrdinalIgnoreCase)) return false;
            FileName = line;
            return true;
        }
    }
}
