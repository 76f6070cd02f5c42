/*
 * Wraps every command derived from ExpiringCommandBase in an access check. RunCommand asks
 * LicenseGate first and cancels if access is refused. Otherwise it runs RunCommandImpl and reports
 * success afterwards.
 */
using Rhino;
using Rhino.Commands;

namespace ModelingCommands
{
    public abstract class ExpiringCommandBase : Command
    {
        protected abstract Result RunCommandImpl(RhinoDoc doc, RunMode mode);

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (LicenseGate.BlockIfUnavailable(EnglishName))
                return Result.Cancel;

            var result = RunCommandImpl(doc, mode);
            // Nothing counts as success too, so a command that ran but changed nothing is still
            // reported.
            if (result == Result.Success || result == Result.Nothing)
                LicenseGate.NotifyCommandSucceeded(EnglishName);

            return result;
        }
    }

    internal static class LicenseGate
    {
        /// <summary>
        /// Returns true, meaning the caller should cancel, only when the auth manager refuses
        /// access; a login-incomplete notice is printed first.
        /// </summary>
        public static bool BlockIfUnavailable(string commandName)
        {
            if (PluginAuthManager.EnsureCommandAccess(commandName))
                return false;

            RhinoApp.WriteLine("登录未完成，命令已取消。");
            return true;
        }

        public static void NotifyCommandSucceeded(string commandName)
        {
            PluginAuthManager.NotifyCommandSuccess(commandName);
        }
    }
}
