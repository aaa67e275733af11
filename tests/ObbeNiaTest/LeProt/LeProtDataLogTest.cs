/*
 * Checks that a datalog download writes a 32-byte ASCII header and then every record the stub
 * holds, in order. It also checks that a GenericLogSpec with section range 1 to 1 keeps only the
 * records whose byte 4 is 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ObbeNia.LeProt;
using ObbeNia.MiroTra;
using Xunit;

namespace ObbeNiaTest.LeProt
{
    public class LeProtDataLogTest
    {
        [Fact]
        public void TheDataLogHoldsTheStandInsRecordsAfterTheHeaderAndASpecNarrowsThem()
        {
            using var session = new LeProtSession(IxnemexInfoDefs.SoftFeatures.FullBuffer | IxnemexInfoDefs.SoftFeatures.Datalog);
            var records = session.Stub.DataLog.Records;
            // A fresh GUID name keeps parallel runs apart, and the finally block removes the file
            // even when an assertion fails.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
            try
            {
                // 40 records of 8 bytes come in two batches.
                session.Device.DownloadDataLog(path, CancellationToken.None);
                var log = File.ReadAllBytes(path);
                Assert.StartsWith("Datalog extracted on ", Encoding.ASCII.GetString(log, 0, 32));
                Assert.Equal(records.SelectMany(r => r), log.Skip(32));

                // This second download overwrites the same path; the filter r[4] == 1 below
                // mirrors the section range 1 to 1.
                session.Device.DownloadDataLog(path, CancellationToken.None, new GenericLogSpec { ucSectionFrom = 1, ucSectionTo = 1 });
                Assert.Equal(records.Where(r => r[4] == 1).SelectMany(r => r), File.ReadAllBytes(path).Skip(32));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
