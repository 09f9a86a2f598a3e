namespace Common
{
    using System;

    /// <summary>
    /// Common helper routines.
    /// </summary>
    public static class Routines
    {
        /// <summary>
        /// Gets the folder the program runs from, without a trailing separator.
        /// </summary>
        /// <returns>The application folder.</returns>
        public static string GetApplicationPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        }
    }
}
