/*
 * Writes character-separated text rows to one file. Open deletes any existing file at the path and
 * writes optional free-text header lines plus one header row. It then keeps an append writer open,
 * and AppendLine adds data rows through it until Close releases it. A failure in Open is reported
 * and rethrown as CommunicationException, while a failure in AppendLine is reported and swallowed.
 */
using ObbeNia.Utilities;
using System;
using System.IO;
using System.Text;

namespace ObbeNia.IO
{
    /// <summary>
    /// This class contains methods for writing logs to a file.
    /// </summary>
    public class CsvFile
    {
        /// <summary>
        /// Used until Separator is changed; a change takes effect for rows written afterwards, so
        /// it should be set before Open to keep the header and data rows consistent.
        /// </summary>
        const string DefaultSeparator = ";";

        readonly string _fileName;
        internal string Separator { get; set; }
        public CsvFile(string fileName)
        {
            _fileName = fileName;
            Separator = DefaultSeparator;
        }

        StreamWriter _logWriter;

        public void Open(string[] headers, string[] headerColumns)
        {
            // Releases any writer from an earlier Open first, so the old handle is gone before the
            // file is deleted and recreated.
            Close();

            if (FileUtility.Exist(_fileName))
                FileUtility.Delete(_fileName);

            try
            {
                // This creating writer is disposed before AppendText reopens the same path, so the
                // two writers never hold the file at the same time.
                using (var stream = File.CreateText(_fileName))
                {
                    if (headers != null)
                    {
                        foreach (var header in headers)
                            stream.WriteLine(header);
                    }
                    stream.Write(CreateLine(headerColumns));
                }
                _logWriter = File.AppendText(_fileName);
                // With AutoFlush each row reaches the file as soon as it is written, rather than
                // only when Close flushes.
                _logWriter.AutoFlush = true;
            }
            catch (Exception ex)
            {
                var msg = new StringBuilder();
                msg.Append("The log file ");
                msg.Append(_fileName);
                msg.Append(" could not be created.");
                msg.AppendLine();
                msg.AppendLine(ex.Message);
                Error.Instance.Report(msg.ToString(), Environment.StackTrace);
                // A null headerColumns also ends here, because CreateLine throws on a null array
                // inside the try.
                throw new CommunicationException(msg.ToString());
            }
        }
        public void AppendLine(params string[] dataColumns)
        {
            // Before Open, after Close, or after a failed Open, rows are silently dropped.
            if (_logWriter != null)
            {
                try
                {
                    _logWriter.Write(CreateLine(dataColumns));
                }
                catch (Exception ex)
                {
                    Error.Instance.Report(ex);
                }
            }
        }

        public void Close()
        {
            if (_logWriter != null)
            {
                try
                {
                    _logWriter.Flush();
                    _logWriter.Close();
                    _logWriter = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// Creates a csv string from the columns.  Appends the line separator.
        /// </summary>
        /// <param name="columns">Array of columns to join.</param>
        string CreateLine(string[] columns)
        {
            var sb = new StringBuilder();
            // For {"a", "b", "c"} this yields "a;b;c\r\n". An empty array yields just "\r\n", and
            // a null element adds nothing between its separators.
            for (int i = 0; i < columns.Length; i++)
            {
                var column = columns[i];
                sb.Append(column);
                if (i < columns.Length - 1)
                    sb.Append(Separator);
            }
            sb.Append("\r\n");
            return sb.ToString();
        }
    }
}
