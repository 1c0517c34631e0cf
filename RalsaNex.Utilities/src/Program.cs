using System;
using System.IO;

namespace RalsaNex.Utilities
{
    /// <summary>
    /// Static helper: each call opens, appends one line and closes the file, so entries from
    /// earlier calls are never rewritten.
    /// </summary>
    public class Logger
    {
        private static void CheckDirectory()
        {
            // check if the directory exists. if not, create.
            if (!Directory.Exists("Logs"))
            {
                Directory.CreateDirectory("Logs");
            }
        }

        /// <summary>
        /// "Logs" is relative, so files land under the current working directory.
        /// </summary>
        public static void Log(string fileName, string log)
        {
            // Runs before the FileStream opens, since FileMode.Append creates a missing file but
            // not a missing folder.
            CheckDirectory();

            // create stream writer, to write text.
            StreamWriter sw = new StreamWriter(new FileStream("Logs/" + fileName + ".txt", FileMode.Append));
            
            // generate log string as [time] log
            String s = String.Format("[{0}] {1}", DateTime.Now, log);

            // write log to file
            sw.WriteLine(s);

            // close file
            sw.Close();
        }
    }
}
