using System;

namespace CydaFen
{
    /// <summary>
    /// Progress of a manifest generation: the message to show, the total number of files and the
    /// index of the file just listed.
    /// </summary>
    public class UpdateProgressEventArgs : EventArgs
    {
        public string message;
        public int fileCount;
        public int fileIndex;
    }
}
