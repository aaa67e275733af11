/*
 * Wraps common file and path calls so that they report exceptions rather than throw them. Each
 * method catches exceptions from the call it wraps, passes them to Error.Instance.Report and
 * returns a fallback: false for the checks, an empty string for most path functions, and the
 * unchanged second path for GetRelativePath. So without that report, a failure looks the same to
 * callers as a real false or empty result.
 */
namespace ObbeNia.Utilities
{
    using System;
    using System.IO;

    public static class FileUtility
    {
        public static bool Exist(string path)
        {
            bool result = false;

            try
            {
                result = File.Exists(path);
            }
            catch (Exception e)
            {
                Error.Instance.Report(e);
            }

            return result;
        }

        /// <summary>
        /// Returns true whenever File.Delete returns, and that includes a path with no file, since
        /// File.Delete does not throw for a missing file.
        /// </summary>
        public static bool Delete(string path)
        {
            bool result = false;

            try
            {
                File.Delete(path);
                result = true;
            }
            catch (Exception e)
            {
                Error.Instance.Report(e);
            }

            return result;
        }

        public static string GetFileName(string path)
        {
            string fileName = string.Empty;

            // Null or empty input returns an empty string without calling Path.GetFileName.
            if(!String.IsNullOrEmpty(path))
            {
                try
                {
                    fileName = System.IO.Path.GetFileName(path);
                }
                catch (Exception e)
                {
                    Error.Instance.Report(e);
                }
            }
            return fileName;
        }

        public static string GetFolder(string path)
        {
            string folderName = string.Empty;
            try
            {
                // Path.GetDirectoryName returns null for a root or null path, so this can return
                // null rather than an empty string.
                folderName = System.IO.Path.GetDirectoryName(path);               
            }
            catch (Exception e)
            {
                Error.Instance.Report(e);
            }

            return folderName;
        }

        public static string Combine(string path1, string path2)
        {
            string resultPath = string.Empty;
            try
            {
                // Path.Combine throws for a null argument, and in that case an empty string is
                // returned.
                resultPath = System.IO.Path.Combine(path1, path2);
            }
            catch (Exception e)
            {
                Error.Instance.Report(e);
            }

            return resultPath;
        }

        public static bool IsPathRooted(string path)
        {
            bool result = false;

            try
            {
                result = System.IO.Path.IsPathRooted(path);
            }
            catch (Exception e)
            {
                Error.Instance.Report(e);
            }

            return result;
        }

        public static string GetRelativePath(string path1, string path2)
        {
            // Starts as path2, so any failure returns the destination path unchanged.
            string result = path2;
            try
            {
                // Both paths must be absolute; a relative one makes the Uri constructor throw, and
                // the fallback applies.
                Uri basePath = new Uri(path1);
                Uri destPath = new Uri(path2);
                // MakeRelativeUri escapes characters such as spaces, so they are unescaped again
                // before the separators are converted.
                result = Uri.UnescapeDataString(basePath.MakeRelativeUri(destPath).ToString());
                result = result.Replace('/', System.IO.Path.DirectorySeparatorChar);

                string name = System.IO.Path.GetFileName(path1);
                // MakeRelativeUri keeps the last segment of path1 when that segment has no
                // trailing separator, so that leading "name" and separator prefix is removed here.
                if (!string.IsNullOrEmpty(name) && result.StartsWith(string.Format("{0}{1}", name, System.IO.Path.DirectorySeparatorChar)))
                {
                    // Example on Windows: base C:\a\b and destination C:\a\b\c.txt give b/c.txt,
                    // then b\c.txt, and this step leaves c.txt.
                    result = result.Substring(name.Length + 1);
                }
            }
            catch (Exception e)
            {
                Error.Instance.Report(e);
            }

            return result;
        }

        public static bool EnsureFolderExist(string folder)
        {
            // Directory.Exists returns false rather than throwing on a bad path, so only the
            // creation needs the try.
            bool result = Directory.Exists(folder);
            if(!result)
            {
                try
                {
                    // Also creates any missing parent folders.
                    Directory.CreateDirectory (folder);
                    result = true;
                }
                catch (Exception exp)
                {
                    Error.Instance.Report (exp);
                    result = false;
                }
            }
            return result;
        }
    }
}
