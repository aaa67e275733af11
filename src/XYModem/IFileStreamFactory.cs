namespace ObbeNia.XYModem
{
    using System.IO;

    /// <summary>
    /// Opens the streams of the files an XModem/YModem transfer reads and writes.
    /// </summary>
    public interface IFileStreamFactory
    {
        /// <summary>
        /// Name of the factory, for logging.
        /// </summary>
        string FactoryName { get; }

        /// <summary>
        /// Opens a stream on a file.
        /// </summary>
        Stream CreateFileStream(string fileName, FileMode fileMode, FileAccess fileAccess);

        /// <summary>
        /// Full name and length of a file, or null if it has none.
        /// </summary>
        FileRecord GetFileRecord(string fileName);
    }
}
