namespace Common
{
    using System;

    /// <summary>
    /// Turns the window requests of the clients into window handles.
    /// </summary>
    public static class StringTransformer
    {
        /// <summary>
        /// Finds the top-level window named by a bare title, or by "ClassName:&lt;class&gt;" and/or
        /// "WindowTitle:&lt;title&gt;" separated by ";".
        /// </summary>
        /// <param name="windowInfo">The window request.</param>
        /// <returns>The handle as text, or an empty string when there is no such window.</returns>
        public static string FindWindowHandle(string windowInfo)
        {
            string className = null;
            string windowTitle = windowInfo;
            if (windowInfo.Contains("ClassName:") || windowInfo.Contains("WindowTitle:"))
            {
                windowTitle = null;
                foreach (string part in windowInfo.Split(';'))
                {
                    if (part.StartsWith("ClassName:"))
                        className = part.Substring("ClassName:".Length);
                    else if (part.StartsWith("WindowTitle:"))
                        windowTitle = part.Substring("WindowTitle:".Length);
                }
            }
            IntPtr handle = NativeMethods.FindWindow(className, windowTitle);
            return handle == IntPtr.Zero ? string.Empty : handle.ToString();
        }

        /// <summary>
        /// Turns a handle number into a window handle.
        /// </summary>
        /// <param name="windowHandle">The handle as text.</param>
        /// <returns>The handle when a window has it, else IntPtr.Zero.</returns>
        public static IntPtr ParseWindowHandle(string windowHandle)
        {
            long value;
            if (long.TryParse(windowHandle, out value) && NativeMethods.IsWindow(new IntPtr(value)))
                return new IntPtr(value);
            return IntPtr.Zero;
        }
    }
}
