using System.IO;

namespace ObbeNia.XYModem
{
  /// <summary>
  /// A simple POCO file record
  /// </summary>
  public class FileRecord
  {
    /// <summary>
    /// File name.
    /// </summary>
    public string FullName { get; set; }

    /// <summary>
    /// Length of file.
    /// </summary>
    public long Length { get; set; }

    /// <summary>
    /// Name of file.
    /// </summary>
    public string Name => Path.GetFileName(FullName);

    /// <summary>
    /// Initializes a new instance of the <see cref="FileRecord"/> class.
    /// </summary>
    /// <param name="fullName"></param>
    /// <param name="length"></param>
    public FileRecord(string fullName, long length)
    {
      // Length is stored as given and not checked against the file on disk.
      FullName = fullName;
      Length = length;
    }
  }
}
