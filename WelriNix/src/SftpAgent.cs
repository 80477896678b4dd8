using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace WelriNix
{
    /// <summary>
    /// Represents SFTP agent, providing specific file transfer operations which call SSH library methods.
    /// Uses AsyncResult pattern (see http://msdn.microsoft.com/en-us/library/ms228963.aspx).
    /// </summary>
    // ReSharper disable once InconsistentNaming
    internal partial class SftpAgent : IDisposable
    {
        #region Fields

        SftpClient _sftpClient;
        readonly string _host;
        readonly int _port;
        readonly string _user;
        readonly string _password;

        List<ServerFile> _currentDirFiles;
        List<string> _currentDirFolders;

        SftpUploadAsyncResult _sftpUploadAsyncResult;
        FileStream _uploadFileStream;
        SftpDownloadAsyncResult _sftpDownloadAsyncResult;
        string _downloadTempPath;
        string _downloadDestinationPath;
        FileStream _downloadFileStream;
        readonly ManualResetEvent _signalFolderFileCompleted = new ManualResetEvent(false);
        int _threadCount; // Serial number for the thread name

        int _folderCurrentNumberOfTrips;
        bool _folderUploadCanceled;
        string _folderDownloadCurrentFile;
        bool _folderDownloadCanceled;

        SftpOperationState _operationState;
        Action<FilesTransferProgressInfo> _downloadFileProgressCallback;
        Action<SftpOperationState> _downloadFileCompletionCallback;
        Action<FilesTransferProgressInfo> _uploadFileProgressCallback;
        Action<SftpOperationState> _uploadFileCompletionCallback;
        Action<FilesTransferProgressInfo> _uploadFolderProgressCallback;
        Action<SftpOperationState> _uploadFolderCompletionCallback;
        Action<FilesTransferProgressInfo> _downloadFolderProgressCallback;
        Action<SftpOperationState> _downloadFolderCompletionCallback;
        UpdateThrottle _progressCallbackThrottle;

        #endregion Fields

        #region Properties

        /// <summary>
        /// If SSH operation is asynchronous, returns information on its completion status.
        /// </summary>
        public CompletionStatus CompletionStatus
        {
            get
            {
                return _operationState == null ? CompletionStatus.None : _operationState.CompletionStatus;
            }
        }

        /// <summary>
        /// If SSH operation is asynchronous, may return additional information on operation completion status.
        /// </summary>
        public string CompletionMessage
        {
            get
            {
                return _operationState?.CompletionMessage;
            }
        }

        /// <summary>
        /// Gets full SSH address: [host]:port
        /// </summary>
        public string FullAddress
        {
            get { return _host != null ? string.Format("[{0}]:{1}", _host, _port) : null; }
        }

        /// <summary>
        /// Gets a value that tells whether current object is Connected or Disconnected or is in a failed state.
        /// </summary>
        public ServerState ServerState { get; private set; } = ServerState.Disconnected;

        /// <summary>
        /// Gets list of files in local (initial) SFTP directory, if it can be listed.
        /// </summary>
        internal ReadOnlyCollection<ServerFile> DirectoryFiles
        {
            get { return new ReadOnlyCollection<ServerFile>(_currentDirFiles); }
        }

        /// <summary>
        /// Gets list of subfolders in local (initial) SFTP directory, if it can be listed.
        /// </summary>
        internal ReadOnlyCollection<string> DirectoryFolders
        {
            get { return new ReadOnlyCollection<string>(_currentDirFolders); }
        }

        /// <summary>
        /// Gets the absolute path to the current SFTP directory.
        /// </summary>
        public string CurrentDirectory { get; private set; }

        #endregion Properties

        #region Public methods

        /// <summary>
        /// Initializes a new instance of the <see cref="SftpAgent"/> class.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="port">The port.</param>
        /// <param name="user">The user.</param>
        /// <param name="password">The password.</param>
        public SftpAgent(string host, int port, string user, string password)
        {
            _host = host;
            _port = port;
            _user = user;
            _password = password;
        }

        /// <summary>
        /// Connect to remote SFTP server. When directory is specified, changes to that directory,
        /// otherwise reads list of files and folders in the current directory.
        /// </summary>
        /// <param name="initialDirectory">The initial SFTP directory.</param>
        /// <returns>The status of the operation.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public SftpOperationState Connect(string initialDirectory)
        {
            if (ServerState == ServerState.Connected)
                throw new InvalidOperationException("SFTP Server is already connected");

            _operationState = new SftpOperationState(CompletionStatus.None);
            Utilities.Trace(string.Format("Connecting to server {0}:{1} as user {2}...", _host, _port, _user));
            _sftpClient = new SftpClient(_host, _port, _user, _password) { OperationTimeout = TimeSpan.FromSeconds(20) };

            try
            {
                _operationState = Connect();

                if (_operationState.IsOkay)
                {
                    Utilities.TraceSuccess("Connected successfully");

                    if (!string.IsNullOrEmpty(initialDirectory) &&
                        !initialDirectory.Equals("/", StringComparison.Ordinal))
                    {
                        ChangeDirectory(initialDirectory, true);
                    }
                    else
                    {
                        ListCurrentDirectory();
                    }

                    if (!_operationState.IsOkay)
                        return _operationState;

                    ServerState = ServerState.Connected;
                }
            }
            catch (Exception ex)
            {
                ServerState = ServerState.FailedToConnect;
                CompleteOperation(ex, "Failed to connect to SFTP server", CompletionStatus.CommCannotConnect, null);
            }

            return _operationState;
        }

        /// <summary>
        /// Disconnect from SFTP server (if connected).
        /// </summary>
        /// <returns>The status of the operation.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public SftpOperationState Disconnect()
        {
            var operationState = new SftpOperationState(CompletionStatus.Okay);

            if (ServerState == ServerState.Disconnected)
            {
                Utilities.TraceWarning("Server is disconnected. Ignoring disconnect command.");
                return operationState;
            }

            try
            {
                Utilities.Trace("Disconnecting...");
                _sftpClient.Disconnect();
                _sftpClient.Dispose();
                _sftpClient = null;
                ServerState = ServerState.Disconnected;
                Utilities.TraceSuccess("Disconnected");
            }
            catch (Exception ex)
            {
                ServerState = ServerState.Unknown;
                Utilities.TraceError(string.Format("Failed to disconnect from SFTP server. Exception {0}: {1}",
                    ex.GetType(), ex.Message));
                operationState.CompleteOperation(ex, null);
            }

            return operationState;
        }

        /// <summary>
        /// Lists the current SFTP directory and caches its files and subfolders.
        /// </summary>
        /// <returns>The status of the SFTP operation.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private SftpOperationState ListCurrentDirectory()
        {
            try
            {
                _currentDirFiles = new List<ServerFile>();
                _currentDirFolders = new List<string>();
                CurrentDirectory = _sftpClient.GetWorkingDirectory();
                Utilities.Trace("Listing of directory '" + CurrentDirectory + "':");
                foreach (var entry in _sftpClient.ListDirectory(".", null))
                {
                    var fullName = entry.FullName;
                    if (entry.IsRegularFile)
                    {
                        _currentDirFiles.Add(new ServerFile { Name = entry.Name, Size = entry.Length });
                        Utilities.Trace(string.Format(" {0} ({1} bytes)", fullName, entry.Length), true);
                    }
                    else if (entry.IsDirectory && entry.Name != ".")
                    {
                        _currentDirFolders.Add(entry.Name);
                        Utilities.Trace(" " + fullName + " (directory)", true);
                    }
                    else
                    {
                        Utilities.Trace(" " + fullName + " (list entry)", true);
                    }
                }
                Utilities.TraceSuccess("List complete");
            }
            catch (Exception ex)
            {
                CompleteOperation(ex, "Failed to list current directory", null);
            }

            return _operationState;
        }

        /// <summary>
        /// Changes current directory to the specified target directory, as an operation of its own.
        /// </summary>
        /// <param name="target">Target SFTP directory</param>
        /// <param name="discover">if set to <c>true</c> the content of the current directory is listed.</param>
        /// <returns>The status of the SFTP operation.</returns>
        public SftpOperationState ChangeDirectory(string target, bool discover)
        {
            _operationState = new SftpOperationState(CompletionStatus.Okay);
            return ChangeCurrentDirectory(target, discover);
        }

        /// <summary>
        /// Changes current directory to the specified target directory within the running operation.
        /// </summary>
        /// <param name="target">Target SFTP directory</param>
        /// <param name="discover">if set to <c>true</c> the content of the current directory is listed.</param>
        /// <returns>The status of the SFTP operation.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private SftpOperationState ChangeCurrentDirectory(string target, bool discover)
        {
            Utilities.Trace(string.Format("Changing directory to '{0}'...", target));

            // Restore connection in case it was dropped
            var restore = RestoreConnectionIfNeeded();
            if (!restore.IsOkay)
                return restore;

            try
            {
                _sftpClient.ChangeDirectory(target);
                CurrentDirectory = _sftpClient.GetWorkingDirectory();
                Utilities.TraceSuccess("Directory successfully changed");
                if (discover)
                    ListCurrentDirectory();
            }
            catch (Exception ex)
            {
                CompleteOperation(ex, "Failed to change current directory to '" + target + "'", target);
            }

            return _operationState;
        }

        /// <summary>
        /// Uploads the folder: checks the remote folders and files first, then uploads the content.
        /// </summary>
        /// <param name="par">Parameter: UploadParameters type.</param>
        private void UploadFolder(object par)
        {
            var args = (UploadParameters)par;
            var source = args.Source;
            var targetDirectory = args.TargetDirectory;
            var overwriteFiles = args.OverwriteFiles;
            var vacateFolders = args.VacateFolders;
            _folderUploadCanceled = false;
            _folderCurrentNumberOfTrips = 0;
            string errorCauseItem = null;

            var foldersExist = AllRemoteFoldersExist(source, targetDirectory, ref errorCauseItem);
            if (_operationState.IsCanceled)
            {
                Utilities.TraceWarning("Upload folder operation is canceled during checking for existence of folders");
            }
            else if (!_operationState.IsOkay)
            {
                Utilities.TraceWarning("Upload folder operation is terminated because of the failure of checking for existence of folders");
            }
            else if (!foldersExist)
            {
                _operationState.ErrorCauseItem = errorCauseItem;
                _operationState.CompleteOperation(CompletionStatus.ErrorDirectoryDoesNotExist);
            }
            else
            {
                _operationState.ProgressInfo.ClearProcessedItems();
                var fileExists = AnyRemoteFileExists(source, targetDirectory, ref errorCauseItem);
                if (_operationState.IsCanceled)
                {
                    Utilities.TraceWarning("Upload folder operation is canceled during checking for existing files");
                }
                else if (!_operationState.IsOkay)
                {
                    Utilities.TraceWarning("Upload folder operation is terminated because of the failure of checking for existence of files");
                }
                else if (!overwriteFiles && !vacateFolders && fileExists)
                {
                    _operationState.ErrorCauseItem = errorCauseItem;
                    _operationState.CompleteOperation(CompletionStatus.ErrorFileAlreadyExists);
                }
                else
                {
                    _operationState.ProgressInfo.ClearProcessedItems();
                    var currentDir = CurrentDirectory;
                    UploadFolder(source, targetDirectory, vacateFolders);
                    if (_operationState.IsOkay && currentDir != null)
                        ChangeCurrentDirectory(currentDir, true);
                }

                _operationState.SummarizeRemainingFolderItems(source, targetDirectory);
                if (_operationState.IsCanceled)
                    Utilities.TraceWarning("Upload folder operation is canceled during upload");
            }

            _uploadFolderCompletionCallback?.Invoke(_operationState);
        }

        /// <summary>
        /// Uploads the local folder with its files and subfolders to the remote directory.
        /// </summary>
        /// <param name="source">The local folder.</param>
        /// <param name="targetDirectory">The remote directory.</param>
        /// <param name="vacateFolders">if set to <c>true</c>, vacates the destination folders.</param>
        /// <returns><c>true</c> if the folder is successfully uploaded.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool UploadFolder(string source, string targetDirectory, bool vacateFolders)
        {
            if (_folderUploadCanceled)
                return false;
            try
            {
                if (Utilities.IsNormalDirectory(source))
                {
                    if (!ChangeDirectory(ref targetDirectory).IsOkay)
                        return false;

                    if (_folderUploadCanceled)
                        return false;

                    var files = Directory.GetFiles(source);
                    if (vacateFolders && files.Length != 0 && !DeleteServerFiles().IsOkay)
                        return false;

                    foreach (var file in files)
                    {
                        if (_folderUploadCanceled)
                            return false;
                        if (!UploadFolderFile(Path.Combine(source, Path.GetFileName(file))).IsOkay)
                            return false;
                    }

                    foreach (var folder in Directory.GetDirectories(source))
                    {
                        if (_folderUploadCanceled)
                            return false;
                        if (!UploadFolder(folder, GetServerPath(targetDirectory, folder), vacateFolders))
                            return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                CompleteOperation(ex, "Failed to upload " + source + " to " + targetDirectory, source);
                return false;
            }
        }

        private static string GetServerPath(string serverDirectory, string clientPath)
        {
            if (!serverDirectory.EndsWith("/", StringComparison.Ordinal))
                serverDirectory += "/";
            return serverDirectory + Path.GetFileName(clientPath);
        }

        /// <summary>
        /// Changes the current directory to the target directory, unless it is already current.
        /// </summary>
        /// <param name="targetDirectory">The target directory: when <c>null</c>, receives the current directory.</param>
        /// <returns>The status of the SFTP operation.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private SftpOperationState ChangeDirectory(ref string targetDirectory)
        {
            if (targetDirectory == null)
            {
                targetDirectory = CurrentDirectory;
                return _operationState;
            }

            if (CurrentDirectory != null && CurrentDirectory.Equals(targetDirectory, StringComparison.Ordinal))
                return _operationState;

            return ChangeCurrentDirectory(targetDirectory, false);
        }

        /// <summary>
        /// Uploads one file of the upload folder operation and waits for its completion.
        /// </summary>
        /// <param name="fileName">Full path of the local file.</param>
        /// <returns>The status of the SFTP operation.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private SftpOperationState UploadFolderFile(string fileName)
        {
            var serverPath = GetServerPath(CurrentDirectory, fileName);
            _signalFolderFileCompleted.Reset();
            Utilities.Trace("Uploading folder file " + serverPath + ". Current directory is " + CurrentDirectory);
            _operationState.ProgressInfo.CurrentItem = serverPath;
            try
            {
                _uploadFileStream = File.OpenRead(fileName);
                _sftpUploadAsyncResult = (SftpUploadAsyncResult)_sftpClient.BeginUploadFile(
                    _uploadFileStream,
                    Path.GetFileName(fileName),
                    true,
                    UploadFolderFileCompletionCallback,
                    null,
                    UploadFolderFileProgressCallback);
                Utilities.Trace("Upload initiated");
            }
            catch (Exception ex)
            {
                if (_uploadFileStream != null)
                {
                    _uploadFileStream.Dispose();
                    _uploadFileStream = null;
                }
                CompleteOperation(ex, "Failed to initiate upload file '" + fileName + "'", fileName);
                _signalFolderFileCompleted.Set();
            }
            _signalFolderFileCompleted.WaitOne();
            return _operationState;
        }

        /// <summary>
        /// The callback is invoked when progress of file upload operation (in the folder operation) has changed.
        /// </summary>
        /// <param name="progress">The progress in bytes.</param>
        private void UploadFolderFileProgressCallback(ulong progress)
        {
            _folderCurrentNumberOfTrips++;
            Utilities.Trace(string.Format("Received progress callback #{0} with value {1} bytes", _folderCurrentNumberOfTrips, progress));
            _operationState.Update(2, _folderCurrentNumberOfTrips);

            if (!UpdateIsThrottled(_operationState.ProgressInfo.PercentTotal))
                _uploadFolderProgressCallback?.Invoke(_operationState.ProgressInfo);
        }

        /// <summary>
        /// The callback function is invoked when file in the upload folder operation is uploaded.
        /// </summary>
        /// <param name="ar">The async result.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UploadFolderFileCompletionCallback(IAsyncResult ar)
        {
            var ignoreError = false;
            try
            {
                _sftpClient.EndUploadFile(ar);
            }
            catch (SshException ex)
            {
                if (!ex.GetType().IsSubclassOf(typeof(SshException)))
                {
                    ignoreError = true;
                    _folderCurrentNumberOfTrips++;
                    _operationState.Update(2, _folderCurrentNumberOfTrips);
                }
                CompleteOperation(ex, "Completion of uploading a folder file during completion callback resulted in error",
                    _operationState.ProgressInfo.CurrentItem);
            }
            catch (Exception ex)
            {
                CompleteOperation(ex, "Completion of uploading a folder file during completion callback resulted in error",
                    _operationState.ProgressInfo.CurrentItem);
            }

            if (_uploadFileStream != null)
            {
                _uploadFileStream.Dispose();
                _uploadFileStream = null;
            }

            Utilities.Trace("Received one file in folder completion callback");

            if (_operationState == null)
            {
                Utilities.TraceError("Received unexpected/outdated file in folder completion callback.");
            }
            else
            {
                var res = ar as SftpUploadAsyncResult;
                if (res.IsUploadCanceled)
                {
                    _operationState.CompleteOperation(CompletionStatus.Canceled);
                }
                else
                {
                    var fileName = _operationState.ProgressInfo.CurrentItem;
                    if (fileName != null)
                    {
                        if (_operationState.CompletionStatus.IsOkay())
                            _operationState.ProgressInfo.AddProcessedFile(fileName);
                        else if (ignoreError)
                            _operationState.CompletionStatus = CompletionStatus.Okay;
                    }

                    if (!UpdateIsThrottled(_operationState.ProgressInfo.PercentTotal))
                        _uploadFolderProgressCallback?.Invoke(_operationState.ProgressInfo);
                }
            }
            _signalFolderFileCompleted?.Set();
        }

        /// <summary>
        /// Starts the download file operation (see remarks for operation completion).
        /// </summary>
        /// <param name="fileName">Full path of the regular file with full path on the UNIX server</param>
        /// <param name="localDropFolder">Target directory on client system: will copy the file preserving its name.</param>
        /// <param name="remoteFileSize">Pre-read file size on the server (default if -1).</param>
        /// <param name="progressCallback">The callback to track progress of the file download.</param>
        /// <param name="completionCallback">The callback to indicate completion of the file download.</param>
        /// <param name="progressCallbackThrottle">The object that throttles the progress updates.</param>
        /// <returns>The status of the SFTP operation.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public SftpOperationState StartDownloadFile(
            string fileName,
            string localDropFolder,
            long remoteFileSize,
            Action<FilesTransferProgressInfo> progressCallback,
            Action<SftpOperationState> completionCallback,
            UpdateThrottle progressCallbackThrottle)
        {
            // Restore connection in case it was dropped
            if (!RestoreConnectionIfNeeded().IsOkay)
                return _operationState;

            // Check whether file exists
            try
            {
                if (!_sftpClient.Exists(fileName))
                    return new SftpOperationState(CompletionStatus.ErrorFileDoesNotExist);
            }
            catch (Exception ex)
            {
                CompleteOperation(ex, "Failed to check existence of file on SFTP server", CompletionStatus.ErrorFileDoesNotExist, fileName);
                return _operationState;
            }

            // Determine file size
            if (remoteFileSize < 0)
                remoteFileSize = GetServerFileSize(fileName);

            _downloadFileProgressCallback = progressCallback;
            _downloadFileCompletionCallback = completionCallback;
            _progressCallbackThrottle = progressCallbackThrottle;
            Utilities.Trace(string.Format("Downloading file '{0}' ({1} bytes)...", fileName, remoteFileSize));

            _operationState = new SftpOperationState(SftpOperation.DownloadFile, new[]
            {
                // Download file
                new OperationStage
                {
                    Name = null, // Not used in download file operation
                    ValueCap = remoteFileSize
                }
            });

            try
            {
                _operationState.ProgressInfo.CurrentItem = fileName;
                _downloadTempPath = GetTemporaryFileForWriting();
                Utilities.Trace("Using temporary file " + _downloadTempPath, true);
                _downloadDestinationPath = GetDestinationFilePath(fileName, localDropFolder);
                _downloadFileStream = File.Create(_downloadTempPath);
                _sftpDownloadAsyncResult = (SftpDownloadAsyncResult)_sftpClient.BeginDownloadFile(
                    fileName,
                    _downloadFileStream,
                    DownloadFileCompletionCallback,
                    null,
                    DownloadFileProgressCallback);
                CompleteOperation();
                Utilities.Trace(string.Format("File ({0} bytes) download started", remoteFileSize));
                Utilities.Trace(_downloadDestinationPath, true);
            }
            catch (Exception ex)
            {
                if (_downloadFileStream != null)
                {
                    _downloadFileStream.Dispose();
                    _downloadFileStream = null;
                    File.Delete(_downloadTempPath);
                }
                _operationState.CompleteOperation(ex, fileName);
                Utilities.TraceError("Failed to download file '" + fileName + "' due to exception: " + ex.Message);
            }

            return _operationState;
        }

        /// <summary>
        /// Starts the upload file operation (see remarks for operation completion).
        /// </summary>
        /// <param name="filePath">Full path of source file on local system (local operation).</param>
        /// <param name="destinationDirectory">Directory on remote server to which file is uploaded (remote operation).</param>
        /// <param name="progressCallback">The callback to track progress of the file upload.</param>
        /// <param name="completionCallback">The callback to indicate completion of the file upload.</param>
        /// <param name="progressCallbackThrottle">The object that throttles the progress updates.</param>
        /// <returns>
        /// The status of the SFTP operation.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public SftpOperationState StartUploadFile(
            string filePath,
            string destinationDirectory,
            Action<FilesTransferProgressInfo> progressCallback,
            Action<SftpOperationState> completionCallback,
            UpdateThrottle progressCallbackThrottle)
        {
            var fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
                return new SftpOperationState(CompletionStatus.ErrorFileDoesNotExist);

            // Restore connection in case it was dropped
            if (!RestoreConnectionIfNeeded().IsOkay)
                return new SftpOperationState(CompletionStatus.CommStatusResponseSiteNotResponding);

            if (string.IsNullOrEmpty(destinationDirectory) ||
                destinationDirectory.Equals(".", StringComparison.Ordinal) ||
                CheckUpdateCurrentDirectory(destinationDirectory))
            {
                var fileSize = fileInfo.Length;

                _uploadFileProgressCallback = progressCallback;
                _uploadFileCompletionCallback = completionCallback;
                _progressCallbackThrottle = progressCallbackThrottle;
                Utilities.Trace(string.Format("Uploading file '{0}' ({1} bytes)...", filePath, fileSize));

                _operationState = new SftpOperationState(SftpOperation.UploadFile, new[]
                {
                    new OperationStage
                    {
                        Name = null, // Not used in upload file operation
                        ValueCap = fileSize
                    }
                });

                var fileName = Path.GetFileName(filePath);
                try
                {
                    _operationState.ProgressInfo.CurrentItem = destinationDirectory + "/" + fileName;
                    _uploadFileStream = File.OpenRead(filePath);
                    _sftpUploadAsyncResult = (SftpUploadAsyncResult)
                        _sftpClient.BeginUploadFile(
                            _uploadFileStream,
                            fileName,
                            true,
                            ar => UploadFileCompletionCallback(ar),
                            null,
                            UploadFileProgressCallback);

                    _operationState.SetStatus(CompletionStatus.Okay);
                    Utilities.Trace("Upload initiated");
                }
                catch (Exception ex)
                {
                    _uploadFileStream?.Dispose();
                    _uploadFileStream = null;
                    CompleteOperation(ex, "Failed to initiate upload file '" + filePath + "' to '" + destinationDirectory + "'", filePath);
                }
            }
            else
            {
                if (_operationState == null || _operationState.IsOkay)
                    _operationState = new SftpOperationState(CompletionStatus.ErrorDirectoryDoesNotExist);
                Utilities.TraceError("Upload of file " + filePath + " is not initialized because could not change to destination directory " + destinationDirectory);
            }
            return _operationState;
        }

        private static string RemoveTrailingPathSeparator(string path)
        {
            if (path != null && path.Length > 1 && path[path.Length - 1] == Path.DirectorySeparatorChar)
                path = path.Remove(path.Length - 1);
            return path;
        }

        /// <summary>
        /// Starts the upload folder operation (see remarks for operation completion).
        /// </summary>
        /// <param name="source">The local (source) folder or file: local variable.</param>
        /// <param name="targetDirectory">Remote (target) directory: remote variable: must exist or have permissions to create.</param>
        /// <param name="overwriteFiles">if set to <c>true</c>, overwrites the files on the destination.</param>
        /// <param name="vacateFolders">if set to <c>true</c>, vacates the destination folders.</param>
        /// <param name="progressCallback">The callback to track progress of the folder upload.</param>
        /// <param name="completionCallback">The callback to indicate completion of the folder upload.</param>
        /// <param name="progressCallbackThrottle">The object that throttles the progress updates.</param>
        /// <returns>The status of the SFTP operation.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public SftpOperationState StartUploadFolder(
            string source,
            string targetDirectory,
            bool overwriteFiles,
            bool vacateFolders,
            Action<FilesTransferProgressInfo> progressCallback,
            Action<SftpOperationState> completionCallback,
            UpdateThrottle progressCallbackThrottle)
        {
            var filesCount = 0;
            var foldersCount = 0;
            var totalBytes = 0;

            source = RemoveTrailingPathSeparator(source);

            var totalUploadBytes = Utilities.GetTotalBytes(source, ref filesCount, ref foldersCount, 32768, ref totalBytes);
            if (filesCount == 0 && foldersCount == 0)
                return new SftpOperationState(CompletionStatus.ErrorFileDoesNotExist);

            // Restore connection in case it was dropped
            if (!RestoreConnectionIfNeeded().IsOkay)
                return _operationState;

            if (!string.IsNullOrEmpty(targetDirectory) &&
                !targetDirectory.Equals(".", StringComparison.Ordinal))
            {
                if (!CheckUpdateCurrentDirectory(targetDirectory))
                    return _operationState;
            }

            _uploadFolderProgressCallback = progressCallback;
            _uploadFolderCompletionCallback = completionCallback;
            _progressCallbackThrottle = progressCallbackThrottle;
            Utilities.Trace(string.Format("Uploading folder '{0}' ({1} total bytes)...", source, totalUploadBytes));

            _operationState = new SftpOperationState(SftpOperation.UploadFolder, new[]
            {
                // Check existence of directories
                new OperationStage
                {
                    Name = "Checking folders",
                    ValueCap = foldersCount,
                    OperationFraction = 10
                },
                // Check existence of files
                new OperationStage
                {
                    Name = "Checking files",
                    ValueCap = filesCount,
                    OperationFraction = 10
                },
                // Upload folder
                new OperationStage
                {
                    Name = "Uploading files",
                    ValueCap = totalBytes,
                    OperationFraction = 80
                }
            });
            _operationState.SetStatus(CompletionStatus.Okay);

            var thread = new Thread(UploadFolder)
            {
                Name = "SFTP Upload Folder " + _threadCount++
            };
            if (targetDirectory == null)
                targetDirectory = CurrentDirectory; // We will only check if folders exist at first and then upload, if necessary
            thread.Start(new UploadParameters { Source = source, TargetDirectory = targetDirectory, OverwriteFiles = overwriteFiles, VacateFolders = vacateFolders });

            return _operationState;
        }

        /// <summary>
        /// The callback is invoked when progress of the file upload operation has changed.
        /// </summary>
        /// <param name="progress">The progress.</param>
        private void UploadFileProgressCallback(ulong progress)
        {
            _operationState.Update((long)progress);
            if (UpdateIsThrottled(_operationState.ProgressInfo.PercentTotal))
                return;
            if (_uploadFileProgressCallback != null)
                _uploadFileProgressCallback(_operationState.ProgressInfo);
        }

        /// <summary>
        /// This callback is invoked when asynchronous upload file operation is completed.
        /// </summary>
        /// <param name="ar">The async result.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UploadFileCompletionCallback(IAsyncResult ar)
        {
            Exception exception;
            try
            {
                _sftpClient.EndUploadFile(ar);
                if (_uploadFileStream != null)
                {
                    _uploadFileStream.Dispose();
                    _uploadFileStream = null;
                }
                Utilities.Trace("Received completion callback");
                exception = null;
            }
            catch (Exception ex)
            {
                _uploadFileStream?.Dispose();
                _uploadFileStream = null;
                exception = ex;
            }

            // Use the value saved before upload initiation
            var fileName = _operationState.ProgressInfo.CurrentItem;

            if (!_operationState.IsCanceled)
            {
                if (fileName != null)
                {
                    if (exception == null)
                    {
                        _operationState.ProgressInfo.AddProcessedFile(fileName);
                        CompleteOperation();
                    }
                    else
                    {
                        _operationState.ProgressInfo.AddSkippedFile(fileName);
                        CompleteOperation(exception,
                            "Completion of uploading a file during completion callback resulted in error", fileName);
                    }
                }
            }
            else if (fileName != null)
            {
                _operationState.ProgressInfo.AddSkippedFile(fileName);
            }

            if (_uploadFileCompletionCallback != null)
                _uploadFileCompletionCallback(_operationState);
        }

        /// <summary>
        /// Called when SFTP client reports the progress of file download operation.
        /// </summary>
        /// <param name="progress">The progress.</param>
        private void DownloadFileProgressCallback(ulong progress)
        {
            _operationState.Update((long)progress);
            if (UpdateIsThrottled(_operationState.ProgressInfo.PercentTotal))
                return;
            if (_downloadFileProgressCallback != null)
                _downloadFileProgressCallback(_operationState.ProgressInfo);
        }

        /// <summary>
        /// The callback function is invoked when asynchronous download file operation is completed.
        /// </summary>
        /// <param name="ar">The async result.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void DownloadFileCompletionCallback(IAsyncResult ar)
        {
            Exception exception;
            try
            {
                _sftpClient.EndDownloadFile(ar);
                Utilities.Trace("Received completion callback");

                if (_downloadFileStream != null)
                {
                    _downloadFileStream.Flush();
                    _downloadFileStream.Dispose();
                    _downloadFileStream = null;
                }

                // Use the temporary file if path and destination path are available
                if (_downloadTempPath != null && _downloadDestinationPath != null)
                {
                    if (_sftpDownloadAsyncResult == null || !_sftpDownloadAsyncResult.IsDownloadCanceled)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(_downloadDestinationPath));
                        File.Move(_downloadTempPath, _downloadDestinationPath);
                    }

                    _downloadTempPath = null;
                    _downloadDestinationPath = null;
                }

                exception = null;
                Utilities.TraceSuccess("Download completed");
            }
            catch (Exception ex)
            {
                exception = ex;
                if (_downloadFileStream != null)
                {
                    _downloadFileStream.Dispose();
                    _downloadFileStream = null;
                    File.Delete(_downloadTempPath);
                }
                CompleteOperation(ex, "Completion of downloading a file during completion callback resulted in error",
                    _operationState.ProgressInfo.CurrentItem);
            }
            // Use the value saved before download initiation
            var fileName = _operationState.ProgressInfo.CurrentItem;

            if (!_operationState.IsCanceled)
            {
                if (fileName != null && exception == null)
                    _operationState.ProgressInfo.AddProcessedFile(fileName);
                else if (fileName != null)
                    _operationState.ProgressInfo.AddSkippedFile(fileName);
                _operationState.CompleteOperation(exception, fileName);
            }
            else if (fileName != null)
            {
                _operationState.ProgressInfo.AddSkippedFile(fileName);
            }

            if (_downloadFileCompletionCallback != null)
                _downloadFileCompletionCallback(_operationState);
        }

        /// <summary>
        /// Checks the directory update whether it is necessary (and possible) to change the current directory.
        /// </summary>
        /// <param name="destinationDirectory">The target directory.</param>
        /// <returns><c>true</c> if current SFTP directory is equal to or could be successfully changed to specified destination directory.</returns>
        private bool CheckUpdateCurrentDirectory(string destinationDirectory)
        {
            if (destinationDirectory.Equals(CurrentDirectory, StringComparison.Ordinal))
                return true;

            // The target directory must exist at this point (remote var)
            var directoryChanged = ChangeDirectory(destinationDirectory, true);

            return directoryChanged.IsOkay;
        }

        /// <summary>
        /// Gets the temporary file path for the download operation.
        /// </summary>
        /// <returns>Full path of the target file.</returns>
        private static string GetTemporaryFileForWriting()
        {
            var fileName = Path.Combine(Utilities.TempDirectory, Guid.NewGuid().ToString("N") + ".tmp");
            if (File.Exists(fileName))
                File.Delete(fileName);

            return fileName;
        }

        /// <summary>
        /// Gets the destination file path for the download operation.
        /// Makes 1 backup of the old file (if one exists): local var.
        /// </summary>
        /// <param name="fileName">Name of the source file (including relative UNIX path).</param>
        /// <param name="localDropFolder">The local drop folder, to which the remote file is downloaded.</param>
        /// <returns>Full path of the target file.</returns>
        private static string GetDestinationFilePath(string fileName, string localDropFolder)
        {
            Directory.CreateDirectory(localDropFolder);
            var fullPath = Path.Combine(localDropFolder, Path.Combine(fileName.Split('/')));
            // Check if file exists
            if (File.Exists(fullPath))
            {
                var backup = fullPath + ".old";
                // Take care of the single level backup
                if (File.Exists(backup))
                    File.Delete(backup);
                // Rename the existing file to <fileName>.old
                File.Move(fullPath, backup);
            }
            return fullPath;
        }

        /// <summary>
        /// Gets the path of the local folder.
        /// </summary>
        /// <param name="remoteDirectory">The remote directory.</param>
        /// <param name="localDropFolder">The local drop folder.</param>
        /// <returns>Path of the local folder.</returns>
        /// <remarks>Makes 1 backup of the old folder (if exists): local var.</remarks>
        private static string GetLocalFolderPath(string remoteDirectory, string localDropFolder)
        {
            var parts = remoteDirectory.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var shortName = parts.Length < 1 || parts[parts.Length - 1] == "." ?
                "Root" : parts[parts.Length - 1];
            var fullPath = Path.Combine(localDropFolder, shortName);
            if (Directory.Exists(fullPath))
            {
                var backup = fullPath + ".old";
                // Take care of the single level backup
                if (Directory.Exists(backup))
                    Directory.Delete(backup, true);
                // Rename the existing file to <fileName>.old
                Directory.Move(fullPath, backup);
            }
            return fullPath;
        }

        /// <summary>
        /// Gets the size of the file on the server if it is cached, or returns default.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <returns>Size of the file cached or 0 if file is not found or file list is not available.</returns>
        private long GetServerFileSize(string fileName)
        {
            if (_currentDirFiles != null)
            {
                var file = _currentDirFiles.FirstOrDefault(f => f.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase) ||
                    GetServerPath(CurrentDirectory, f.Name).Equals(fileName, StringComparison.OrdinalIgnoreCase));
                if (file != null)
                    return file.Size;
            }
            return 0;
        }

        /// <summary>
        /// Cancels the operation.
        /// </summary>
        /// <returns>The status of cancel operation.</returns>
        public SftpOperationState CancelOperation()
        {
            if (_operationState != null)
            {
                Utilities.TraceWarning(string.Format("Canceling operation {0}", _operationState.Operation));
                switch (_operationState.Operation)
                {
                    case SftpOperation.DownloadFile:
                        if (_sftpDownloadAsyncResult != null)
                            _sftpDownloadAsyncResult.IsDownloadCanceled = true;
                        break;
                    case SftpOperation.UploadFile:
                        if (_sftpUploadAsyncResult != null)
                            _sftpUploadAsyncResult.IsUploadCanceled = true;
                        break;
                    case SftpOperation.UploadFolder:
                        if (_sftpUploadAsyncResult != null)
                            _sftpUploadAsyncResult.IsUploadCanceled = true;
                        _folderUploadCanceled = true;
                        break;
                    case SftpOperation.DownloadFolder:
                        if (_sftpDownloadAsyncResult != null)
                            _sftpDownloadAsyncResult.IsDownloadCanceled = true;
                        _folderDownloadCanceled = true;
                        break;
                }
                _operationState.CompleteOperation(CompletionStatus.Canceled);
                return _operationState;
            }
            return new SftpOperationState(CompletionStatus.NotAvailable);
        }

        /// <summary>
        /// List the specified remote directory and returns list of files in that directory.
        /// </summary>
        /// <param name="directory">The directory to list.</param>
        /// <returns>List of files in the remote directory: only the returned files will be synchronized. Not nested folders.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public SftpOperationState ListDirectory(string directory, bool includeSubdirectories)
        {
            Utilities.Trace("Executing request to list directory " + directory);

            // Restore connection in case it was dropped
            var restore = RestoreConnectionIfNeeded();
            if (!restore.IsOkay)
                return _operationState;

            var operationState = new SftpOperationState(CompletionStatus.None);
            try
            {
                ListDirectory(operationState, directory, includeSubdirectories);
            }
            catch (Exception ex)
            {
                operationState.CompleteOperation(ex, directory);
            }

            if (operationState.CompletionStatus == CompletionStatus.None)
            {
                Utilities.TraceSuccess("Request to list directory completed");
                operationState.CompleteOperation();
            }
            else
            {
                Utilities.TraceWarning("Request to list directory completed");
            }

            return operationState;
        }

        /// <summary>
        /// Lists the directory recursively and fills the list of files and subfolders.
        /// </summary>
        /// <param name="operationState">State of the operation.</param>
        /// <param name="directory">The directory to list.</param>
        /// <param name="includeSubdirectories">if set to <c>true</c>, lists the entire directory tree.</param>
        /// <returns><c>true</c> if the directory is listed successfully.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool ListDirectory(SftpOperationState operationState, string directory, bool includeSubdirectories)
        {
            IEnumerable<SftpFile> directoryContent = null;
            try
            {
                directoryContent = _sftpClient.ListDirectory(directory, null);
            }
            catch (Exception ex)
            {
                Utilities.TraceError("Server did not return listing of directory '" + directory + "': " + ex.Message);
                operationState.CompleteOperation(ex, directory);
                return false;
            }

            if (directoryContent == null)
                return false;

            foreach (var file in directoryContent)
            {
                if (file.IsRegularFile)
                {
                    operationState.ProgressInfo.AddProcessedFile(file.FullName, file.LastWriteTimeUtc, file.Length);
                }
                else if (file.IsDirectory && file.Name != "..")
                {
                    if (file.Name != "." && includeSubdirectories)
                    {
                        if (ListDirectory(operationState, file.FullName, true))
                            operationState.ProgressInfo.AddProcessedFolder(file.FullName);
                        else
                            return false;
                    }
                }
                else
                {
                    if (!file.IsDirectory && file.Length >= 0)
                        operationState.ProgressInfo.AddProcessedFile(file.FullName, file.LastWriteTimeUtc, file.Length);
                }
            }

            return true;
        }

        #region Download folder

        /// <summary>
        /// Starts the download folder operation.
        /// </summary>
        /// <param name="remoteDirectory">Directory on server that will be downloaded (may or not include internal diretories) : remote.</param>
        /// <param name="localDropFolder">The local directory to which to copy the remote directory : local.</param>
        /// <param name="includeSubdirectories">if set to <c>true</c>, lists subdirectories to be downloaded.</param>
        /// <param name="progressCallback">The callback to track progress of the folder download.</param>
        /// <param name="completionCallback">The callback to indicate completion of the folder download.</param>
        /// <param name="progressCallbackThrottle">The object that throttles the progress updates.</param>
        /// <returns>The status of the SFTP operation.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public SftpOperationState StartDownloadFolder(
            string remoteDirectory,
            string localDropFolder,
            bool includeSubdirectories,
            Action<FilesTransferProgressInfo> progressCallback,
            Action<SftpOperationState> completionCallback,
            UpdateThrottle progressCallbackThrottle)
        {
            // Restore connection in case it was dropped
            if (!RestoreConnectionIfNeeded().IsOkay)
                return _operationState;

            localDropFolder = RemoveTrailingPathSeparator(localDropFolder);

            // Check whether directory exists
            try
            {
                if (!_sftpClient.Exists(remoteDirectory))
                    return new SftpOperationState(CompletionStatus.ErrorDirectoryDoesNotExist);
            }
            catch (Exception ex)
            {
                CompleteOperation(ex, "Failed to confirm that directory '" + remoteDirectory + "' exists", remoteDirectory);
                return _operationState;
            }

            _downloadFolderProgressCallback = progressCallback;
            _downloadFolderCompletionCallback = completionCallback;
            _progressCallbackThrottle = progressCallbackThrottle;
            Utilities.Trace("Downloading folder '" + remoteDirectory + "' ...");

            // Set the default number of folder in the expected operation
            _operationState = new SftpOperationState(SftpOperation.DownloadFolder, new[]
            {
                new OperationStage
                {
                    Name = null, // Not used in download folder operation
                    ValueCap = 0
                }
            });
            _operationState.SetStatus(CompletionStatus.Okay);

            var dropRootPath = GetLocalFolderPath(remoteDirectory, localDropFolder);
            var thread = new Thread(DownloadFolder)
            {
                Name = "SFTP Download Folder " + _threadCount++
            };
            thread.Start(new DownloadParameters
            {
                RemoteRootDirectory = remoteDirectory,
                DropRootPath = dropRootPath,
                IncludeSubdirectories = includeSubdirectories
            });

            return _operationState;
        }

        /// <summary>
        /// Downloads the folder until channel is reset or completed and no more data is available from it.
        /// </summary>
        /// <param name="par">Parameter: DownloadParameters type.</param>
        private void DownloadFolder(object par)
        {
            var args = (DownloadParameters)par;
            var remoteDirectory = args.RemoteRootDirectory;
            var dropRootPath = args.DropRootPath;
            var includeSubdirectories = args.IncludeSubdirectories;
            _folderDownloadCanceled = false;
            _folderDownloadCurrentFile = string.Empty;
            var currentDir = CurrentDirectory;
            DownloadFolder(remoteDirectory, dropRootPath, includeSubdirectories);
            if (currentDir != null)
                ChangeCurrentDirectory(currentDir, true);

            if (_operationState.IsOkay)
            {
                if (_operationState.ProgressInfo.PercentTotal != 100)
                {
                    _operationState.ProgressInfo.PercentTotal = 100;
                    _downloadFolderProgressCallback?.Invoke(_operationState.ProgressInfo);
                }
                Utilities.TraceSuccess(("All files are downloaded"));
            }
            else
            {
                Utilities.Trace(("Not all files are downloaded"));
            }
            if (_downloadFolderCompletionCallback != null)
                _downloadFolderCompletionCallback(_operationState);
        }

        /// <summary>
        /// Downloads the remote directory to the local directory.
        /// </summary>
        /// <param name="remoteDirectory">Directory on server that will be downloaded (may or not include internal diretories) : remote.</param>
        /// <param name="localDropPath">The local directory to which to copy the remote directory : local.</param>
        /// <param name="recursive">if set to <c>true</c>, downloads subdirectories as well.</param>
        /// <returns><c>true</c> if directory is successfully downloaded.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool DownloadFolder(string remoteDirectory, string localDropPath, bool recursive)
        {
            if (_folderDownloadCanceled)
                return false;
            try
            {
                if (!ChangeDirectory(ref remoteDirectory).IsOkay)
                {
                    _operationState.ProgressInfo.AddSkippedFolder(remoteDirectory);
                    return true; // Skip folder and continue downloading
                }

                _operationState.ProgressInfo.AddProcessedFolder(CurrentDirectory);

                try
                {
                    Directory.CreateDirectory(localDropPath);
                }
                catch (Exception ex)
                {
                    CompleteOperation(ex, "Failed to create local directory " + localDropPath, localDropPath);
                    return false;
                }

                IEnumerable<SftpFile> directoryContent = null;
                try
                {
                    directoryContent = _sftpClient.ListDirectory(remoteDirectory);
                }
                catch (Exception ex)
                {
                    CompleteOperation(ex, "Server failed to return listing of directory " + remoteDirectory, remoteDirectory);
                    _operationState.ProgressInfo.UndoLastProcessedFolder(); ;
                    return false;
                }
                if (directoryContent == null)
                    return false;

                foreach (var sftpItem in directoryContent)
                {
                    if (_folderDownloadCanceled)
                        break;
                    if (sftpItem.IsRegularFile)
                    {
                        var localFilePath = Path.Combine(localDropPath, sftpItem.Name);
                        if (!IsInsideFolder(localDropPath, localFilePath))
                        {
                            Utilities.TraceWarning("Skipping file " + sftpItem.FullName + " because its name does not map into " + localDropPath);
                            _operationState.ProgressInfo.AddSkippedFile(sftpItem.FullName);
                            continue;
                        }
                        if (!DownloadFolderFile(sftpItem.FullName, localFilePath).IsOkay)
                        {
                            return false;
                        }
                    }
                    else if (sftpItem.IsDirectory && recursive && sftpItem.Name != "." && sftpItem.Name != "..")
                    {
                        var localFolderPath = Path.Combine(localDropPath, sftpItem.Name);
                        if (!IsInsideFolder(localDropPath, localFolderPath))
                        {
                            Utilities.TraceWarning("Skipping folder " + sftpItem.FullName + " because its name does not map into " + localDropPath);
                            _operationState.ProgressInfo.AddSkippedFolder(sftpItem.FullName);
                            continue;
                        }
                        if (!DownloadFolder(sftpItem.FullName, localFolderPath, recursive))
                            return false;
                    }
                }
            }
            catch (Exception ex)
            {
                CompleteOperation(ex, "Unexpected error occurred during download folder operation", _operationState.ProgressInfo.CurrentItem);
                return false;
            }
            return true;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            var root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts the synchronous download file operation: used for download folder (has multi-file completion callback).
        /// </summary>
        /// <remarks>Asynchronous version cannot be used because EndDownloadFolder() will not be called while download file operation is active.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private SftpOperationState DownloadFolderFile(string remoteSourceFilePath, string localDestinationFilePath)
        {
            _signalFolderFileCompleted.Reset();
            try
            {
                _operationState.ProgressInfo.CurrentItem = remoteSourceFilePath;
                _downloadFileStream = File.Create(localDestinationFilePath);
                _sftpDownloadAsyncResult = (SftpDownloadAsyncResult)_sftpClient.BeginDownloadFile(
                    remoteSourceFilePath,
                    _downloadFileStream,
                    DownloadFolderFileCompletionCallback,
                    null,
                    DownloadFolderFileProgressCallback);
                Utilities.Trace("Download for " + remoteSourceFilePath + " initiated");
            }
            catch (Exception ex)
            {
                _downloadFileStream?.Dispose();
                _downloadFileStream = null;
                CompleteOperation(
                    ex,
                    "Failed to initiate download of file '" + remoteSourceFilePath + "'",
                    remoteSourceFilePath);
                _signalFolderFileCompleted.Set();
            }
            _signalFolderFileCompleted.WaitOne();
            return _operationState;
        }

        /// <summary>
        /// The callback is invoked when progress of file download operation (in the folder operation) has changed.
        /// </summary>
        /// <param name="progress">The progress in bytes (ignored).</param>
        /// <remarks>
        /// Do not report actual progress, or the 'max' as file size. Just show progress that the application is alive.
        /// </remarks>
        private void DownloadFolderFileProgressCallback(ulong progress)
        {
            _operationState.IncrementProgressUnbounded();

            if (UpdateIsThrottled(_operationState.ProgressInfo.PercentTotal))
                return;

            _downloadFolderProgressCallback?.Invoke(_operationState.ProgressInfo);
        }

        /// <summary>
        /// The callback function is invoked when file in the download folder operation is downloaded.
        /// </summary>
        /// <param name="ar">The async result.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void DownloadFolderFileCompletionCallback(IAsyncResult ar)
        {
            try
            {
                _sftpClient.EndDownloadFile(ar);
                if (_downloadFileStream != null)
                {
                    _downloadFileStream.Flush();
                    _downloadFileStream.Dispose();
                    _downloadFileStream = null;
                }

                Utilities.Trace("Received download one file in folder completion callback");
            }
            catch (Exception ex)
            {
                _downloadFileStream?.Dispose();
                _downloadFileStream = null;
                CompleteOperation(ex, "Completion of downloading a folder file during completion callback resulted in error",
                    _operationState.ProgressInfo.CurrentItem);
            }

            if (_operationState == null)
            {
                Utilities.TraceError(("Received unexpected/outdated file in folder completion callback."));
            }
            else
            {
                // Update the download process
                var res = (SftpDownloadAsyncResult)ar;
                if (res.IsDownloadCanceled)
                {
                    _operationState.CompleteOperation(CompletionStatus.Canceled);
                }
                else
                {
                    var fileName = _operationState.ProgressInfo.CurrentItem;
                    if (fileName != null && _operationState.IsOkay)
                        _operationState.ProgressInfo.AddProcessedFile(fileName);

                    if (!UpdateIsThrottled(_operationState.ProgressInfo.PercentTotal))
                        _downloadFolderProgressCallback?.Invoke(_operationState.ProgressInfo);
                }
            }
            _signalFolderFileCompleted?.Set();
        }

        #endregion Download folder

        /// <summary>
        /// Updates the progress information and determines whether progress callbacks should be suppressed.
        /// </summary>
        /// <param name="percent">The percent progress.</param>
        /// <returns><c>true</c> to suppress progress callback: 100% callback is never suppressed.</returns>
        private bool UpdateIsThrottled(int percent)
        {
            if (percent == 100)
                return false; // Do not suppress callback at completion

            if (_progressCallbackThrottle != null && !_progressCallbackThrottle.IsUpdateAllowed())
                return true;
            return false;
        }

        /// <summary>
        /// Checks whether all folder served in the upload folder operation exist on the server.
        /// </summary>
        /// <param name="source">Local upload folder.</param>
        /// <param name="targetDirectory">Server directory.</param>
        /// <param name="errorCauseItem">During operation, this parameter points to item that causes failure of an operation (if any).</param>
        /// <returns><c>true</c> is all folders exist.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool AllRemoteFoldersExist(string source, string targetDirectory, ref string errorCauseItem)
        {
            var folders = Utilities.GetDirectoryFolders(source);
            var progress = 0L;
            foreach (var folder in folders)
            {
                if (_folderUploadCanceled)
                {
                    _operationState.CompleteOperation(CompletionStatus.Canceled);
                    return true;
                }
                var destinationFolder = targetDirectory + "/" + folder;
                try
                {
                    if (!_sftpClient.Exists(destinationFolder))
                    {
                        errorCauseItem = destinationFolder;
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    CompleteOperation(ex, "Failed to confirm that file '" + destinationFolder + "' exists", destinationFolder);
                    return false;
                }
                _operationState.ProgressInfo.AddProcessedFolder(destinationFolder);
                _operationState.ProgressInfo.CurrentItem = destinationFolder;
                _operationState.Update(0, ++progress);
                if (UpdateIsThrottled(_operationState.ProgressInfo.PercentTotal))
                    continue;
                if (_uploadFolderProgressCallback != null)
                    _uploadFolderProgressCallback(_operationState.ProgressInfo);
            }
            return true;
        }

        /// <summary>
        /// Checks whether any file served in the upload folder operation exists on the server.
        /// </summary>
        /// <param name="source">Local folder from which files are being uploaded.</param>
        /// <param name="targetDirectory">Server directory.</param>
        /// <param name="errorCauseItem">During operation, this parameter points to item that causes failure of an operation (if any).</param>
        /// <returns><c>true</c> if any file on the server has the same name.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool AnyRemoteFileExists(string source, string targetDirectory, ref string errorCauseItem)
        {
            var files = Utilities.GetDirectoryFiles(source);
            var progress = 0L;
            foreach (var file in files)
            {
                if (_folderUploadCanceled)
                {
                    _operationState.CompleteOperation(CompletionStatus.Canceled);
                    return true;
                }
                var destinationFile = targetDirectory + "/" + file;
                try
                {
                    if (_sftpClient.Exists(destinationFile))
                    {
                        errorCauseItem = destinationFile;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    CompleteOperation(ex, "Server failed to confirm that file " + destinationFile + " exists", destinationFile);
                    return false;
                }
                _operationState.ProgressInfo.AddProcessedFile(destinationFile);
                _operationState.ProgressInfo.CurrentItem = destinationFile;
                _operationState.Update(1, ++progress);
                if (UpdateIsThrottled(_operationState.ProgressInfo.PercentTotal))
                    continue;
                if (_uploadFolderProgressCallback != null)
                    _uploadFolderProgressCallback(_operationState.ProgressInfo);
            }
            return false;
        }

        /// <summary>
        /// Downloads the file with full path specified on the UNIX server to the specified directory on the client system,
        /// preserving the file name.
        /// </summary>
        /// <param name="fileName">Full path of the regular file with full path on the UNIX server</param>
        /// <param name="localDropFolder">Target directory on client system: will copy the file preserving its name.</param>
        /// <returns>The status of the SFTP operation.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "False positive")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public SftpOperationState DownloadFile(string fileName, string localDropFolder)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentNullException("fileName");

            Utilities.Trace("Executing request to download file " + fileName);

            // Restore connection in case it was dropped
            if (!RestoreConnectionIfNeeded().IsOkay)
                return _operationState;

            var operationState = new SftpOperationState(CompletionStatus.None);
            FileStream downloadFileStream = null;
            string destinationPath = null;
            try
            {
                destinationPath = Path.Combine(localDropFolder, Path.Combine(fileName.Split('/')));
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                downloadFileStream = File.Create(destinationPath);
                _sftpClient.DownloadFile(fileName, downloadFileStream);
            }
            catch (Exception ex)
            {
                operationState.CompleteOperation(ex, fileName);
            }
            finally
            {
                if (downloadFileStream != null)
                {
                    downloadFileStream.Flush();
                    downloadFileStream.Dispose();
                }
            }

            // In case operation completed and no errors occurred set completion status to Okay
            if (operationState.CompletionStatus == CompletionStatus.None)
                operationState.CompleteOperation();
            // Remove the local file if operation did not succeed
            if (!operationState.IsOkay && destinationPath != null)
            {
                try
                {
                    File.Delete(destinationPath);
                }
                catch (Exception ex)
                {
                    Utilities.TraceSuccess(("Failed to delete local incompletely downloaded file due to an exception " + ex.Message));
                }
            }

            Utilities.TraceSuccess(("Request to download file completed"));

            return operationState;
        }

        /// <summary>
        /// Deletes the remote files specified with full path on the server.
        /// File names may include full file path along with wild cards ? and *. 
        /// </summary>
        /// <param name="fileNames">Files with full path and name</param>
        /// <returns>The status of the operation.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "False positive")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public SftpOperationState DeleteFiles(string fileNames)
        {
            if (string.IsNullOrWhiteSpace(fileNames))
                throw new ArgumentNullException("fileNames");

            // Only full or explicitly relative paths are accepted
            if (!fileNames.StartsWith("/", StringComparison.Ordinal) && !fileNames.StartsWith("./", StringComparison.Ordinal))
                throw new ArgumentException("Full path of files must be specified", "fileNames");

            // Restore connection in case it was dropped
            if (!RestoreConnectionIfNeeded().IsOkay)
                return _operationState;

            _operationState = new SftpOperationState(CompletionStatus.Okay);
            var matches = new List<string>();

            // "Determine files to delete: no wild card
            if (!fileNames.Contains("*"))
            {
                matches.Add(fileNames);
            }
            else
            {
                try
                {
                    var serverDir = GetServerDirectory(fileNames);
                    var files = _sftpClient.ListDirectory(serverDir);
                    var pattern = GetShortWildCardName(fileNames);
                    foreach (var file in files)
                    {
                        if (file.IsRegularFile && Utilities.WildCardMatch(file.Name, pattern))
                        {
                            matches.Add(file.FullName);
                        }
                        else
                        {
                            if (!file.IsDirectory && Utilities.WildCardMatch(file.Name, pattern))
                                matches.Add(file.FullName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CompleteOperation(ex, "Failed to list directory for the Delete files operation", fileNames);
                    return _operationState;
                }
            }

            if (_operationState.IsOkay && matches.Count > 0)
            {
                foreach (string match in matches)
                {
                    Utilities.Trace("Executing request to delete file " + match);
                    try
                    {
                        _sftpClient.DeleteFile(match);
                        _operationState.ProgressInfo.AddProcessedFile(match);
                    }
                    catch (Exception ex)
                    {
                        CompleteOperation(ex, "Failed to delete file " + match, match);
                        _operationState.ProgressInfo.AddSkippedFile(match);
                        return _operationState;
                    }
                }
            }
            // In case operation completed and no errors occurred set completion status to Okay
            if (_operationState.ProgressInfo.ProcessedFiles.Count == matches.Count)
            {
                CompleteOperation();
            }
            else if (_operationState.ProgressInfo.ProcessedFiles.Count == 0)
            {
                if (_operationState.CompletionStatus == CompletionStatus.Okay)
                    _operationState.CompleteOperation(CompletionStatus.ErrorGeneric);
            }
            else
                _operationState.CompleteOperation(CompletionStatus.PartialResult);

            Utilities.TraceSuccess(string.Format("Request to delete {0} files completed", matches.Count));

            return _operationState;
        }

        /// <summary>
        /// Deletes the regular files of the current server directory, keeping the running operation's state.
        /// </summary>
        /// <returns>The status of the running operation.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private SftpOperationState DeleteServerFiles()
        {
            foreach (var file in _sftpClient.ListDirectory(".").Where(f => f.IsRegularFile))
            {
                Utilities.Trace("Executing request to delete file " + file.FullName);
                try
                {
                    _sftpClient.DeleteFile(file.FullName);
                    _operationState.ProgressInfo.AddProcessedFile(file.FullName);
                }
                catch (Exception ex)
                {
                    CompleteOperation(ex, "Failed to delete file " + file.FullName, file.FullName);
                    _operationState.ProgressInfo.AddSkippedFile(file.FullName);
                    break;
                }
            }
            return _operationState;
        }

        private static string GetShortWildCardName(string fileNames)
        {
            var pos = fileNames.LastIndexOf('/');
            if (pos < 0)
                return fileNames;
            if (pos == fileNames.Length - 1)
                return "*.*";
            return fileNames.Substring(pos + 1);
        }

        private static string GetServerDirectory(string fileNames)
        {
            var pos = fileNames.LastIndexOf('/');
            if (pos < 0)
                return ".";
            if (pos == fileNames.Length - 1)
                return fileNames;
            return fileNames.Substring(0, pos);
        }

        /// <summary>
        /// Restores the connection in case server closes it for inactivity while client is sending no operation requests.
        /// </summary>
        /// <returns>The status of the connect operation.</returns>
        private SftpOperationState RestoreConnectionIfNeeded()
        {
            if (_sftpClient.IsConnected)
                return new SftpOperationState(CompletionStatus.Okay);
            Utilities.Trace("Reconnecting...");
            var reconnect = Connect();
            Utilities.Trace("Reconnected");
            return reconnect;
        }

        /// <summary>
        /// Connects the SFTP client to the remote server.
        /// </summary>
        /// <returns>The status of the connect operation.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "The only important fact is that we are no longer connected")]
        private SftpOperationState Connect()
        {
            try
            {
                _sftpClient.Connect();
                CompleteOperation();
            }
            catch (Exception ex)
            {
                ServerState = ServerState.FailedToConnect;
                CompleteOperation(ex, "Failed to connect to SFTP server", CompletionStatus.CommCannotConnect, null);
            }

            return _operationState;
        }

        /// <summary>
        /// Completes the operation.
        /// </summary>
        /// <param name="ex">Occurred exception, if one was thrown.</param>
        /// <param name="traceMessage">Message to trace (if any).</param>
        /// <param name="specificStatus">If final status is generic, specific may be provided.</param>
        /// <param name="causeItem">The item that caused operation to fail, if any.</param>
        private void CompleteOperation(Exception ex, string traceMessage, CompletionStatus specificStatus, string causeItem)
        {
            if (_operationState == null)
                _operationState = new SftpOperationState(new long[0]);
            _operationState.CompleteOperation(ex, causeItem);
            if (traceMessage != null)
            {
                if (ex != null)
                {
                    Utilities.TraceError(string.Format("{0} due to exception {1}: {2}", traceMessage, ex.GetType(), ex.Message));
                }
                else
                {
                    Utilities.Trace(traceMessage);
                }
            }
            if (specificStatus != CompletionStatus.None)
            {
                if (_operationState.CompletionStatus == CompletionStatus.ErrorGeneric ||
                    _operationState.CompletionStatus == CompletionStatus.ErrorSshGeneric ||
                    _operationState.CompletionStatus == CompletionStatus.ExceptionGeneric)
                    _operationState.CompletionStatus = specificStatus;
            }
        }

        private void CompleteOperation(Exception ex, string traceMessage, string causeItem)
        {
            CompleteOperation(ex, traceMessage, CompletionStatus.None, causeItem);
        }

        private void CompleteOperation()
        {
            if (_operationState == null)
                _operationState = new SftpOperationState(CompletionStatus.Okay);
            _operationState.CompleteOperation();
        }

        #endregion Public methods

        #region IDisposable Support

        private bool _disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    if (_sftpClient != null)
                        _sftpClient.Dispose();
                    if (_signalFolderFileCompleted != null)
                        _signalFolderFileCompleted.Dispose();
                }

                _disposedValue = true;
            }
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Support

        #region Auxiliary classes

        private class UploadParameters
        {
            public string Source { get; set; }
            public string TargetDirectory { get; set; }
            public bool OverwriteFiles { get; set; }
            public bool VacateFolders { get; set; }
        }

        private class DownloadParameters
        {
            public string RemoteRootDirectory { get; set; }
            public string DropRootPath { get; set; }
            public bool IncludeSubdirectories { get; set; }
        }

        #endregion Auxiliary classes
    }
}
