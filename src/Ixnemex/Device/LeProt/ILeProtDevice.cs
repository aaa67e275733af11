using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Ixnemex.Device.LeProt
{
    /// <summary>
    /// File access on a LeProt device by device paths ("/dir/name").
    /// </summary>
    public interface ILeProtDevice
    {
        /// <summary>
        /// True when the whole file reached the stream.
        /// </summary>
        bool DownloadFile(string fileName, Stream stream, IProgress<int> progress, CancellationToken token);

        /// <summary>
        /// The names of the files in the directory, or null on failure.
        /// </summary>
        List<string> ListFiles(string devicePath, IProgress<int> progress, CancellationToken token);

        /// <summary>
        /// The size of the file in bytes.
        /// </summary>
        uint DownloadFileInfo(string fileName);

        /// <summary>
        /// Like DownloadFile, with the file streamed in parts of at most maxStreamSize bytes.
        /// </summary>
        bool DownloadFileStream(string fileName, Stream stream, ushort maxStreamSize, IProgress<int> progress, CancellationToken token);
    }
}
