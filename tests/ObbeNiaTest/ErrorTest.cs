using System;
using System.IO;
using ObbeNia;
using Xunit;

namespace ObbeNiaTest
{
    /// <summary>
    /// Runs alone: other tests' reports rewrite the same log file.
    /// </summary>
    [CollectionDefinition(nameof(ErrorTest), DisableParallelization = true)]
    [Collection(nameof(ErrorTest))]
    public class ErrorTest
    {
        [Fact]
        public void ReportWritesTheNewestEntryFirstUnderTheWorkFolder()
        {
            // The GUIDs keep text left over from earlier runs from satisfying the order check.
            var first = "first " + Guid.NewGuid();
            var second = "second " + Guid.NewGuid();

            Error.Instance.Report(first, null);
            // One report is a message with null and the other an exception; both forms must reach
            // the file.
            Error.Instance.Report(new InvalidOperationException(second));

            var logFileName = Error.Instance.LogFileName;
            Assert.EndsWith(Path.Combine("Ixnemex", "Communication", "ObbeNia.txt"), logFileName);
            Assert.Equal("Communication", Path.GetFileName(Path.GetDirectoryName(logFileName)));
            var text = File.ReadAllText(logFileName);
            // Newest first: the second entry must come before the first.
            Assert.True(text.IndexOf(second) >= 0 && text.IndexOf(second) < text.IndexOf(first));
        }
    }
}
