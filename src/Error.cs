using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;

namespace ObbeNia
{
    public sealed class Error
    {
        /// <summary>
        /// Nested holds the instance so that it is created lazily and thread-safely, the first time
        /// Instance is read.
        /// </summary>
        public static Error Instance { get { return Nested.instance; } }

        // This class is used to implement the singleton pattern according to msdn
        private class Nested
        {
            // Explicit static constructor to tell C# compiler not to mark type as beforefieldinit according to http://msdn.microsoft.com/en-us/library/ms998558.aspx section 12.7.1.4
            static Nested() { }
            internal static readonly Error instance = new Error();
        }

        /// <summary>
        /// This is a number of lines, not bytes. Reading stops after 2000 old lines, and the new
        /// entry is put in front of them.
        /// </summary>
        private const int MaxLogFileLines = 2000;

        public string LogFileName { get { return Path.Combine(Folder.WorkFolder, "ObbeNia.txt"); } }

        private object logFileLock;

        private Error()
        {
            logFileLock = new object();
        }

        public void Report(Exception e)
        {
            StringBuilder message = new StringBuilder();

            message.Append(e.ToString());
            message.AppendLine();
            message.AppendLine();
            if (e.InnerException != null)
            {
                message.Append("Inner Exception: ");
                message.AppendLine();
                message.Append(e.InnerException.ToString());
                message.AppendLine();
                message.AppendLine();
            }

            // The stack trace is also inside e.ToString(), so it shows up twice in the report.
            Report(message.ToString(), e.StackTrace);
        }

        /// <summary>
        /// Writes the error message and stack trace to the error log file.
        /// </summary>
        /// <param name="message">Explanation of error</param>
        /// <param name="stackTrace">Current stack trace</param>
        public void Report(string message, string stackTrace)
        {
            StringBuilder errorMessage = new StringBuilder();

            errorMessage.AppendLine(string.Format("Date:     {0}", DateTime.Now.ToString()));

            try
            {
                // Guarded so that a failure to read the version never stops the report itself from
                // being written.
                errorMessage.AppendLine(string.Format("Version:  {0}", Assembly.GetExecutingAssembly().GetName().Version));
            }
            catch (Exception)
            {
                // Do not report on this exception, the error has not been logged yet.
                // If this throws we won't get any error log at all.
            }

            if (!string.IsNullOrEmpty(message))
            {
                errorMessage.Append("Message:");
                errorMessage.AppendLine();
                errorMessage.Append(message);
                errorMessage.AppendLine();
                errorMessage.AppendLine();
            }

            if (!string.IsNullOrEmpty(stackTrace))
            {
                errorMessage.Append("Stack Trace:");
                errorMessage.AppendLine();
                errorMessage.Append(stackTrace);
                errorMessage.AppendLine();
                errorMessage.AppendLine();
            }

            string result = errorMessage.ToString();

            // Use try here to not have the Report method fail
            try
            {
                // Any I/O failure is swallowed, so reporting never throws to the caller.
                WriteToFile(result);
            }
            catch
            {
                //Ignore.
            }
        }

        private void WriteToFile(string message)
        {
            // This serialises the read, delete and rewrite within this process only. Other
            // processes are not held off.
            lock (logFileLock)
            {
                string result = string.Empty;

                if (File.Exists(LogFileName))
                {
                    // Keep a maximum of MaxLogFileLines error lines in the log file
                    StringBuilder errorData = new StringBuilder();

                    errorData.Append(message);
                    errorData.AppendLine();
                    errorData.AppendLine("---");
                    errorData.AppendLine();

                    // The newest entry goes first. Old content past 2000 lines is dropped, which
                    // trims the oldest entries.
                    using (StreamReader sr = File.OpenText(LogFileName))
                    {
                        for (int i = 0; i < MaxLogFileLines; i++)
                        {
                            string content = sr.ReadLine();
                            if (content == null)
                                break;
                            errorData.AppendLine(content);
                        }
                    }
                    result = errorData.ToString();
                    // The file is deleted before it is rewritten. If the write then fails, the old
                    // log is lost.
                    File.Delete(LogFileName);
                }
                else
                {
                    result = message;
                }

                using (StreamWriter sw = File.CreateText(LogFileName))
                {
                    sw.Write(result);
                }
            }
        }
    }
}
