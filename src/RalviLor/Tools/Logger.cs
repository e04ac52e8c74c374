using System;
using System.IO;

namespace RalviLor.Tools
{
    /// <summary>
    /// Writes timestamped lines to the day's log file in CommonAppDataLogPath and to the console.
    /// </summary>
    public static class Logger
    {
        private static readonly object syncObject = new object();

        public static void WriteLine(string source, string text)
        {
            DateTime now = DateTime.Now;
            string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + source + "] " + text;
            // Several threads log at once (capture, slews, frame conversion), so lines are written
            // one at a time.
            lock (syncObject)
            {
                Console.WriteLine(line);
                Directory.CreateDirectory(RalviLorConfig.CommonAppDataLogPath);
                File.AppendAllText(RalviLorConfig.CommonAppDataLogPath + "RalviLor_" + now.ToString("yyyyMMdd") + ".log", line + Environment.NewLine);
            }
        }
    }
}
