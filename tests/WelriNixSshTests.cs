/*
 * Integration tests drive SshAgency's SFTP, terminal-diagnostics and TLS calls, the Utilities
 * archive helpers and the Tools Test SSH dialog against live peers, reading host, ports and
 * credentials from environment settings. Each test instance gets a fresh local temp folder and a
 * uniquely named remote folder, both made through a separate SftpClient connection, and Dispose
 * releases any SshAgency session before deleting both trees. Tests call Connect to open the single
 * SshAgency session and change into their remote folder. Asynchronous transfers go through Run,
 * which blocks on the completion callback and collects progress percentages. Error results are
 * checked on the returned state and, through ReportedAsLastError, against LastErrorCode and
 * LastErrorMessage.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Text;
using System.Threading;
using Renci.SshNet;
using WelriNix;
using Xunit;

namespace Tests
{
    /// <summary>Against the peers that scripts/peers.sh starts, found through the settings in scripts/peers.env.</summary>
    [Collection("window")]
    public class WelriNixSshTests : IDisposable
    {
        /// <summary>
        /// Throws with the variable's name, so a run without the settings fails at once with a
        /// readable message instead of a null value further on. It is read on every access, because
        /// Host and the other settings are properties rather than cached fields.
        /// </summary>
        internal static string Setting(string name) => Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: run the tests through scripts/test.sh");
        internal static string Host => Setting("WELRINIX_HOST");
        /// <summary>
        /// Parsed again on each access; a value that is not a number makes int.Parse throw
        /// FormatException in whichever test reads it first.
        /// </summary>
        internal static int SshPort => int.Parse(Setting("WELRINIX_SSH_PORT"));
        static string User => Setting("WELRINIX_SFTP_USER");
        static string Password => Setting("WELRINIX_SFTP_PASSWORD");

        /// <summary>
        /// A GUID-named folder under the system temp path, so repeated or overlapping runs never
        /// share local files; the constructor creates it and Dispose deletes it recursively.
        /// </summary>
        readonly string _local = Path.Combine(Path.GetTempPath(), "welrinix-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set in the constructor to the SFTP working directory plus "/t" and the first eight hex
        /// digits of a GUID, for example "&lt;working dir&gt;/t3f2a9c01".
        /// </summary>
        readonly string _remote;
        /// <summary>
        /// The id from ConnectSftp, or null when the test never called Connect; Dispose disconnects
        /// only when it is set.
        /// </summary>
        string _session;

        /// <summary>
        /// The shared window fixture of the "window" collection; only the Tools Test SSH test uses
        /// it in this class.
        /// </summary>
        readonly WindowFixture _w;

        public WelriNixSshTests(WindowFixture w)
        {
            _w = w;
            Directory.CreateDirectory(_local);
            // Setup goes through its own SftpClient rather than SshAgency, so preparing the folder
            // does not depend on the code under test.
            _remote = Remote(c => c.WorkingDirectory) + "/t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Remote(c => c.CreateDirectory(_remote));
        }

        public void Dispose()
        {
            // Only tests that went through Connect have a session to release; the rest leave
            // _session null.
            if (_session != null)
                SshAgency.DisconnectSftp(_session);
            // DeleteTree empties each folder before removing it, because an SFTP directory removal
            // needs the directory to be empty.
            Remote(c => DeleteTree(c, _remote));
            Directory.Delete(_local, true);
        }

        /// <summary>
        /// Opens a new connection for each call and disposes it once the action returns, so helper
        /// calls stay independent of SshAgency's session and of one another. The result is taken
        /// before the using block closes the client.
        /// </summary>
        static T Remote<T>(Func<SftpClient, T> action)
        {
            using (var client = new SftpClient(Host, SshPort, User, Password))
            {
                client.Connect();
                return action(client);
            }
        }

        /// <summary>
        /// Wraps the action in a Func that returns null, so both overloads share one connect and
        /// dispose path.
        /// </summary>
        static void Remote(Action<SftpClient> action) => Remote<object>(c => { action(c); return null; });

        static void DeleteTree(SftpClient client, string path)
        {
            // The listing includes "." and ".."; recursing into them would revisit the folder
            // itself or climb to its parent.
            foreach (var entry in client.ListDirectory(path).Where(e => e.Name != "." && e.Name != ".."))
            {
                if (entry.IsDirectory)
                    DeleteTree(client, entry.FullName);
                else
                    client.DeleteFile(entry.FullName);
            }
            // Runs only after the loop has removed every file and subfolder.
            client.DeleteDirectory(path);
        }

        void Put(string remotePath, string text) => Remote(c => c.WriteAllText(remotePath, text));

        /// <summary>
        /// Returns an absolute path under _local and creates its parent folders. With text null no
        /// file is written, which gives a path to a file that does not exist, such as
        /// Local("none.txt"), or one the caller fills itself.
        /// </summary>
        string Local(string relative, string text = null)
        {
            var path = Path.Combine(_local, relative);
            // For "src/deep/two.txt" this creates ".../src/deep" with any missing parents; for a
            // bare name it touches only _local, which already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (text != null)
                File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Stores the session for Dispose, then changes into _remote so that relative names like
        /// "a.txt" in later calls resolve inside the test's own folder.
        /// </summary>
        void Connect()
        {
            _session = SshAgency.ConnectSftp(Host, SshPort, User, Password);
            Assert.NotNull(_session);
            Assert.True(SshAgency.ChangeDirectory(_remote));
        }

        /// <summary>Runs an asynchronous operation and waits for its completion callback; returns it with the progress seen.</summary>
        /// <remarks>Progress callbacks come on pool threads, in any order, and may still come after the completion callback.</remarks>
        static (SftpOperationState Started, SftpOperationState Completed, ConcurrentQueue<int> Progress) Run(
            Func<SftpProgressCallback, SftpCompletionCallback, SftpOperationState> start)
        {
            // The completion callback writes completed and then sets done; the test thread reads
            // completed only after done.Wait, so the write is seen.
            var done = new ManualResetEventSlim();
            var progress = new ConcurrentQueue<int>();
            SftpOperationState completed = null;
            // Each progress callback queues only its PercentTotal value.
            var started = start(p => progress.Enqueue(p.PercentTotal), s =>
            {
                completed = s;
                done.Set();
            });
            // A started state with Operation None means no completion callback is expected, so the
            // wait is skipped and Completed comes back null; otherwise a missing callback within
            // 60 seconds fails the test.
            if (started.Operation != SftpOperation.None)
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "no completion callback");
            return (started, completed, progress);
        }

        /// <summary>Waits, up to a bounded time, for the 100 % progress callback of an operation that <see cref="Run"/> ran.</summary>
        static bool Reaches100(ConcurrentQueue<int> progress) => SpinWait.SpinUntil(() => progress.Contains(100), TimeSpan.FromSeconds(10));

        /// <summary>Asserts that LastErrorCode and LastErrorMessage give the status of the state that a call returned.</summary>
        static SftpOperationState ReportedAsLastError(SftpOperationState state)
        {
            // Comparing tuples checks code and message in one assert, for example
            // (ErrorSshPathNotFound, message) against (LastErrorCode, LastErrorMessage). The state
            // is returned so that callers can chain on it.
            Assert.Equal((state.CompletionStatus, state.CompletionMessage), (SshAgency.LastErrorCode, SshAgency.LastErrorMessage));
            return state;
        }

        [Fact]
        public void ConnectGivesTheSessionIdAndDisconnectRefusesAStaleOne()
        {
            // A wrong password yields no session id, an authentication error code and no
            // connection.
            Assert.Null(SshAgency.ConnectSftp(Host, SshPort, User, "wrong"));
            Assert.Equal(CompletionStatus.ErrorSshAuthentication, SshAgency.LastErrorCode);
            Assert.False(SshAgency.ConnectedSftp);

            var session = SshAgency.ConnectSftp(Host, SshPort, User, Password);
            // The session id has the form "[host]:port", for example "[peer]:2222" for port 2222.
            Assert.Equal($"[{Host}]:{SshPort}", session);
            Assert.True(SshAgency.ConnectedSftp);
            Assert.Equal(Remote(c => c.WorkingDirectory), SshAgency.CurrentSftpDirectory);
            // A second connect while one session is open throws instead of returning another id.
            Assert.Throws<InvalidOperationException>(() => SshAgency.ConnectSftp(Host, SshPort, User, Password));
            // An id with the wrong port is refused without closing the live session; disconnecting
            // the real id works once, and a second attempt returns false.
            Assert.False(SshAgency.DisconnectSftp($"[{Host}]:1"));
            Assert.True(SshAgency.DisconnectSftp(session));
            Assert.False(SshAgency.DisconnectSftp(session));
            Assert.False(SshAgency.ConnectedSftp);
        }

        [Fact]
        public void ListDirectoryWithAndWithoutSubdirectoriesAndChangeDirectory()
        {
            Remote(c => c.CreateDirectory(_remote + "/sub"));
            Put(_remote + "/a.txt", "aa");
            Put(_remote + "/sub/b.txt", "bbb");
            Connect();
            Assert.Equal(_remote, SshAgency.CurrentSftpDirectory);
            // DirectoryFolders and DirectoryFiles reflect the folder Connect changed into: "sub"
            // is a folder, "." is left out, and only a.txt appears among the files.
            Assert.Contains("sub", SshAgency.DirectoryFolders);
            Assert.DoesNotContain(".", SshAgency.DirectoryFolders);
            Assert.Equal(new[] { "a.txt" }, SshAgency.DirectoryFiles.Select(f => f.Name));

            // With subdirectories off, only the top-level file is reported, under its full path.
            var flat = SshAgency.ListDirectory(_remote, false);
            Assert.True(flat.IsOkay);
            Assert.Equal(new[] { _remote + "/a.txt" }, flat.ProgressInfo.ProcessedFiles.Select(f => f.Name));
            // A null path lists the current folder. Recursion adds sub/b.txt to the files and sub
            // to ProcessedFolders; file order is not fixed, hence the OrderBy.
            var deep = SshAgency.ListDirectory(null, true);
            Assert.Equal(new[] { _remote + "/a.txt", _remote + "/sub/b.txt" }, deep.ProgressInfo.ProcessedFiles.Select(f => f.Name).OrderBy(n => n));
            Assert.Equal(new[] { _remote + "/sub" }, deep.ProgressInfo.ProcessedFolders);
            // Size 3 is the length of the "bbb" that was written.
            Assert.Equal(3, deep.ProgressInfo.ProcessedFiles.Single(f => f.Name.EndsWith("b.txt")).Size);

            // After moving into sub, a missing path gives ErrorSshPathNotFound on both the state
            // and the last error, and ChangeDirectory returns false.
            Assert.True(SshAgency.ChangeDirectory(_remote + "/sub"));
            Assert.Equal(_remote + "/sub", SshAgency.CurrentSftpDirectory);
            Assert.Equal(CompletionStatus.ErrorSshPathNotFound, ReportedAsLastError(SshAgency.ListDirectory(_remote + "/none", false)).CompletionStatus);
            Assert.False(SshAgency.ChangeDirectory(_remote + "/none"));
        }

        [Fact]
        public void DownloadFileCopiesTheRemoteFile()
        {
            Put(_remote + "/a.txt", "alpha");
            Connect();
            // The relative name resolves against the remote folder set by Connect; the copy lands
            // in _local under the same name.
            var state = SshAgency.DownloadFile("a.txt", _local);
            Assert.True(state.IsOkay);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_local, "a.txt")));
            // A missing remote file reports path-not-found and leaves no local file behind.
            Assert.Equal(CompletionStatus.ErrorSshPathNotFound, ReportedAsLastError(SshAgency.DownloadFile("none.txt", _local)).CompletionStatus);
            Assert.False(File.Exists(Path.Combine(_local, "none.txt")));
        }

        [Fact]
        public void StartUploadAndDownloadFileReportProgressAndCompletion()
        {
            // The text is ASCII, so its 300000 characters are also its byte length, which is
            // passed to StartDownloadFile as the size.
            var content = new string('x', 300000);
            var source = Local("up.txt", content);
            Connect();
            // The second argument is a target folder; the file keeps its name, up.txt.
            var upload = Run((p, c) => SshAgency.StartUploadFile(source, _remote, p, c));
            Assert.True(upload.Started.IsOkay && upload.Completed.IsOkay);
            Assert.True(Reaches100(upload.Progress));
            Assert.Equal(CompletionStatus.Okay, SshAgency.LastErrorCode);
            Assert.Equal(content, Remote(c => c.ReadAllText(_remote + "/up.txt")));

            var drop = Path.Combine(_local, "drop");
            // The drop folder does not exist beforehand; the download creates it and writes
            // drop/up.txt.
            var download = Run((p, c) => SshAgency.StartDownloadFile("up.txt", drop, content.Length, p, c));
            Assert.True(download.Completed.IsOkay);
            Assert.True(Reaches100(download.Progress));
            Assert.Equal(content, File.ReadAllText(Path.Combine(drop, "up.txt")));

            // A missing local source fails at once with null callbacks. A missing remote file in
            // StartDownloadFile, here with size -1, also gives ErrorFileDoesNotExist rather than a
            // path error, and sets the last error.
            Assert.Equal(CompletionStatus.ErrorFileDoesNotExist, SshAgency.StartUploadFile(Local("none.txt"), _remote, null, null).CompletionStatus);
            Assert.Equal(CompletionStatus.ErrorFileDoesNotExist, ReportedAsLastError(SshAgency.StartDownloadFile("none.txt", drop, -1, null, null)).CompletionStatus);
        }

        [Fact]
        public void StartUploadFolderUploadsAFolderOrAZipAndHonoursOverwriteAndVacate()
        {
            Local("src/one.txt", "1");
            Local("src/deep/two.txt", "22");
            Remote(c => c.CreateDirectory(_remote + "/deep"));
            Put(_remote + "/old.txt", "old");
            Put(_remote + "/one.txt", "stale");
            Connect();

            // With overwrite and vacate both false, the upload ends with ErrorFileAlreadyExists
            // and leaves the existing file unchanged.
            var refused = Run((p, c) => SshAgency.StartUploadFolder(Path.Combine(_local, "src"), _remote, false, false, p, c));
            Assert.Equal(CompletionStatus.ErrorFileAlreadyExists, refused.Completed.CompletionStatus);
            Assert.Equal("stale", Remote(c => c.ReadAllText(_remote + "/one.txt")));

            // With overwrite on, one.txt is replaced and deep/two.txt is written into the existing
            // folder. Because vacate is off, old.txt stays.
            var overwrite = Run((p, c) => SshAgency.StartUploadFolder(Path.Combine(_local, "src"), _remote, true, false, p, c));
            Assert.True(overwrite.Completed.IsOkay);
            Assert.True(Reaches100(overwrite.Progress));
            Assert.Equal("1", Remote(c => c.ReadAllText(_remote + "/one.txt")));
            Assert.Equal("22", Remote(c => c.ReadAllText(_remote + "/deep/two.txt")));
            Assert.True(Remote(c => c.Exists(_remote + "/old.txt")));

            var zip = Path.Combine(_local, "src.zip");
            // CreateFromDirectory puts one.txt and deep/two.txt at the root of the archive, not
            // under a src folder.
            ZipFile.CreateFromDirectory(Path.Combine(_local, "src"), zip);
            // Folders in Utilities.TempDirectory are counted before the zip upload, so that
            // afterwards the test can check that the upload left no extra temp folder.
            var temp = Directory.GetDirectories(Utilities.TempDirectory).Length;
            // A zip source with vacate on: the target is cleared first, so the existing one.txt
            // causes no collision even though overwrite is off. The deleted old.txt is reported
            // among the processed files.
            var vacate = Run((p, c) => SshAgency.StartUploadFolder(zip, _remote, false, true, p, c));
            Assert.True(vacate.Completed.IsOkay);
            Assert.False(Remote(c => c.Exists(_remote + "/old.txt")));
            Assert.Contains(_remote + "/old.txt", vacate.Completed.ProgressInfo.ProcessedFiles.Select(f => f.Name));
            Assert.Equal("22", Remote(c => c.ReadAllText(_remote + "/deep/two.txt")));
            Assert.Equal(temp, Directory.GetDirectories(Utilities.TempDirectory).Length);

            // A missing local folder fails at once with ErrorSourceDirectoryDoesNotExist; a
            // missing remote target gives ErrorSshPathNotFound.
            Assert.Equal(CompletionStatus.ErrorSourceDirectoryDoesNotExist, SshAgency.StartUploadFolder(Local("none"), _remote, true, false, null, null).CompletionStatus);
            var missing = SshAgency.StartUploadFolder(Path.Combine(_local, "src"), _remote + "/nowhere", true, false, null, null);
            Assert.Equal(CompletionStatus.ErrorSshPathNotFound, missing.CompletionStatus);
        }

        [Fact]
        public void StartDownloadFolderWithAndWithoutSubfolders()
        {
            Remote(c => c.CreateDirectory(_remote + "/sub"));
            Put(_remote + "/a.txt", "a");
            Put(_remote + "/sub/b.txt", "b");
            Connect();
            // The last segment of _remote. StartDownloadFolder recreates that folder under the
            // target, so files land at target/name/....
            var name = _remote.Substring(_remote.LastIndexOf('/') + 1);
            // Without subfolders only a.txt is copied, and no sub folder is created.
            var flat = Run((p, c) => SshAgency.StartDownloadFolder(_remote, Path.Combine(_local, "flat"), false, p, c));
            Assert.True(flat.Completed.IsOkay);
            Assert.Equal("a", File.ReadAllText(Path.Combine(_local, "flat", name, "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(_local, "flat", name, "sub")));
            var deep = Run((p, c) => SshAgency.StartDownloadFolder(_remote, Path.Combine(_local, "deep"), true, p, c));
            Assert.True(deep.Completed.IsOkay);
            Assert.True(Reaches100(deep.Progress));
            Assert.Equal("b", File.ReadAllText(Path.Combine(_local, "deep", name, "sub", "b.txt")));
            // A missing remote folder gives ErrorDirectoryDoesNotExist, reported as the last error
            // as well.
            Assert.Equal(CompletionStatus.ErrorDirectoryDoesNotExist, ReportedAsLastError(SshAgency.StartDownloadFolder(_remote + "/none", _local, true, null, null)).CompletionStatus);

            Put(_remote + "/locked.txt", "locked");
            // Permissions 0 make the file unreadable to the SFTP user. The flat download then ends
            // with permission denied, does not list the file as processed, and has no 100 %
            // progress in what was collected.
            Remote(c => c.ChangePermissions(_remote + "/locked.txt", 0));
            var failed = Run((p, c) => SshAgency.StartDownloadFolder(_remote, Path.Combine(_local, "failed"), false, p, c));
            Assert.Equal(CompletionStatus.ErrorSshPermissionDenied, failed.Completed.CompletionStatus);
            Assert.DoesNotContain(_remote + "/locked.txt", failed.Completed.ProgressInfo.ProcessedFiles.Select(f => f.Name));
            Assert.DoesNotContain(100, failed.Progress);
        }

        [Fact]
        public void DeleteFilesByNameAndWildCard()
        {
            // Four files, two of which match *.log.
            foreach (var name in new[] { "a.log", "b.log", "c.txt", "d.txt" })
                Put(_remote + "/" + name, name);
            Connect();
            // Deletion works with a full path and with a wildcard; the wildcard call reports both
            // .log files as processed.
            Assert.True(SshAgency.DeleteFiles(_remote + "/c.txt").IsOkay);
            var wild = SshAgency.DeleteFiles(_remote + "/*.log");
            Assert.True(wild.IsOkay);
            Assert.Equal(2, wild.ProgressInfo.ProcessedFiles.Count);
            Assert.Equal(new[] { "d.txt" }, Remote(c => c.ListDirectory(_remote).Where(e => e.IsRegularFile).Select(e => e.Name)));
            // "./d.txt" is accepted relative to the current folder, while a bare "d.txt" throws
            // ArgumentException.
            Assert.True(SshAgency.DeleteFiles("./d.txt").IsOkay);
            Assert.Throws<ArgumentException>(() => SshAgency.DeleteFiles("d.txt"));
            // A missing file fails with ErrorSshPathNotFound and a non-null message.
            Assert.False(SshAgency.DeleteFiles(_remote + "/none.txt").IsOkay);
            Assert.Equal(CompletionStatus.ErrorSshPathNotFound, SshAgency.LastErrorCode);
            Assert.NotNull(SshAgency.LastErrorMessage);
            // The session stays usable after the failed delete.
            Assert.True(SshAgency.ChangeDirectory(_remote));
        }

        [Fact]
        public void CancelOperationStopsATransfer()
        {
            var source = Local("big.bin");
            // A 64 MiB file of zeros, so the upload is still running when the cancel comes 200 ms
            // later.
            File.WriteAllBytes(source, new byte[64 * 1024 * 1024]);
            Connect();
            // The start lambda cancels before it returns; Run then waits for the completion
            // callback, which must report the cancel.
            var canceled = Run((p, c) =>
            {
                var state = SshAgency.StartUploadFile(source, _remote, p, c);
                Thread.Sleep(200);
                SshAgency.CancelOperation();
                return state;
            });
            Assert.True(canceled.Completed.IsCanceled);
            Assert.Equal(CompletionStatus.Canceled, SshAgency.LastErrorCode);
            // The remote file exists but is shorter than the source, so the transfer stopped part
            // way.
            Assert.True(Remote(c => c.GetAttributes(_remote + "/big.bin").Size) < 64 * 1024 * 1024);

            // A later failing call does not change the state already delivered. A new upload
            // afterwards starts and finishes normally, so the cancel does not carry over.
            Assert.False(SshAgency.ChangeDirectory(_remote + "/none"));
            Assert.True(canceled.Completed.IsCanceled);
            Remote(c => c.CreateDirectory(_remote + "/next"));
            var next = Run((p, c) => SshAgency.StartUploadFile(Local("next.txt", "next"), _remote + "/next", p, c));
            Assert.True(next.Started.IsOkay && next.Completed.IsOkay);
            Assert.Equal("next", Remote(c => c.ReadAllText(_remote + "/next/next.txt")));
        }

        /// <summary>
        /// Unlike Run, StartRetrieveDiagnostics returns a CompletionStatus and takes its own meter
        /// user and password settings, the device name "METER1" and the value 2. Progress objects
        /// are collected whole, and the completion status is returned after the callback.
        /// </summary>
        static (List<ProgressInfo> Progress, CompletionStatus Completed) RetrieveDiagnostics(string password, string log, params string[] commands)
        {
            var done = new ManualResetEventSlim();
            var progress = new List<ProgressInfo>();
            // Starts at None; the 60-second wait is asserted, so a missing callback fails the test
            // before None could be returned.
            var completed = CompletionStatus.None;
            var started = SshAgency.StartRetrieveDiagnostics(Host, SshPort, Setting("WELRINIX_METER_USER"), Setting("WELRINIX_METER_PASSWORD"),
                "METER1", password, log, 2, commands, progress.Add, s =>
                {
                    completed = s;
                    done.Set();
                });
            Assert.Equal(CompletionStatus.Okay, started);
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            return (progress, completed);
        }

        [Fact]
        public void DiagnosticsInFactoryAndDiagModeAreLoggedAndAWrongPasswordTimesOut()
        {
            var log = Local("dgd.log");
            // With the factory password, each command is logged with ": done" and the log shows
            // the \FAC\ prompt; the last progress reports 100.
            var factory = RetrieveDiagnostics("factory-pass", log, "SHOW STATUS", "SHOW LOG");
            Assert.Equal(CompletionStatus.Okay, factory.Completed);
            Assert.Equal(100, factory.Progress.Last().PercentTotal);
            Assert.Equal(CompletionStatus.Okay, SshAgency.LastErrorCode);
            var text = File.ReadAllText(log);
            Assert.Contains("SHOW STATUS: done", text);
            Assert.Contains("SHOW LOG: done", text);
            Assert.Contains(@"METER1ION:\FAC\PORT_1>", text);

            // The same log path is reused. With the diag password, the file shows the command done
            // and the \DIAG\ prompt.
            var diag = RetrieveDiagnostics("diag", log, "SHOW TIME");
            Assert.Equal(CompletionStatus.Okay, diag.Completed);
            Assert.Contains(@"SHOW TIME: done", File.ReadAllText(log));
            Assert.Contains(@"METER1ION:\DIAG\PORT_1>", File.ReadAllText(log));

            // A wrong password with no log ends in CommStatusResponseTimeout rather than an
            // authentication error, both in the callback and in the last error.
            var wrong = RetrieveDiagnostics("not-the-pass", null, "SHOW TIME");
            Assert.Equal(CompletionStatus.CommStatusResponseTimeout, wrong.Completed);
            Assert.Equal(CompletionStatus.CommStatusResponseTimeout, SshAgency.LastErrorCode);

            // An agent started again closes the log of its earlier run.
            var agent = new SshTerminalAgent(2);
            // One agent runs twice in a row, each run writing its own log file.
            var logs = new[] { Local("first.log"), Local("second.log") };
            foreach (var path in logs)
            {
                var done = new ManualResetEventSlim();
                Assert.Equal(CompletionStatus.Okay, agent.StartRetrieveDiagnostics(Host, SshPort, Setting("WELRINIX_METER_USER"),
                    Setting("WELRINIX_METER_PASSWORD"), "METER1", "diag", path, new[] { "SHOW TIME" }, null, s => done.Set()));
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            }
            agent.Dispose();
            // Opening first.log with FileShare.None throws IOException while any handle is still
            // open, so this fails the test unless the first log was closed.
            File.Open(logs[0], FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void TlsRoundTripThroughASelfSignedPeer()
        {
            // The TLS port and the expected certificate name come from the settings.
            var port = int.Parse(Setting("WELRINIX_TLS_PORT"));
            var name = Setting("WELRINIX_TLS_NAME");
            // The TLS session id uses the same "[host]:port" form as the SFTP one.
            var session = TlsAgency.ConnectTls(Host, port, name, 5000);
            Assert.Equal($"[{Host}]:{port}", session);
            try
            {
                // The self-signed peer is reported with chain errors, yet the connection is made.
                Assert.True(TlsAgency.IsSelfSigned(session));
                Assert.Equal(SslPolicyErrors.RemoteCertificateChainErrors, TlsAgency.GetServerError(session));
                // For a self-signed certificate, Subject and Issuer carry the same CN; the date
                // fields after them are not checked.
                Assert.StartsWith($"[Subject=CN={name}][Issuer=CN={name}][EffectiveDate=", TlsAgency.GetRemoteCertificateInfo(session));
                // WriteDelay returns the value set. ReadTimeout returns 3000 as set, but gives 0
                // for -1.
                Assert.Equal(2000, TlsAgency.WriteDelay(session, 2000));
                Assert.Equal(0, TlsAgency.WriteDelay(session, 0));
                Assert.Equal(3000, TlsAgency.ReadTimeout(session, 3000));
                Assert.Equal(0, TlsAgency.ReadTimeout(session, -1));
                // The peer answers with the line reversed. Reads of 100 bytes are appended until
                // the reply shows up, since one read may return only part of it.
                Assert.True(TlsAgency.WriteTls(session, Encoding.ASCII.GetBytes("hello\n")));
                var reply = new StringBuilder();
                while (!reply.ToString().Contains("olleh"))
                    reply.Append(Encoding.ASCII.GetString(TlsAgency.ReadTls(session, 100)));
                // An unknown session id gives null from ReadTls and false from WriteTls.
                Assert.Null(TlsAgency.ReadTls("[none]:1", 10));
                Assert.False(TlsAgency.WriteTls("[none]:1", new byte[1]));
                // A name mismatch is rejected even with no certificate or chain to inspect.
                Assert.False(new TlsAgent(Host, port, name).ValidateServerCertificate(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            }
            finally
            {
                // Disconnecting in finally releases the session even when an assert fails. After
                // that, a second disconnect returns false and the certificate info is null.
                Assert.True(TlsAgency.DisconnectTls(session));
            }
            Assert.False(TlsAgency.DisconnectTls(session));
            Assert.Null(TlsAgency.GetRemoteCertificateInfo(session));
        }

        [Fact]
        public void ArchivesAreCountedAndExtracted()
        {
            Local("zip/a.txt", "a");
            Local("zip/sub/b.txt", "b");
            var zip = Path.Combine(_local, "z.zip");
            // includeBaseDirectory false puts a.txt and sub/b.txt at the archive root, so the
            // count is 2.
            ZipFile.CreateFromDirectory(Path.Combine(_local, "zip"), zip, CompressionLevel.Fastest, false);
            Assert.Equal(2, Utilities.CountFilesInArchive(zip));
            Assert.Equal(CompletionStatus.Okay, Utilities.ExtractArchive(zip, Path.Combine(_local, "out")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(_local, "out", "sub", "b.txt")));
            // A second extraction into the already populated folder returns ErrorFailed.
            Assert.Equal(CompletionStatus.ErrorFailed, Utilities.ExtractArchive(zip, Path.Combine(_local, "out")));
            // A missing archive counts 0 and extracts with ErrorFileDoesNotExist; a file that is
            // not a zip also counts 0 instead of throwing.
            Assert.Equal(0, Utilities.CountFilesInArchive(Path.Combine(_local, "none.zip")));
            Assert.Equal(CompletionStatus.ErrorFileDoesNotExist, Utilities.ExtractArchive(Path.Combine(_local, "none.zip"), _local));
            Assert.Equal(0, Utilities.CountFilesInArchive(Local("plain.txt", "not a zip")));
        }

        /// <summary>Answers the Tools Test SSH dialog and returns the text of the message box it shows.</summary>
        static unsafe string TestSshInTheWindow(WindowFixture w, string password)
        {
            // Posts the same message that Command sends, with item 40501, without waiting for it,
            // so the test thread can keep polling while the dialog is open.
            w.Frame.BeginInvoke(new Action(() => Module1.SendMessageA(Module1.hwndMain, 273, 40501, 0)));
            // The input dialog and the result box both carry the title "Test SSH" and are told
            // apart by type name: "Form" or "MessageBoxForm".
            System.Windows.Forms.Form Open(string type) => w.Ui(() => System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>()
                .FirstOrDefault(f => f.Text == "Test SSH" && f.GetType().Name == type));
            System.Windows.Forms.Form dialog = null, message = null;
            // Polls for up to 300 × 100 ms = 30 s; if nothing appears, dialog stays null and the
            // next step fails.
            for (var i = 0; i < 300 && (dialog = Open("Form")) == null; i++)
                Thread.Sleep(100);
            w.Ui(() =>
            {
                // Controls are found by name and filled before the accept button is clicked.
                foreach (var (field, value) in new[] { ("Host", Host), ("Port", SshPort.ToString()), ("User", User), ("Password", password) })
                    dialog.Controls[field].Text = value;
                ((System.Windows.Forms.Button)dialog.AcceptButton).PerformClick();
            });
            for (var i = 0; i < 300 && (message = Open("MessageBoxForm")) == null; i++)
                Thread.Sleep(100);
            return w.Ui(() =>
            {
                // Reads the box's non-public string fields by reflection and takes the first
                // non-null one that is not the caption.
                var text = message.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(message)).First(t => t != null && t != "Test SSH");
                // Closing the box leaves no form behind for the next call to find.
                message.Close();
                return text;
            });
        }

        [Fact]
        public void ToolsTestSshShowsTheConnectedFolderOrTheError()
        {
            // On success the message names the session id and the working directory, and no SFTP
            // session stays open afterwards.
            Assert.Equal($"Connected to [{Host}]:{SshPort}, folder " + Remote(c => c.WorkingDirectory), TestSshInTheWindow(_w, Password));
            Assert.False(SshAgency.ConnectedSftp);
            // On failure the box shows exactly LastErrorMessage, which contains the server's
            // "Permission denied", and the code is ErrorSshAuthentication.
            var error = TestSshInTheWindow(_w, "wrong");
            Assert.Equal(SshAgency.LastErrorMessage, error);
            Assert.Contains("Permission denied", error);
            Assert.Equal(CompletionStatus.ErrorSshAuthentication, SshAgency.LastErrorCode);
        }
    }
}
