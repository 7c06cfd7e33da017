using System;
using System.IO;

namespace LocalTool.Tools
{
    public static class LogHelp
    {
        /// <summary>
        /// Appends the time, message and stack trace to Log/yyyy-MM-dd.log under the working
        /// directory.
        /// </summary>
        public static void WriteErrorLog(Exception e)
        {
            Directory.CreateDirectory("Log");
            string path = Path.Combine("Log", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {e.Message}{Environment.NewLine}{e.StackTrace}{Environment.NewLine}");
        }
    }
}
