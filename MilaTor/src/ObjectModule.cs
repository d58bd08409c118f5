using System;
using System.IO;

namespace MilaTor
{
    public static class ObjectModule
    {
        private static readonly object LogLock = new object();

        /// <summary>
        /// Appends one line, the current date and time and the message, to SqlControl.log beside the program.
        /// </summary>
        public static void Log_SqlControl(string message)
        {
            lock (LogLock)
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "SqlControl.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }
}
