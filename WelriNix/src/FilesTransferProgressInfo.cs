using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using WelriNix;

namespace WelriNix
{
    /// <summary>
    /// Provides information about the progress of an upload or download operation
    /// </summary>
    /// <remarks>
    /// See the remarks for <see cref="ProgressInfo" /> for important additional details about usage of progress info class.
    /// Also, see the remarks for <see cref="FilesTransferProgressInfo.CurrentItem" /> for important information about how to interpret paths
    /// returned by this class and how use this class to build paths to files or folders on the vai server file system
    /// </remarks>
    public class FilesTransferProgressInfo : ProgressInfo
    {
        private List<string> _processedFolders = new List<string>();
        /// <summary>
        /// Keyed by name, so adding the same file again replaces its entry.
        /// </summary>
        private Dictionary<string, ServerFile> _processedFiles = new Dictionary<string, ServerFile>();
        private List<string> _skippedFolders = new List<string>();
        private List<string> _skippedFiles = new List<string>();

        /// <summary>
        /// Describes the current stage of the transfer (when available). 
        /// </summary>
        /// <remarks>
        /// This value is currently only used for tracking the
        /// different upgrade stages when writing a package to a switch
        /// </remarks>
        public string Stage { get; set; }

        /// <summary>
        /// Gets a collection of folders known to have been created on the sever store during an assert transfer operation
        /// </summary>
        /// <remarks>
        /// Folders are returned from this collection in the order in which they were processed
        /// </remarks>
        public ReadOnlyCollection<string> ProcessedFolders
        {
            get
            {
                return new ReadOnlyCollection<string>(_processedFolders);
            }
        }

        /// <summary>
        /// Gets a collection of the files known to have been transfered during asset transfer
        /// </summary>
        /// <remarks>
        /// Callers should inspect the <see cref="ServerFile" /> class for details on what information about each file
        /// is available. The availability of some of these information items is dependent upon whether the 
        /// information was available for the files at the time that the collection is accessed: for example
        /// the LastModified UTC time will not be available for files that are still in the process of being transferred
        /// when this property is evaluated, but would became available later in the transfer operation after
        /// the file transfer completes and meta-data has been queried.
        /// </remarks>
        public IList<ServerFile> ProcessedFiles
        {
            get
            {
                // Returns a copy of the files, so later additions don't appear in it; the order is
                // the dictionary's order.
                return _processedFiles.Values.ToArray();
            }
        }

        /// <summary>
        /// Gets a collection of items known to have been skipped during asset transfer operation because of
        /// some error condition when attempting to process them
        /// </summary>
        /// <remarks>
        /// Items are returned from this collection in the order in which they were processed
        /// </remarks>
        public ReadOnlyCollection<string> SkippedFolders
        {
            get
            {
                return new ReadOnlyCollection<string>(_skippedFolders);
            }
        }

        /// <summary>
        /// Gets a collection of files known to have been skipped during asset transfer operation because of
        /// some error condition when attempting to process them
        /// </summary>
        /// <remarks>
        /// Items are returned from this collection in the order in which they were processed
        /// </remarks>
        public ReadOnlyCollection<string> SkippedFiles
        {
            get
            {
                return new ReadOnlyCollection<string>(_skippedFiles);
            }
        }

        /// <summary>
        /// Adds a known successfully processed folder to the list of successfully processed folders in this progress info event
        /// </summary>
        /// <param name="name"></param>
        public void AddProcessedFolder(string name)
        {
            _processedFolders.Add(name);
        }

        /// <summary>
        /// Adds a known successfully processed file to the list of successfully processed files in this progress info event
        /// </summary>
        /// <param name="name"></param>
        public void AddProcessedFile(string name)
        {
            _processedFiles[name] = new ServerFile() { Name = name};
        }

        /// <summary>
        /// Adds a known successfully processed file to the list of successfully processed files in this progress info event
        /// and assigns metadata to it
        /// </summary>
        /// <param name="name"></param>
        public void AddProcessedFile(string name, DateTime lastModifiedUtc, long size)
        {
            _processedFiles[name] = new ServerFile { Name = name, LastModifiedUtc = lastModifiedUtc, Size = size };
        }
        /// <summary>
        /// Adds a folder to the list of items that are known to have been skipped during processing
        /// </summary>
        /// <param name="name"></param>
        public void AddSkippedFolder(string name)
        {
            _skippedFolders.Add(name);
        }

        /// <summary>
        /// Adds a file to the list of items that are known to have been skipped during processing
        /// </summary>
        /// <param name="name"></param>
        public void AddSkippedFile(string name)
        {
            _skippedFiles.Add(name);
        }

        /// <summary>
        /// Clears any items from the processed items lists that have been built up as a result of previously
        /// raised progress info objects
        /// </summary>
        public void ClearProcessedItems()
        {
            // The skipped lists are kept, so skipped items build up across calls while processed
            // items start again.
            _processedFiles.Clear();
            _processedFolders.Clear();
        }

        /// <summary>
        /// Moves the most recent processed folder to the skipped list; does nothing when the list
        /// is empty.
        /// </summary>
        internal void UndoLastProcessedFolder()
        {
            int count = _processedFolders.Count;

            if (count > 0)
            {
                string currentFolder = _processedFolders[count - 1];
                _processedFolders.RemoveAt(count - 1);
                _skippedFolders.Add(currentFolder);
            }
        }

        public void SummarizeRemainingFolderItems(string directory, string targetDirectory)
        {
             // The directory is passed twice, as the folder being scanned and as the root of the
             // scan.
             Utilities.GetRemainingFolderItems(directory, directory, targetDirectory, _processedFiles, _skippedFiles, _processedFolders, _skippedFolders);
        }

        /// <summary>
        /// Returns a report detailing the number of steps processed as a percentage
        /// of all steps, the item currently being operated on and     
        /// </summary>
        /// <returns></returns>
        public string DescribeCurrent()
        {
            StringBuilder result = new StringBuilder();

            result.AppendLine($"PercentTotal: {PercentTotal}");

            if (!string.IsNullOrEmpty(Stage))
            {
                // Is appended after the PercentTotal line without a line break, so the stage
                // appears on the same line as the current item.
                result.Append($" Stage: {Stage} ");
            }

            result.AppendLine($"Current item ({_processedFiles.Count} files so far): {CurrentItem}");

            return result.ToString();
        }

        public string Describe(bool summaryOnly)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine($"PercentTotal: {PercentTotal}");

            if (!string.IsNullOrEmpty(Stage))
            {
                sb.AppendLine($"Stage: {Stage}");
            }

            if (!summaryOnly)
            {
                sb.AppendLine($"Current: {CurrentItem}");
            }

            DescribeList(sb, "Processed Folders", _processedFolders);
            DescribeList(sb, "Processed Files", _processedFiles);

            // Skipped sections appear only when they hold items, while the processed sections are
            // always written, even with a count of zero.
            if (_skippedFiles.Count > 0)
            {
                DescribeList(sb, "Not Processed Files", _skippedFiles);
            }

            if (_skippedFolders.Count > 0)
            {
                DescribeList(sb, "Not Processed Folders", _skippedFolders);
            }

            return sb.ToString();
        }

        private static void DescribeList(StringBuilder sb, string header, IList<string> values)
        {
            sb.AppendLine($" {header}: {values.Count}");
            foreach (string val in values)
            {
                sb.AppendLine(" " + val);
            }
        }

        private static void DescribeList(StringBuilder sb, string header, Dictionary<string, ServerFile> values)
        {
            sb.AppendLine($" {header}: {values.Count}");
            foreach (string val in values.Keys)
            {
                sb.AppendLine(" " + val);
            }
        }
    }
}
