using System.IO;
using ObbeNia.IO;
using Xunit;

namespace ObbeNiaTest
{
    public class CsvFileTest
    {
        [Fact]
        public void WritesHeaderRowsColumnsAndLines()
        {
            var fileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".csv");
            // The old content shows that Open replaces the file rather than appending to it.
            File.WriteAllText(fileName, "old content");
            var file = new CsvFile(fileName);

            file.Open(new[] { "Device 1" }, new[] { "Time", "Value" });
            file.AppendLine("12:00", "1.5");
            file.Close();

            // The first-row lines end in Environment.NewLine, while the column row and data lines
            // always end in "\r\n", with fields split by ';'.
            Assert.Equal("Device 1" + System.Environment.NewLine + "Time;Value\r\n12:00;1.5\r\n", File.ReadAllText(fileName));
            File.Delete(fileName);
        }
    }
}
