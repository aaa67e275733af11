using System;
using System.IO;
using System.Security;
using ObbeNia.Utilities;
using System.Threading;

namespace ObbeNia
{
    public class Folder
    {
        /// <summary>
        /// Gets the directory name of the directory containing the data files needed by the program.
        /// e.g. C:\Users\{your_username}\Documents\Ixnemex\Communication\Data
        /// </summary>
        public static string Data
        {
            get
            {
                string path = FileUtility.Combine(Folder.WorkFolder, "Data");
                FileUtility.EnsureFolderExist(path);
                return path;
            }
        }

        /// <summary>
        /// Gets the directory name of the directory containing the logs.
        /// e.g. C:\Users\{your_username}\Documents\Ixnemex\Communication\Logs
        /// </summary>
        public static string Logs
        {
            get
            {
                string path = FileUtility.Combine(WorkFolder, "Logs");
                FileUtility.EnsureFolderExist(path);
                return path;
            }
        }

        /// <summary>
        /// Gets the directory name of the directory containing the device snapshots created by this software.
        /// e.g. C:\Users\{your_username}\Documents\Ixnemex\Communication\Snapshots
        /// </summary>
        public static string Snapshots
        {
            get
            {
                string path = FileUtility.Combine(WorkFolder, "Snapshots");
                FileUtility.EnsureFolderExist(path);
                return path;
            }
        }

        public static bool IsDirectoryWritable(string dirPath, bool throwIfFails = false)
        {
            try
            {
                // Use CreateDirectory instead of using EnsureFolderExist only when not created, as it throws an exception and
                // we wants it to be silent
                if (!Directory.Exists(dirPath))
                {
                    // CreateDirectory is used directly here so a failure ends up in the silent
                    // catch below.
                    Directory.CreateDirectory(dirPath);
                    
                    // Observed race condition with network drive, and this fixed it 
                    while (!Directory.Exists(dirPath))
                        Thread.Sleep (10);
                }

                // A throwaway file, deleted when it is closed, proves that writing works, not just
                // that the folder exists.
                using (var fs = File.Create(Path.Combine(dirPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch
            {
                // By default every failure, whatever its cause, just gives false.
                if (throwIfFails)
                    throw;
                return false;
            }
        }

        /// <summary>
        ///     Gets the global working path under the folder for the specific user. The path is:
        /// 
        ///     C:/Users/{your_username}/Documents/Ixnemex/Communication
        /// </summary>
        public static string WorkFolder
        {
            // Each read checks writability again, which can create folders and temporary files.
            // Cache the result if this is called often.
            get
            {
                // This path is actively supported to Windows, Linux, OS X, iPad or Android.
                string path = FileUtility.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Path.Combine("Ixnemex", "Communication"));

                // Check if the directory exists and is write-accessible.
                // If it is not, we'll check the Common Application Data directory (WINDIR usually for Windows)
                // If that is also unwriteable, we'll use the TEMP directory
                if (!IsDirectoryWritable(path))
                {
                    path = FileUtility.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.Combine("Ixnemex", "Communication"));
                    if (!IsDirectoryWritable(path))
                    {
                        path = FileUtility.Combine(Path.GetTempPath(), Path.Combine("Ixnemex", "Communication"));
                    }
                }

                FileUtility.EnsureFolderExist(path);
                return path;
            }
        }
    }
}
