/*
 * Writes an error and its exception to debug output, which builds without DEBUG drop.
 */
using System;
using System.Diagnostics;

namespace SolneLin.Common.Utils
{
    public class Logger
    {
        public static Logger Instance { get; } = new Logger();

        public void Error(string message, Exception exception)
        {
            Debug.WriteLine("ERROR: " + message + ": " + exception);
        }
    }
}
