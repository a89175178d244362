using System;
using System.IO;

namespace Aoc
    {
    /// <summary>
    /// The run log: each line is appended to the log file at once, as time, level and text, in
    /// UTF-8 since file names may hold Hebrew.
    /// </summary>
    static class Logger
        {
        public enum RenameType
            {
            // the log keeps its name, no earlier log is renamed aside
            None
            }

        static string m_LogFile;

        /// <summary>
        /// The log is folder/name.log; with append an earlier run's log is kept and written on,
        /// else it is started anew.
        /// </summary>
        public static void Init(RenameType renameType, string folder, string name, bool append)
            {
            m_LogFile = Path.Combine(folder, name + ".log");
            if (!append && File.Exists(m_LogFile))
                {
                File.Delete(m_LogFile);
                }
            }

        public static void WriteInfo(string format, params object[] args)
            {
            Write("INFO", String.Format(format, args));
            }

        public static void WriteException(Exception ex, string message)
            {
            Write("ERROR", String.Format("{0}: {1}: {2}", message, ex.GetType().FullName, ex.Message));
            }

        static void Write(string level, string text)
            {
            File.AppendAllText(m_LogFile, String.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, level, text, Environment.NewLine));
            }
        }
    }
