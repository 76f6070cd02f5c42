/*
 * Opens a URL with the operating system's default handler and reports any failure through a
 * message rather than an exception.
 */
using System;
using System.Diagnostics;

namespace ModelingCommands
{
    internal static class ExternalBrowserLauncher
    {
        internal static bool TryOpen(string url, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(url))
            {
                errorMessage = "URL 不能为空。";
                return false;
            }

            try
            {
                // UseShellExecute lets the shell resolve the URL to its registered handler instead
                // of treating it as an executable path.
                var psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                // The returned handle may be null and is released at once, so true means only that
                // the launch was handed off.
                Process.Start(psi)?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }
    }
}
