// Stand-in for user32's FindWindow and IsWindow: the Windows desktop can't be had here. It answers
// from the X display the program runs under, through Debian's xdotool; handles are X window ids.
namespace Common
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text.RegularExpressions;

    internal static class NativeMethods
    {
        /// <summary>
        /// Finds the top-level window with exactly this class and/or title (null matches any).
        /// </summary>
        internal static IntPtr FindWindow(string lpClassName, string lpWindowName)
        {
            IEnumerable<string> ids = null;
            if (lpWindowName != null)
                ids = Search("--name", lpWindowName);
            if (lpClassName != null)
                ids = ids == null ? Search("--class", lpClassName) : ids.Intersect(Search("--class", lpClassName));
            string id = ids == null ? null : ids.FirstOrDefault();
            return id == null ? IntPtr.Zero : new IntPtr(long.Parse(id));
        }

        /// <summary>
        /// Tells whether a window has this handle.
        /// </summary>
        internal static bool IsWindow(IntPtr hWnd)
        {
            int exitCode;
            XDoTool(out exitCode, "getwindowname", hWnd.ToString());
            return exitCode == 0;
        }

        private static string[] Search(string field, string value)
        {
            int exitCode;
            string pattern = "^" + Regex.Replace(value, @"[\\.^$|?*+()\[\]{}]", @"\$0") + "$";
            return XDoTool(out exitCode, "search", field, pattern).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string XDoTool(out int exitCode, params string[] args)
        {
            string arguments = string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
            ProcessStartInfo startInfo = new ProcessStartInfo("xdotool", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                    return output;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                exitCode = -1;
                return string.Empty;
            }
        }
    }
}
