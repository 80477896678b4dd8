using System;

namespace WelriNix
{
    /// <summary>
    /// Describes a file that exists (or has existed in the past) in the server file system
    /// </summary>
    public class ServerFile
    {
        /// <summary>
        /// Gets the name relative to the current directory
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// Gets the size of the file on the server when it was last computed
        /// </summary>
        public long Size { get; internal set; }

        /// <summary>
        /// Gets the last modified time of the file on the server when it was last computed, expressed in UTC
        /// </summary>
        public DateTime LastModifiedUtc { get; internal set; }

        /// <summary>
        /// Generates a string suitable for display in the UI containing the file name and file size
        /// </summary>
        public string DisplayName
        {
            get
            {
                // For example, a file "a.log" of 120 bytes displays as "a.log (120 bytes)".
                return $"{Name} ({Size} bytes)";
            }
        }
    }
}
