using System;
using System.IO;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.InteractiveLogger
{
    /// <summary>
    /// Write Log-entries to text file
    /// </summary>
    class FileSink : LogSink
    {
        #region LogSink Members

        /// <summary>
        /// Make an instance of logger sink.
        /// </summary>
        public static LogSink GetInstance()
        {
            // Locking on the type makes concurrent first calls create a single instance; the
            // returned reference is read after the lock.
            lock (typeof(FileSink))
            {
                if (m_instance == null)
                {
                    m_instance = new FileSink();
                }
            }
            return m_instance;
        }

        public string FileName
        {
            set
            {
                // A null value throws here. The new name is used from the next Open or Roll; a
                // stream that is already open keeps writing to the old file.
                m_fileName = value.Trim();
            }
            get
            {
                return m_fileName;
            }
        }

        public override string ToString()
        {
            return "File logger";
        }

        /// <summary>
        /// Open file.
        /// </summary>
        public void Open()
        {
            if (!m_boolOpen)
            {
                try
                {
                    // Check for first time opening this file. If so remember current size, if any...
                    FileInfo fi = new FileInfo(m_fileName);
                    // A missing file leaves the previous count in place, which is 0 after Close or
                    // on first use.
                    if (fi.Exists)
                    {
                        // Capped so the cast cannot overflow; any size this large is over the
                        // limit anyway and leads to truncation.
                        if (fi.Length > int.MaxValue)
                        {
                            m_currentFileSize = int.MaxValue;
                        }
                        else
                        {
                            m_currentFileSize = (int)fi.Length;
                        }
                    }
                    // Below the limit the file is appended to; at or above it, Open(false)
                    // truncates it and resets the count to 0.
                    if (Open(m_currentFileSize < MAX_FILE_SIZE))
                    {
                        m_boolOpen = true;
                    }
                }
                catch
                {
                    // Give up...
                    m_file = null;
                }
            }
        }

        /// <summary>
        /// Close file.
        /// </summary>
        public bool Close()
        {
            if (m_boolOpen)
            {
                // The count is reset so that the next Open reads the size from disk again.
                m_file.Close();
                m_currentFileSize = 0;
                m_boolOpen = false;
                return true;
            }
            else
            {
                return false;
            }
        }

        public void WriteEntry(LogEntry entry)
        {
            if (m_boolOpen)
            {
                byte[] entryBytes = System.Text.Encoding.UTF8.GetBytes(entry.ToString() + "\r\n");
                // The size is counted in UTF-8 bytes, not characters, so non-ASCII text fills the
                // file faster.
                m_currentFileSize += entryBytes.GetLength(0);
                // This is a soft limit: the entry that would cross it goes into the fresh file, so
                // the old file never exceeds MAX_FILE_SIZE.
                if (m_currentFileSize > MAX_FILE_SIZE)
                {
                    // Log rolling time...
                    Roll();
                    // Increase file size after roll as size will increase...
                    if (m_boolOpen)
                    {
                        // Open(false) zeroed the count, so this entry is counted again against the
                        // new file. If reopening failed, the sink stays closed and the entry is
                        // dropped.
                        m_currentFileSize += entryBytes.GetLength(0);
                    }
                }
                if (m_boolOpen)
                {
                    m_file.Write(entryBytes, 0, entryBytes.GetLength(0));
                    // Each entry is flushed so written lines are on disk even if Close is never
                    // called.
                    m_file.Flush();
                }
            }
        }

        public bool IsOpen()
        {
            return m_boolOpen;
        }
        #endregion

        #region Private stuff

        // Filename to write to.
        private string m_fileName = "arkubcf.log";
        // Instance of this logger.
        private static FileSink m_instance;

        /// <summary>
        /// Null after a failed open; it is only used while m_boolOpen is true.
        /// </summary>
        private FileStream m_file;
        // Boolean flag indicating if this object is open.
        private bool m_boolOpen;
        // Keep track of file size. In an embedded environment filling up file system is not wanted.
        private int m_currentFileSize;
        // Define soft limit where log rolling is done.
        private const int MAX_FILE_SIZE = 256 * 252;

        private FileSink()
        {
        }

        /// <summary>
        /// Roll between large file and small file. This logger always logs into a small file 
        /// to conserve system space. 
        /// </summary>
        private void Roll()
        {
            // Close file...
            Close();
            // If there is a rolled file delete it...
            try
            {
                FileInfo fi = new FileInfo(m_fileName + ".rolled");
                if (fi.Exists)
                {
                    fi.Delete();
                }
            }
            catch
            {
                // Ignore, keep running even if something goes wrong.
            }
            // Rename current log file into backup file
            FileInfo fidest = new FileInfo(m_fileName);
            if (fidest.Exists)
            {
                try
                {
                    fidest.MoveTo(m_fileName + ".rolled");
                }
                catch
                {
                    // Ignore, keep running even if something goes wrong.
                }
            }
            // Re-open file...
            if (Open(false))
            {
                m_boolOpen = true;
            }
        }

        /// <summary>
        /// Open stream for writing
        /// </summary>
        /// <param name="append">Wheter to append or truncate.</param>
        /// <returns>Return isOpen() flag.</returns>
        private bool Open(bool append)
        {
            // This does not set m_boolOpen; callers set it only when this returns true.
            try
            {
                if (append)
                {
                    // Open for appending...
                    m_file = new FileStream(m_fileName, FileMode.Append, FileAccess.Write, FileShare.Read);
                }
                else
                {
                    // Open or create a new...
                    m_file = new FileStream(m_fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
                    m_currentFileSize = 0;
                }
            }
            catch
            {
                // Give up...
                return false;
            }
            return true;
        }

        #endregion
    }
}
