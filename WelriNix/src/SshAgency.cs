/*
 * A static front end that keeps at most one SFTP agent and one SSH terminal agent in static fields
 * and forwards calls to them. ConnectSftp must succeed before any SFTP operation; each operation
 * throws InvalidOperationException when no agent exists, delegates to the agent, then copies the
 * resulting status and message into LastErrorCode and LastErrorMessage. The Start methods store
 * the caller's callbacks in single static slots and hand the agent private wrapper callbacks
 * instead. These wrappers run under one shared lock, and the completion wrapper also cleans up any
 * temporary extraction folder before forwarding. Starting a new operation replaces the callbacks
 * of the previous one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;

namespace WelriNix
{
  
    /// <summary>
    /// Provides access to all SSH/SFTP "actions"
    /// </summary> 
    public static class SshAgency
    {
        #region SFTP Members

        #region Public Members
        /// <summary>
        /// Gets the last known error code resulting from an SFTP operation; 
        /// </summary>
        /// <remarks>
        /// The overall operation might have succeeded, but some individual operations may have failed   
        /// </remarks>
        public static CompletionStatus LastErrorCode { get; internal set; } =
            CompletionStatus.None;

        /// <summary>
        /// Always set together with LastErrorCode by the UpdateLastCodeAndMessage helpers; on the
        /// SSH path the text is produced from the status by
        /// VerboseCompletionStatus.MapStatusToMessage.
        /// </summary>
        public static string LastErrorMessage { get; internal set; }

        /// <summary>
        /// Value indicating whether connection to server has been established
        /// </summary>
        /// <remarks>
        /// This is a convenience function only: clients should check the return value from
        /// the call to <see cref="ConnectSftp"/> instead of using this value before attempting 
        /// operations
        /// </remarks>
        public static bool ConnectedSftp
        {
            // Becomes false as soon as the agent field is cleared, which happens after a failed
            // connect and after DisconnectSftp.
            get { return s_sftpAgent != null && s_sftpAgent.ServerState == ServerState.Connected; }
        }

        /// <summary>
        /// Gets the name of the current directory
        /// </summary>
        public static string CurrentSftpDirectory
        {
            get
            {
                // Yields null when there is no agent, unlike the operations below, which throw.
                return s_sftpAgent?.CurrentDirectory;
            }
        }

        /// <summary>
        /// Gets a collection of all the files that are in the current directory 
        /// </summary> 
        internal static ReadOnlyCollection<ServerFile> DirectoryFiles
        {
            // Also yields null when there is no agent.
            get { return s_sftpAgent?.DirectoryFiles; }
        }
        public static ReadOnlyCollection<string> DirectoryFolders
        {
            get { return s_sftpAgent?.DirectoryFolders; }
        }

        /// <summary>
        /// Connects to the specified server and logs in to it
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException">Already connected</exception>
        public static string ConnectSftp(string host, int port, string user, string password)
        {
            // Only one SFTP session can exist at a time; the caller must call DisconnectSftp with
            // the returned id before connecting again.
            if (s_sftpAgent != null)
            {
                throw new InvalidOperationException("Already connected");
            }

            s_sftpAgent = new SftpAgent(host, port, user, password);
            // The outcome is judged from ServerState afterwards, not from a return value.
            s_sftpAgent.Connect(null);

            string sessionId = null;

            if (s_sftpAgent.ServerState != ServerState.Connected)
            {
                // The status must be copied before Dispose, because UpdateLastCodeAndMessageSftp
                // reads it from s_sftpAgent; clearing the field lets a later ConnectSftp try
                // again, and null is returned.
                UpdateLastCodeAndMessageSftp();
                s_sftpAgent.Dispose();
                s_sftpAgent = null;
            }
            else
            {
                // FullAddress becomes the session id, and DisconnectSftp compares against it
                // exactly.
                sessionId = s_sftpAgent.FullAddress;
            }
            return sessionId; 
        }

        /// <summary>
        /// Disconnects an existing Configured session. Usually as a result of an unexpected closure or by user input since the other end will close a terminated
        /// session automatically
        /// </summary>
        /// <returns></returns>
        public static bool DisconnectSftp(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
                return false;

            // A null, empty or stale id returns false and leaves the current session untouched.
            if (s_sftpAgent == null || (s_sftpAgent.FullAddress != sessionId))
                return false;

            // The status is captured while the agent still exists, before Disconnect and Dispose.
            UpdateLastCodeAndMessageSftp();
            s_sftpAgent.Disconnect();
            s_sftpAgent.Dispose();
            s_sftpAgent = null;
            return true;
        }


        /// <summary>
        /// Stops any sftp operation that is running
        /// </summary>
        public static void CancelOperation()
        {
            // Does nothing when neither agent exists.
            if (s_sftpAgent == null && s_sshTerminalAgent == null)
            {
                return;
            }
            
            // An SFTP session stays connected while diagnostics run, so both agents are cancelled
            if (s_sftpAgent != null)
            {
                // Each agent is checked on its own, so a running operation on either path is
                // cancelled whatever the state of the other.
                s_sftpAgent.CancelOperation();
            }
            if (s_sshTerminalAgent != null)
            {
                s_sshTerminalAgent.CancelOperation();
            }
        }
        #endregion // Public Members

        #region Private Members

        /// <summary>
        /// All Start methods and all wrapper callbacks take this lock, so swapping the external
        /// callbacks never interleaves with delivering them. The caller's callbacks also run while
        /// the lock is held.
        /// </summary>
        private static readonly object s_callbackGuard = new object();
        private static SftpAgent s_sftpAgent;

        /// <summary>
        /// Set only when StartUploadFolder extracted a compressed source; the completion wrapper
        /// deletes it and then sets it back to null.
        /// </summary>
        private static string s_extractLocation;
        /// <summary>
        /// Single slot: each Start call overwrites the callbacks of whatever operation ran before.
        /// </summary>
        private static SftpProgressCallback s_externalSftpProgressCallback;
        private static SftpCompletionCallback s_externalSftpCompletionCallback;
        /// <summary>
        /// Reset by each Start method and set by the first SFTP progress callback. The completion
        /// wrapper waits on it so the caller sees at least one progress update before completion,
        /// or until the wait times out.
        /// </summary>
        private static readonly ManualResetEvent s_atLeastOneProgressCompletedSignal = 
            new ManualResetEvent(false);

        private static void SftpProgressCallback(FilesTransferProgressInfo progressInfo)
        {
            lock (s_callbackGuard)
            {
                s_externalSftpProgressCallback?.Invoke(progressInfo);
                // The signal is set after the caller's callback returns, so a waiting completion
                // wrapper cannot overtake that update.
                s_atLeastOneProgressCompletedSignal.Set();
            }
        }

        /// <summary>
        /// Requires s_sftpAgent to be non-null, because it reads status and message directly from
        /// the agent.
        /// </summary>
        private static void UpdateLastCodeAndMessageSftp()
        {
            LastErrorCode = s_sftpAgent.CompletionStatus;
            LastErrorMessage = s_sftpAgent.CompletionMessage;
        }
        /// <summary>
        /// Overload used where the operation returns its own state object.
        /// </summary>
        private static void UpdateLastCodeAndMessageSftp(SftpOperationState state)
        {
            LastErrorCode = state.CompletionStatus;
            LastErrorMessage = state.CompletionMessage;
        }
        private static void UpdateLastCodeAndMessageSsh(CompletionStatus status)
        {
            LastErrorCode = status;
            LastErrorMessage = VerboseCompletionStatus.MapStatusToMessage(status);
        }

        internal static bool ChangeDirectory(string path)
        {
            if (s_sftpAgent == null)
                throw new InvalidOperationException("Not connected to SFTP server");

            // Returns only whether the agent reported success; any status detail is not copied
            // into LastErrorCode.
            return s_sftpAgent.ChangeDirectory(path, true).IsOkay;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static void SftpCompletionCallback(SftpOperationState operationState)
        {
            const double timeoutSeconds = 3.0;
            // The wait happens outside the lock on purpose. If it held s_callbackGuard, the
            // progress wrapper could never enter to set the signal, and the wait would always run
            // the full 3 seconds.
            bool signaled = s_atLeastOneProgressCompletedSignal.WaitOne(TimeSpan.FromSeconds(timeoutSeconds));

            if (!signaled)
            {
                Utilities.TraceWarning($"Proceeding with processing of completion callback with no progress callback received after waiting for {timeoutSeconds} seconds");
            }

            lock (s_callbackGuard)
            {
                if (s_extractLocation != null)
                {
                    try
                    {
                        // This is a recursive delete. A failure is only traced, and the field is
                        // cleared either way.
                        Directory.Delete(s_extractLocation, true);
                    }
                    catch (Exception ex)
                    {
                        Utilities.TraceWarning(
                            "Unable to clean-up temporary extraction location " + s_extractLocation +
                            " due to an exception: " + ex.Message);
                    }
                    s_extractLocation = null;
                }

                // The recorded status comes from the agent rather than from operationState.
                UpdateLastCodeAndMessageSftp();

                s_externalSftpCompletionCallback?.Invoke(operationState);
            }
        }
    
    #region Download a single file

        public static SftpOperationState StartDownloadFile(string fileName, string localDropFolder,  long remoteFileSize, SftpProgressCallback progressCallback, SftpCompletionCallback completionCallback)
        {
            // The null check, signal reset and callback swap happen under the lock, so a callback
            // from an earlier operation never sees a half-updated set of callbacks.
            lock (s_callbackGuard)
            {
                if (s_sftpAgent == null)
                    throw new InvalidOperationException("Not connected to SFTP server");

                // Resetting before the start keeps a signal left over from an earlier operation
                // from satisfying this operation's completion wait.
                s_atLeastOneProgressCompletedSignal.Reset();

                s_externalSftpProgressCallback = progressCallback;
                s_externalSftpCompletionCallback = completionCallback;

                // UpdateThrottle(100, 500) allows every call in the first 100 ms, then only calls
                // more than 500 ms after the last allowed one. For example, calls at 50, 400 and
                // 551 ms give yes, no, yes.
                SftpOperationState state = s_sftpAgent.StartDownloadFile(fileName, localDropFolder, remoteFileSize,
                    SftpProgressCallback, SftpCompletionCallback, new UpdateThrottle(100, 500));

                UpdateLastCodeAndMessageSftp(state);
                return state;
            }
        }

        #endregion //Download a single file

        #region Upload a single file

        public static SftpOperationState StartUploadFile(string source, string targetDirectory, SftpProgressCallback progressCallback, SftpCompletionCallback completionCallback)
        {
            lock (s_callbackGuard)
            {
                if (s_sftpAgent == null)
                    throw new InvalidOperationException("Not connected to SFTP server");

                var fi = new FileInfo(source);

                // A missing local file returns an error state straight away, without touching
                // LastErrorCode or the stored callbacks.
                if (!fi.Exists)
                {
                    return new SftpOperationState(CompletionStatus.ErrorFileDoesNotExist);
                }

                s_atLeastOneProgressCompletedSignal.Reset();

                s_externalSftpProgressCallback = progressCallback;
                s_externalSftpCompletionCallback = completionCallback;

                SftpOperationState state = s_sftpAgent.StartUploadFile(source, targetDirectory, SftpProgressCallback, SftpCompletionCallback,
                    new UpdateThrottle(100, 500));

                // Here the status is read from the agent, not from the returned state.
                UpdateLastCodeAndMessageSftp();
                return state;
            }
        }

        #endregion //Upload a single file

        #region Upload a folder

        public static SftpOperationState StartUploadFolder(string source, string targetDirectory, bool overwriteFiles, bool vacateSubfolders,
            SftpProgressCallback progressCallback, SftpCompletionCallback completionCallback)
        {
            lock (s_callbackGuard)
            {
                if (s_sftpAgent == null)
                    throw new InvalidOperationException("Not connected to SFTP server");

                // Cleared first, so the completion wrapper deletes only a folder that this call
                // extracted.
                s_extractLocation = null;

                // When the source is not a directory, it is tried as a compressed folder. On
                // success the extracted path replaces the source and is remembered for deletion.
                if (!Directory.Exists(source))
                {
                    // There are two formats of this method, source can also point to an existing compressed 

                    if (Utilities.TryExtractingCompressedFolder(source, ref s_extractLocation))
                    {
                        source = s_extractLocation;
                    }
                    else
                    {
                        // Returned without starting anything or changing LastErrorCode.
                        return new SftpOperationState(CompletionStatus.ErrorSourceDirectoryDoesNotExist);
                    }
                }

                s_atLeastOneProgressCompletedSignal.Reset();

                s_externalSftpProgressCallback = progressCallback;
                s_externalSftpCompletionCallback = completionCallback;


                SftpOperationState state = s_sftpAgent.StartUploadFolder(source, targetDirectory, overwriteFiles, vacateSubfolders, SftpProgressCallback, SftpCompletionCallback,
                    new UpdateThrottle(100, 500));

                UpdateLastCodeAndMessageSftp();
                return state;
            }
        }

        #endregion //Upload a folder

        #region Download a folder

        internal static SftpOperationState StartDownloadFolder(string remoteDirectory, string localDropFolder, bool includeSubdirectories, SftpProgressCallback progressCallback, SftpCompletionCallback completionCallback)
        {
            lock (s_callbackGuard)
            {
                if (s_sftpAgent == null)
                    throw new InvalidOperationException("Not connected to SFTP server");

                s_atLeastOneProgressCompletedSignal.Reset();

                s_externalSftpProgressCallback = progressCallback;
                s_externalSftpCompletionCallback = completionCallback;

                SftpOperationState state = s_sftpAgent.StartDownloadFolder(remoteDirectory, localDropFolder, includeSubdirectories, SftpProgressCallback, SftpCompletionCallback,
                    new UpdateThrottle(100, 500));

                UpdateLastCodeAndMessageSftp(state);
                return state;
            }
        }

        #endregion // Download a folder

        #region List Directory

        /// <summary>
        /// Synchronous and unlocked; a null target becomes ".", the path of the current directory.
        /// </summary>
        public static SftpOperationState ListDirectory(string targetDirectory, bool includeSubdirectories)
        {
            if (s_sftpAgent == null)
                throw new InvalidOperationException("Not connected to SFTP server");

            if (targetDirectory == null)
                targetDirectory = ".";

           
            SftpOperationState state = s_sftpAgent.ListDirectory(targetDirectory, includeSubdirectories);

            UpdateLastCodeAndMessageSftp(state);
            return state;
        }

        #endregion //List Directory

        #region Download a single file

        public static SftpOperationState DownloadFile(string fileName, string localDropFolder)
        {
            // Empty or whitespace-only arguments are rejected with ArgumentNullException, just
            // like null.
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentNullException(nameof(fileName));

            if (string.IsNullOrWhiteSpace(localDropFolder))
                throw new ArgumentNullException(nameof(localDropFolder));

            if (s_sftpAgent == null)
                throw new InvalidOperationException("Not connected to SFTP server");

            SftpOperationState state = s_sftpAgent.DownloadFile(fileName, localDropFolder);

            UpdateLastCodeAndMessageSftp(state);
            return state;
        }

        #endregion //Download a single file

        #region Delete Files

        public static SftpOperationState DeleteFiles(string fileNames)
        {
            // Takes a single string; null and empty are both rejected.
            if (fileNames == null || fileNames.Length < 1)
                throw new ArgumentNullException(nameof(fileNames));

            if (s_sftpAgent == null)
                throw new InvalidOperationException("Not connected to SFTP server");

            SftpOperationState state = s_sftpAgent.DeleteFiles(fileNames);
          
            // The status is read from the agent, not from the returned state.
            UpdateLastCodeAndMessageSftp();
            return state;
        }

        #endregion //Delete Files

        #endregion // Private Members

        #endregion // SFTP Members


        #region DGD Collection via ssh

        #region Private Members

        /// <summary>
        /// Replaced on each StartRetrieveDiagnostics call; cleared when a start reports failure and
        /// again in the completion wrapper.
        /// </summary>
        private static SshTerminalAgent s_sshTerminalAgent;

        private static SshTerminalProgressCallback s_externalSshTerminalProgressCallback;
        private static SshTerminalCompletionCallback s_externalSshTerminalCompletionCallback;

        #endregion

        /// <summary>
        /// Creates a fresh terminal agent with its own connection parameters, so no SFTP connection
        /// is needed. Any exception is traced and turned into ErrorFailed; on success LastErrorCode
        /// is left for the completion wrapper to set.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static  CompletionStatus StartRetrieveDiagnostics(string host, int port, string user, string password, 
            string meter, string factoryPassword, string logFile, int timeoutSeconds, string[] commands, 
            SshTerminalProgressCallback progressCallback, SshTerminalCompletionCallback completionCallback)
        {
            lock (s_callbackGuard)
            {
                // The shared signal is reset here as well, although on this path only the SFTP
                // progress wrapper would set it.
                s_atLeastOneProgressCompletedSignal.Reset();

                s_externalSshTerminalProgressCallback = progressCallback;
                s_externalSshTerminalCompletionCallback = completionCallback;

                CompletionStatus result;

                try
                {
                    s_sshTerminalAgent = new SshTerminalAgent(timeoutSeconds);

                    result = s_sshTerminalAgent.StartRetrieveDiagnostics(host, port, user, password, meter, factoryPassword, logFile,
                         commands, SshTerminalProgressCallback, SshTerminalCompletionCallback);

                    // A failed start records its status immediately, since the agent is disposed
                    // here and no completion is expected from it.
                    if (!result.IsOkay())
                    {
                        // When the start fails, the agent is disposed and the reference dropped, so
                        // CancelOperation no longer reaches this agent.
                        s_sshTerminalAgent.Dispose();
                        s_sshTerminalAgent = null;
                        UpdateLastCodeAndMessageSsh(result);
                    }
                }
                catch (Exception ex)
                {
                    string message = "Unexpected error occurred during retrieval of DGD diagnostics " + ex;
                    Utilities.TraceError(message);

                    result = CompletionStatus.ErrorFailed;
                    UpdateLastCodeAndMessageSsh(result);
                }

                return result;
            }
        }

        /// <summary>
        /// Unlike the SFTP wrapper, this one only forwards the update and does not set the progress
        /// signal.
        /// </summary>
        private static void SshTerminalProgressCallback(ProgressInfo progressInfo)
        {
            lock (s_callbackGuard)
            {
                s_externalSshTerminalProgressCallback?.Invoke(progressInfo);
            }
        }

        private static void SshTerminalCompletionCallback(CompletionStatus status)
        {
            lock (s_callbackGuard)
            {
                // The status is recorded before the caller's callback runs, so LastErrorCode
                // already reflects the outcome inside that callback.
                UpdateLastCodeAndMessageSsh(status);

                s_externalSshTerminalCompletionCallback?.Invoke(status);

                // The agent is disposed only after the caller's callback returns; the null check
                // covers a reference that has already been cleared.
                if (s_sshTerminalAgent != null)
                {
                    s_sshTerminalAgent.Dispose();
                    s_sshTerminalAgent = null;
                }
            }
        }

        #endregion
    }
}
