/*
 * Samples named device parameters on a timer and appends each sample as a timestamped row to a CSV
 * file. The constructor validates settings and resolves the file path. Start writes the headers
 * and arms a one-shot timer. Each callback writes one row and re-arms the timer for the next slot.
 * Slots are counted from a fixed start tick, so delays do not accumulate.
 */
using ObbeNia.IO;
using ObbeNia.Utilities;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ObbeNia.LeProt
{
    public class LeProtLog
    {
        public bool IsLogging => _logTimer != null;

        public string Separator
        {
            get => _logFile.Separator;
            set
            {
                if (IsLogging)
                {
                    throw new CommunicationException("Separator can not be changed while running.");
                }
                _logFile.Separator = value;
            }
        }

        public string[] Headers { get; set; }

        /// <summary>
        /// Ticks are 100-nanosecond units, so dividing by 10000 yields milliseconds.
        /// </summary>
        private long CurrentTicksMs => DateTime.Now.Ticks / 10000L;

        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        private readonly LeProtDevice _device;
        private readonly string[] _parameters;
        private readonly CsvFile _logFile;
        private Timer _logTimer;
        private readonly int _intervalMs;
        private long _startTick;
        private int _callbackCount;
        private readonly bool _logEmptyLines;

        public LeProtLog(LeProtDevice device, string fileName, int intervalMs, bool logEmptyLines, params string[] parameters)
        {
            if (intervalMs < 100)
            {
                throw new CommunicationException("Invalid interval (minimum is 100 milliseconds).");
            }
            if (device == null)
            {
                throw new CommunicationException("Device cannot be null.");
            }

            if (string.IsNullOrEmpty(fileName))
            {
                fileName = "LeProtLog.csv";
            }

            // Relative names are placed in the logs folder, and the extension check ignores case.
            if (!FileUtility.IsPathRooted(fileName))
            {
                fileName = FileUtility.Combine(Folder.Logs, fileName);
            }
            if (!fileName.ToLower().EndsWith(".csv"))
            {
                fileName += ".csv";
            }

            _logEmptyLines = logEmptyLines;
            _device = device;
            _intervalMs = intervalMs;
            _parameters = parameters;
            _logFile = new CsvFile(fileName);
        }

        public void Start()
        {
            // Columns are the time stamp followed by one column per parameter name.
            List<string> headerRow = new List<string>();
            headerRow.Add("Time Stamp");
            headerRow.AddRange(_parameters);
            _logFile.Open(Headers, headerRow.ToArray());

            _callbackCount = 0;
            _startTick = CurrentTicksMs;
            // Aligns the first sample to the half-second: if the start tick ends in 345 ms, the
            // delay is 1155 ms and the first sample lands on 500 ms of the next second.
            int millisecondsUntilMid = 1500 - (int)(_startTick % 1000);
            _startTick += millisecondsUntilMid;
            // A period of Timeout.Infinite makes the timer one-shot, so the next callback is
            // scheduled only when the current one re-arms it.
            _logTimer = new Timer(LogTimerCallback, null, millisecondsUntilMid, Timeout.Infinite);
        }

        public void Stop()
        {
            if (_logTimer != null)
            {
                _logTimer.Dispose();
            }
            _logTimer = null;
            _logFile.Close();
        }

        private void LogTimerCallback(object stateInfo)
        {
            try
            {
                List<string> list = new List<string>();
                list.Add(DateTime.Now.ToString(DateTimeFormat));
                try
                {
                    if (_device.IsConnected)
                    {
                        list.AddRange(_device.ReadValuesAsString(_parameters, false));
                    }
                    else if (_logEmptyLines)
                    {
                        // While disconnected, a row holds only the time stamp unless empty cells
                        // are requested.
                        for (int i = 0; i < _parameters.Length; i++)
                        {
                            list.Add(string.Empty);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A read failure is reported, but the row is still written with whatever was
                    // collected.
                    Error.Instance.Report(string.Format("Unable to append line to log file ({0})", ex.Message), Environment.StackTrace);
                }
                _logFile.AppendLine(list.ToArray());

                _callbackCount++;
                // The next target is start plus count times interval. With an interval of 1000 and
                // a count of 3, the target is start plus 3000. A late callback clamps to zero and
                // fires at once.
                int delayMs = (int)Math.Max(0, _startTick + (long)_callbackCount * _intervalMs - CurrentTicksMs);
                _logTimer.Change(delayMs, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                // Any exception here skips the re-arm, so no further samples are taken.
                Error.Instance.Report(ex);
            }
        }
    }
}
