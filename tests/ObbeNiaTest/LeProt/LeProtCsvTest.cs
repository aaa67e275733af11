using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ObbeNia.LeProt;
using ObbeNia.MiroTra;
using Xunit;

namespace ObbeNiaTest.LeProt
{
    public class LeProtCsvTest
    {
        [Fact]
        public void TheSnapshotHoldsTheStandInsValues()
        {
            using var session = new LeProtSession(IxnemexInfoDefs.SoftFeatures.None);
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                session.Device.CreateSnapshot(path);

                // Time stamp, id, type, format, number, text, bytes.
                var rows = File.ReadAllLines(path).Skip(1).Select(l => l.Split(';')).ToDictionary(c => c[1]);
                // The raw bytes D7-00 are the little-endian short 215, shown as 21.5.
                Assert.Equal(new[] { "Short", "21.5", "D7-00" }, new[] { rows["Ctrl.Temp"][2], rows["Ctrl.Temp"][5], rows["Ctrl.Temp"][6] });
                Assert.Equal("On", rows["Ctrl.Pump"][5]);
                Assert.Equal("Pump A", rows["Info.Label"][5]);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void TheLogWritesARowOfTheChosenValuesEveryInterval()
        {
            using var session = new LeProtSession(IxnemexInfoDefs.SoftFeatures.None);

            var rows = Log(session.Device, "Ctrl.Temp", "Info.Label");

            Assert.Equal("Time Stamp;Ctrl.Temp;Info.Label", rows[0]);
            // Each row holds the time stamp, then the values in the order of ids.
            Assert.All(rows.Skip(1), r => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d;21\.5;Pump A$", r));
        }

        [Fact]
        public void TheLogOfAnIdTheDeviceDoesNotHaveStillWritesTimeStampedRows()
        {
            using var session = new LeProtSession(IxnemexInfoDefs.SoftFeatures.None);

            var rows = Log(session.Device, "Ctrl.Missing");

            // An unknown id does not stop the log. Its rows carry only the time stamp, with no
            // empty column.
            Assert.All(rows.Skip(1), r => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", r));
        }

        /// <summary>
        /// The lines of a 100 ms log once it holds three rows.
        /// </summary>
        private static List<string> Log(LeProtDevice device, params string[] ids)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            var log = new LeProtLog(device, path, 100, false, ids);
            var lines = new List<string>();
            try
            {
                log.Start();
                // The loop waits up to 100 × 100 ms for the header and three rows.
                for (var wait = 0; lines.Count < 4 && wait < 100; wait++)
                {
                    Thread.Sleep(100);
                    // FileShare.ReadWrite is needed because the log still holds the file open for
                    // writing.
                    using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                    // RemoveEmptyEntries keeps the trailing line end from adding an empty row.
                    lines = reader.ReadToEnd().Split("\r\n", StringSplitOptions.RemoveEmptyEntries).ToList();
                }
            }
            finally
            {
                // The log is stopped before its file is deleted.
                log.Stop();
                File.Delete(path);
            }

            Assert.True(lines.Count >= 4);
            return lines;
        }
    }
}
