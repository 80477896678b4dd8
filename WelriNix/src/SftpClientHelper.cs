/*
 * Tracks the progress and outcome of SFTP transfers, and provides local file-system, zip,
 * wildcard, prompt-matching and console tracing helpers for them. An SftpOperationState is built
 * from stages, either with explicit percentage fractions that sum to 100 or with value caps from
 * which the fractions are derived. Update calls then turn a stage and a raw value into an overall
 * percentage stored in ProgressInfo. CompleteOperation or SetStatus records the outcome in a
 * VerboseCompletionStatus that the public status and message properties read back. Utilities walks
 * local directories, skipping reparse points and system folders and ignoring I/O errors, to total
 * sizes, list relative paths and split files into processed and remaining sets keyed by remote
 * path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace WelriNix
{
    public enum SftpOperation
    {
        None,
        UploadFile,
        UploadFolder,
        DownloadFile,
        DownloadFolder
    }

    /// <summary>
    /// ValueCap is the raw progress value at which a stage is complete. OperationFraction is the
    /// stage's share of the overall 100 percent. Name is copied to ProgressInfo.Stage while that
    /// stage is reported.
    /// </summary>
    public class OperationStage
    {
        public string Name { get; set; }
        public long ValueCap { get; set; }
        public long OperationFraction { get; set; }
    }

    public class SftpOperationState
    {
        /// <summary>
        /// Holds the status, cause item and exception details that the properties and
        /// CompleteOperation overloads below read and write.
        /// </summary>
        private VerboseCompletionStatus _verboseCompletionStatus = new VerboseCompletionStatus();

        public SftpOperation Operation { get; private set; }
        public CompletionStatus CompletionStatus
        {
            get
            {
                return _verboseCompletionStatus.CompletionStatus;
            }
            internal set
            {
                _verboseCompletionStatus.CompletionStatus = value;
            }
        }
        public string CompletionMessage
        {
            get
            {
                return _verboseCompletionStatus.GetCompletionMessage();
            }
        }
        public string ErrorCauseItem
        {
            get
            {
                return _verboseCompletionStatus.ErrorCauseItem;
            }
            internal set
            {
                _verboseCompletionStatus.ErrorCauseItem = value;
            }
        }
        public FilesTransferProgressInfo ProgressInfo { get; private set; } = new FilesTransferProgressInfo();
        private OperationStage[] Stages { get; set; }
        public int NumberOfStages
        {
            // A state built from a status alone has no stage array, yet still reports one stage.
            get { return Stages != null ? Stages.Length : 1; }
        }
        public bool IsOkay
        {
            get { return CompletionStatus == CompletionStatus.Okay; }
        }
        public bool IsCanceled
        {
            get { return CompletionStatus == CompletionStatus.Canceled; }
        }

        public SftpOperationState(SftpOperation operation, params OperationStage[] stages)
        {
            Operation = operation;
            // A null stage list becomes an empty array, so every later loop can use Stages.Length.
            Stages = stages ?? new OperationStage[] { };
            // If every fraction is zero, fractions are derived from the ValueCaps. If they sum to
            // 100, they are kept as given. Any other sum throws inside FractionsAreExplicit.
            if (!FractionsAreExplicit(stages))
            {
                CalculateStageFractions();
            }
        }

        internal SftpOperationState(params long[] stageProgressCaps)
        {
            // A null cap list gives zero stages. The loop below can rely on NumberOfStages,
            // because Stages is never null here.
            Stages = new OperationStage[stageProgressCaps == null ? 0 : stageProgressCaps.Length];
            for (int i = 0; i < NumberOfStages ; i++)
            {
                Stages[i] = new OperationStage { Name = null, ValueCap = stageProgressCaps[i] };
            }
            CalculateStageFractions();
        }

        /// <summary>
        /// Stages stays null and Operation stays None, so progress for such a state is reported
        /// only as 0 or 100.
        /// </summary>
        public SftpOperationState(CompletionStatus status)
        {
            CompletionStatus = status;
        }

        /// <summary>
        /// Returns true only when the fractions sum to exactly 100, and false when there are no
        /// stages or all fractions are zero. A negative fraction, or any other nonzero sum, throws
        /// ArgumentException.
        /// </summary>
        private static bool FractionsAreExplicit(OperationStage[] stages)
        {
            if (stages == null)
                return false;
            var total = 0L;
            for (int i = 0; i < stages.Length; i++)
            {
                if (stages[i].OperationFraction < 0)
                    throw new ArgumentException("Stage fraction is negative", "stages");
                total += stages[i].OperationFraction;
            }
            if (total != 0L && total != 100)
                throw new ArgumentException("Stage fractions are specified, but total fractions are not 100", "stages");
            return total == 100;
        }

        private void CalculateStageFractions()
        {
            var total = 0L;
            for (int i = 0; i < NumberOfStages; i++)
            {
                total += Stages[i].ValueCap;
            }
            for (int i = 0; i < NumberOfStages; i++)
            {
                // Each share is rounded down by integer division. For example, caps 300 and 100
                // give a total of 400 and fractions 75 and 25. When all caps are zero, every
                // fraction is 0.
                Stages[i].OperationFraction = total == 0 ? 0 : (Stages[i].ValueCap * 100L)/total;
            }
        }

        /// <summary>
        /// Treats the value as progress within the first stage.
        /// </summary>
        internal void Update(long value)
        {
            ProgressInfo.PercentTotal = GetProgressPercent(0, value);
        }

        internal void Update(int stage, long value)
        {
            // The status-only constructor leaves Stages null and a stage list may be empty; a
            // missing stage has no name.
            ProgressInfo.Stage = Stages?.ElementAtOrDefault(stage)?.Name;
            ProgressInfo.PercentTotal = GetProgressPercent(stage, value);
        }

        internal void CompleteOperation(CompletionStatus status)
        {
            this.CompletionStatus = status;
        }

        internal void CompleteOperation()
        {
            CompleteOperation(CompletionStatus.Okay);
        }

        internal void CompleteOperation(Exception exception, string causeItem)
        {
            _verboseCompletionStatus.CompleteOperation(exception, causeItem);
        }

        public void SetStatus(CompletionStatus status)
        {
            CompletionStatus = status;
        }

        /// <summary>
        /// Maps a raw value within a stage to an overall percentage: the sum of the earlier stages'
        /// fractions, plus this stage's fraction scaled by value/cap. That part is capped at the
        /// stage's fraction, and the result is clamped to 0..100.
        /// </summary>
        internal int GetProgressPercent(int stage, long value)
        {
            // With no stages, or with a single stage whose cap is zero, there is nothing to scale
            // by, so any nonzero value counts as complete.
            if (Stages == null || Stages.Length == 0 || (Stages.Length == 1 && Stages[0].ValueCap == 0L))
                return value == 0 ? 0 : 100;

            // Only stages at or beyond the array length are rejected here.
            if (stage >= Stages.Length)
                throw new ArgumentOutOfRangeException("stage", value, string.Format("Operation progress stage is expected to be positive value below {0}", Stages.Length));

            var cap = Stages[stage].ValueCap;
            var percentPreviousStages = 0L;
            if (stage > 0)
            {
                for (int i = 0; i < stage; i++)
                {
                    percentPreviousStages += Stages[i].OperationFraction;
                }
            }

            // Example with fractions 75 and 25 and a stage 1 cap of 100: a value of 50 gives 75 +
            // 50*25/100 = 75 + 12 = 87. A value of 300 is capped at 25, giving 100. A zero cap
            // adds nothing beyond the earlier stages.
            var percent = percentPreviousStages + (cap == 0 ? 0 : (value*Stages[stage].OperationFraction/cap).Clamp(0L, Stages[stage].OperationFraction));
            return (int) percent.Clamp(0L, 100L);
        }

        public void SummarizeRemainingFolderItems(string directory, string targetDirectory)
        {
            ProgressInfo.SummarizeRemainingFolderItems(directory, targetDirectory);
        }

        /// <summary>
        /// Builds a multi-line text with the operation, the status, the message (only when it is
        /// non-null) and the progress details.
        /// </summary>
        public string Describe()
        {
            var text = new StringBuilder();
            text.AppendLine($"Operation: {Operation}");
            text.AppendLine($"CompletionStatus: {CompletionStatus}");
            var completionMessage = CompletionMessage;
            if (completionMessage != null)
                text.AppendLine("CompletionMessage: " + completionMessage);
            text.AppendLine("ProgressInfo: " + ProgressInfo.Describe(true));
            return text.ToString();
        }

        public string GetExceptionsDetails()
        {
            return _verboseCompletionStatus.GetExceptionsDetails(true);
        }

        /// <summary>
        /// Counts calls to IncrementProgressUnbounded, for progress whose total is not known.
        /// </summary>
        private long _unboundedUpdateCount;

        internal void IncrementProgressUnbounded()
        {
            // The post-increment means the first call uses 0, so it reports 0 percent.
            var relCount = _unboundedUpdateCount++;
            // relCount/(relCount+10) approaches 100 percent without reaching it. For example,
            // counts 1, 10 and 90 give 9, 50 and 90 percent after truncation.
            ProgressInfo.PercentTotal = (int)(100.0 * relCount / (relCount + 10));
        }
    }

    public delegate void SftpProgressCallback(FilesTransferProgressInfo progressInfo);
    public delegate void SftpCompletionCallback(SftpOperationState operationState);

    public static class Utilities
    {
        /// <summary>
        /// The environment variable is expanded on every access, in GetProgramDataDirectory.
        /// </summary>
        private const string c_ProgramDataDirectory = @"%ProgramData%\Schneider Electric\ION Setup";

        internal static string TempDirectory => GetProgramDataDirectory("temp");
        internal static string StateDirectory => GetProgramDataDirectory("state");

        /// <summary>
        /// Creates the folder if it does not exist and returns its path. Each read of TempDirectory
        /// or StateDirectory runs this again.
        /// </summary>
        private static string GetProgramDataDirectory(string name)
        {
            var dir = Environment.ExpandEnvironmentVariables(c_ProgramDataDirectory);
            if (!string.IsNullOrEmpty(name))
                dir = Path.Combine(dir, name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static int s_lineNumber;

        /// <summary>
        /// Unless noPrefix is set, prefixes the text with a four-digit running counter and the
        /// local time. The counter advances only for prefixed lines.
        /// </summary>
        internal static void Trace(string text, bool noPrefix = false)
        {
            if (!noPrefix)
            {
                var time = DateTime.Now.ToString("HH:mm:ss.fff");
                text = "[" + s_lineNumber++.ToString("D4") + "]" + time + "> " + text;
            }
            Console.WriteLine(text);
        }

        internal static void TraceColor(string text, ConsoleColor color, bool noPrefix = false)
        {
            // Saves the console colour and puts it back after writing, so the colour change
            // affects only this text.
            var col = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Trace(text, noPrefix);
            Console.ForegroundColor = col;
        }

        internal static void TraceChar(byte value, ConsoleColor color)
        {
            var col = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.Write((char)value);
            Console.ForegroundColor = col;
        }

        internal static void TraceError(string text)
        {
            TraceColor(text, ConsoleColor.Red);
        }

        internal static void TraceSuccess(string text)
        {
            TraceColor(text, ConsoleColor.Green);
        }

        internal static void TraceWarning(string text)
        {
            TraceColor(text, ConsoleColor.Yellow);
        }

        /// <summary>
        /// Extracts the zip into a new folder with a unique name under TempDirectory. extractFolder
        /// is assigned only on success.
        /// </summary>
        internal static bool TryExtractingCompressedFolder(string name, ref string extractFolder)
        {
            if (!File.Exists(name))
                return false;

            var targetPath = Path.Combine(TempDirectory, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(targetPath);

            bool extracted = true;
            try
            {
                System.IO.Compression.ZipFile.ExtractToDirectory(name, targetPath);
                extractFolder = targetPath;
            }
            catch (InvalidDataException)
            {
                // InvalidDataException means the file is not a readable zip, so the empty folder
                // is removed and false is returned. Other exceptions are not caught here.
                extracted = false;
                Directory.Delete(targetPath, true);
            }

            return extracted;
        }

        /// <summary>
        /// Rejects reparse points and system-attributed folders, so the recursive walkers below do
        /// not follow links or descend into system folders.
        /// </summary>
        internal static bool IsNormalDirectory(string directory)
        {
            var info = new DirectoryInfo(directory);
            var attributes = info.Attributes;
            return (attributes & FileAttributes.ReparsePoint) == 0 && (attributes & FileAttributes.System) == 0;
        }

        /// <summary>
        /// Recursively totals file bytes and adds to the caller's running counters, so the caller
        /// must initialize them. When tripSize &gt; 0, each file adds ceil(bytes/tripSize) trips,
        /// and an empty file counts as one trip. With tripSize 1000, sizes 2500, 2000 and 0 add 3,
        /// 2 and 1. Any exception ends the scan of that directory and returns what was counted
        /// there so far.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal static long GetTotalBytes(string directory, ref int numberOfFiles, ref int numberOfFolders, int tripSize, ref int numberOfTrips)
        {
            long total = 0;
            try
            {
                if (IsNormalDirectory(directory))
                {
                    var files = Directory.GetFiles(directory);
                    foreach (var file in files)
                    {
                        var bytes = new FileInfo(file).Length;
                        total += bytes;
                        if (tripSize > 0)
                        {
                            var trips = bytes/tripSize;
                            if (bytes == 0 || bytes%tripSize != 0)
                            {
                                ++trips;
                            }
                            numberOfTrips += (int) trips;
                        }
                        ++numberOfFiles;
                    }
                    var folders = Directory.GetDirectories(directory);
                    foreach (var folder in folders)
                    {
                        total += GetTotalBytes(folder, ref numberOfFiles, ref numberOfFolders, tripSize, ref numberOfTrips);
                        // Each subfolder is counted after its recursion returns, including one
                        // that IsNormalDirectory rejects and that contributes no bytes.
                        ++numberOfFolders;
                    }
                }
            }
            catch (Exception)
            {
           }
            return total;
        }

        /// <summary>
        /// Returns every file below path, relative to path and with platform separators. It is
        /// empty if path cannot be read.
        /// </summary>
        internal static List<string> GetDirectoryFiles(string path)
        {
            var files = new List<string>();
            ListDirectory(files, path, path, true);
            return files;
        }

        /// <summary>
        /// Returns every folder below path, relative to path, with each parent listed before its
        /// children.
        /// </summary>
        internal static List<string> GetDirectoryFolders(string path)
        {
            var folders = new List<string>();
            ListDirectory(folders, path, path, false);
            return folders;
        }

        /// <summary>
        /// Fills list recursively. Files mode adds only files, and folder mode adds only folders,
        /// before descending into each one. Errors are ignored, so an unreadable branch is simply
        /// left out.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static void ListDirectory(List<string> list, string path, string basePath, bool files)
        {
            try
            {
                if (IsNormalDirectory(path))
                {
                    if (files)
                    {
                        var filenames = Directory.GetFiles(path);
                        foreach (var filename in filenames)
                        {
                            list.Add(RemoveBasePath(filename, basePath));
                        }
                    }
                    var folders = Directory.GetDirectories(path);
                    foreach (var folder in folders)
                    {
                        if (!files)
                            list.Add(RemoveBasePath(folder, basePath));
                        ListDirectory(list, folder, basePath, files);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Assumes path starts with basePath followed by one separator character, which is dropped.
        /// </summary>
        private static string RemoveBasePath(string path, string basePath)
        {
            return path.Substring(basePath.Length + 1);
        }

        /// <summary>
        /// Example: 120.Clamp(0, 100) gives 100, and -5 gives 0.
        /// </summary>
        internal static T Clamp<T>(this T val, T min, T max)
            where T : IComparable<T>
        {
            if (val.CompareTo(min) < 0) return min;
            return val.CompareTo(max) > 0 ? max : val;
        }

        /// <summary>
        /// Sorts the local files under directory by whether their remote path is already a key in
        /// processedFiles. Processed files add their local folder to processedFolders. The rest add
        /// their remote path to remainingFiles and their local folder to remainingFolders. A partly
        /// transferred folder can appear in both folder lists. Errors stop the walk of that branch.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal static void GetRemainingFolderItems(string root, string directory, string targetDirectory, Dictionary<string, ServerFile> processedFiles, List<string> remainingFiles, List<string> processedFolders, List<string> remainingFolders)
        {
            try
            {
                if (IsNormalDirectory(directory))
                {
                    var files = Directory.GetFiles(directory);
                    foreach (var file in files)
                    {
                        var folder = Path.GetDirectoryName(file);
                        var remoteFilePath = BuildRemoteFilePath(root, targetDirectory, file);
                        // The key is the remote path, so processedFiles must be keyed by paths in
                        // the format BuildRemoteFilePath produces.
                        if (processedFiles.ContainsKey(remoteFilePath))
                        {
                            if (!processedFolders.Contains(folder))
                                processedFolders.Add(folder);
                        }
                        else
                        {
                            if (!remainingFolders.Contains(folder))
                                remainingFolders.Add(folder);
                            remainingFiles.Add(remoteFilePath);
                        }
                    }
                    var folders = Directory.GetDirectories(directory);
                    foreach (var subFolder in folders)
                    {
                        GetRemainingFolderItems(root, subFolder, targetDirectory, processedFiles, remainingFiles, processedFolders, remainingFolders);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Example: root C:\src, target /data and file C:\src\sub\a.txt give /data/sub/a.txt. With
        /// target /, the result is /sub/a.txt.
        /// </summary>
        private static string BuildRemoteFilePath(string root, string targetDirectory, string file)
        {
            var filePath = RemoveBasePath(file, root);

            if (targetDirectory != "/")
                targetDirectory += "/";
            filePath = targetDirectory + filePath.Replace(Path.DirectorySeparatorChar, '/');
            return filePath;
        }

        /// <summary>
        /// Supports only all-matching patterns, *.ext and name.*, each compared case-insensitively.
        /// Any other pattern returns false, including a plain file name.
        /// </summary>
        internal static bool WildCardMatch(string name, string wildCard)
        {
            if (wildCard == null)
                return false;
            if (wildCard.Length == 0 || wildCard == "*.*" || wildCard == "*")
                return true;

            // Compares against the text after the last dot, so a.b.txt matches *.txt. A name
            // ending in a dot, or one with no dot, does not match.
            if (wildCard.StartsWith("*.", StringComparison.OrdinalIgnoreCase))
            {
                var ext = wildCard.Substring(2);
                if (ext.Length == 0)
                    return false;
                var dot = name.LastIndexOf('.');
                if (dot < 0 || dot >= name.Length-1)
                    return false;
                var nameExt = name.Substring(dot + 1);
                return ext.Equals(nameExt, StringComparison.OrdinalIgnoreCase);
            }
            // Compares against the text before the last dot. A name with no dot, or whose only dot
            // is its first character, never matches.
            if (wildCard.EndsWith(".*", StringComparison.OrdinalIgnoreCase))
            {
                if (wildCard.Length == 2)
                    return false;
                var filename = wildCard.Substring(0, wildCard.Length - 2);
                var dot = name.LastIndexOf('.');
                if (dot < 1)
                    return false;
                var nameFilename = name.Substring(0, dot);
                return filename.Equals(nameFilename, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Feeds a stream one byte at a time. index is how many prompt bytes have matched so far,
        /// and the return value is the index to pass with the next byte. int.MaxValue means the
        /// whole prompt has matched, and passing it back throws.
        /// </summary>
        internal static int MatchPrompt(byte[] prompt, int index, byte value)
        {
            if (index < 0 || index >= prompt.Length)
                throw new ArgumentOutOfRangeException("index");

            // On a mismatch, the byte is tried again as a possible first prompt byte. For prompt
            // ABC: after A and B (index 2), an A returns 1 rather than 0.
            if (prompt[index] != value)
            {
                return (index == 0) ? 0 : MatchPrompt(prompt, 0, value);
            }

            return (index < prompt.Length - 1) ? index + 1 : int.MaxValue;
        }

        internal static string GetWorkingDirectory(this SftpClient client)
        {
            return client.WorkingDirectory;
        }

        /// <summary>
        /// Returns ErrorFileDoesNotExist if the archive is missing. Any other failure returns
        /// ErrorFailed, such as a file that already exists in the target folder.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static CompletionStatus ExtractArchive(string archivePath, string targetFolder)
        {
            try
            {
                if (!File.Exists(archivePath))
                    return CompletionStatus.ErrorFileDoesNotExist;

                Directory.CreateDirectory(targetFolder);
                System.IO.Compression.ZipFile.ExtractToDirectory(archivePath, targetFolder);
            }
            catch (Exception)
            {
                return CompletionStatus.ErrorFailed;
            }
            return CompletionStatus.Okay;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static int CountFilesInArchive(string archivePath)
        {
            var files = 0;
            try
            {
                if (!File.Exists(archivePath))
                    return 0;

                using (var zip = System.IO.Compression.ZipFile.OpenRead(archivePath))
                {
                    foreach (var item in zip.Entries)
                    {
                        // Entries with an empty Name are directory entries, so only file entries
                        // are counted.
                        if (!string.IsNullOrEmpty(item.Name) && !item.Name.EndsWith("/", StringComparison.Ordinal))
                            ++files;
                    }
                }
            }
            catch (Exception)
            {
                // A failure also returns 0, so 0 cannot tell an empty archive from an unreadable
                // one.
                return 0;
            }
            return files;
        }

    }
}
