using System.Collections.Generic;
using System.IO;


namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// File system implementation of the filehandler.
    /// </summary>
    public class FileHandler : IFileHandler
    {

        /// <summary>
        /// This implementation simply deletes the file.
        /// </summary>
        /// <param name="filePath"></param>
        public void Delete(string filePath)
        {
            // File.Delete does not throw if the file is already gone.
            File.Delete(filePath);
        }

        /// <summary>
        /// Returns full paths, not bare file names, filtered by the wildcard pattern.
        /// </summary>
        public IEnumerable<string> GetFiles(string path, string pattern)
        {
            return Directory.GetFiles(path, pattern);
        }

        /// <summary>
        /// Directory.GetFiles(fullPath)
        /// </summary>
        /// <param name="path"></param>
        /// <returns>The file names</returns>
        public IEnumerable<string> GetFiles(string path)
        {
            return Directory.GetFiles(path);
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        public FileStream Open(string filePath, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream(filePath, mode, access, share);
        }
    }
}
