// Stand-in for Rhino's API (Rhino.RhinoApp): command-line output, scripts naming a registered command, the UI queue.
using Eto.Forms;
using Command = Rhino.Commands.Command;
using Rhino.Commands;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, object arg0) => Console.WriteLine(format, arg0);
        public static void WriteLine(string format, object arg0, object arg1) => Console.WriteLine(format, arg0, arg1);
        public static void WriteLine(string format, object arg0, object arg1, object arg2) => Console.WriteLine(format, arg0, arg1, arg2);

        /// <summary>Runs "! _Name", "_Name" or "Name" on the active document; true if such a command is registered.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var words = (script ?? string.Empty).Replace("!", " ").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var command = words.Length == 1 ? Command.Find(words[0]) : null;
            if (command == null) return false;
            if (echo) Console.WriteLine(script);
            command.Run(RhinoDoc.ActiveDoc, RunMode.Interactive);
            return true;
        }

        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (method == null) return;
            Action run = () =>
            {
                try { method.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException ex) { Console.WriteLine("UI 线程任务出错: " + ex.InnerException?.Message); }
            };
            // On the UI thread itself the work runs at once, as in Rhino; other threads queue it.
            if (Application.Instance.UiThread == Thread.CurrentThread) run();
            else Application.Instance.AsyncInvoke(run);
        }

        public static void Wait() => Application.Instance.RunIteration();
    }
}
