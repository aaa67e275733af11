using System.IO;
using ObbeNia.Utilities;
using Xunit;

namespace ObbeNiaTest
{
    public class FileUtilityTest
    {
        [Fact]
        public void RelativePathLeavesOutTheBaseFolderName()
        {
            // Taking the root from the temp path keeps the base path absolute on every platform.
            var root = Path.GetPathRoot(Path.GetTempPath());
            var basePath = Path.Combine(root, "srv", "drives");

            Assert.Equal(Path.Combine("fc7", "params.xml"), FileUtility.GetRelativePath(basePath, Path.Combine(basePath, "fc7", "params.xml")));
            // A later segment with the same name as the base folder is kept.
            Assert.Equal(Path.Combine("fc7", "drives", "params.xml"), FileUtility.GetRelativePath(basePath, Path.Combine(basePath, "fc7", "drives", "params.xml")));
        }
    }
}
