using System.Collections.Generic;
using System.IO;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// File access used for persisting pipes.
    /// </summary>
    public interface IFileHandler
    {
        void Delete(string filePath);
        IEnumerable<string> GetFiles(string path, string pattern);
        /// <summary>
        /// The caller owns the returned stream and must dispose it to release the file.
        /// </summary>
        FileStream Open(string filePath, FileMode mode, FileAccess access, FileShare share);
    }
}
