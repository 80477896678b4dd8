/*
 * Show prints a step's SftpOperationState and then SshAgency's static last error text. Upload and
 * download only start work. One callback stores the finished state in a captured variable and sets
 * a shared event that Main blocks on, so the transfers run one after another. Exit code 2 means
 * wrong arguments.
 */
using System;
using System.IO;
using System.Threading;
using WelriNix;

// Connects to an SFTP server, lists the current folder, uploads a file, downloads it back and disconnects.
// Usage: SftpExample <host> <port> <user> <password> <file>
internal static class Program
{
    private static void Show(string step, SftpOperationState state)
    {
        Console.WriteLine("== " + step);
        Console.Write(state.Describe());
        Console.WriteLine("LastErrorMessage: " + SshAgency.LastErrorMessage);
    }

    private static int Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.WriteLine("Usage: SftpExample <host> <port> <user> <password> <file>");
            return 2;
        }
        var session = SshAgency.ConnectSftp(args[0], int.Parse(args[1]), args[2], args[3]);
        Console.WriteLine("== Connect: " + (session ?? "failed: " + SshAgency.LastErrorMessage));
        if (session == null)
            return 1;

        Show("List " + SshAgency.CurrentSftpDirectory, SshAgency.ListDirectory(null, false));

        var done = new ManualResetEventSlim();
        SftpOperationState completed = null;
        SftpCompletionCallback onCompletion = state =>
        {
            completed = state;
            done.Set();
        };
        Show("Start upload", SshAgency.StartUploadFile(args[4], SshAgency.CurrentSftpDirectory, null, onCompletion));
        done.Wait();
        Show("Upload completed", completed);

        // Reset rearms the event; without it the second Wait would return at once on the upload's
        // signal.
        done.Reset();
        var drop = Path.Combine(Path.GetTempPath(), "SftpExample");
        Show("Start download", SshAgency.StartDownloadFile(Path.GetFileName(args[4]), drop, -1, null, onCompletion));
        done.Wait();
        Show("Download completed to " + drop, completed);

        Console.WriteLine("== Disconnect: " + SshAgency.DisconnectSftp(session));
        // completed now holds the download's state, so only the download decides the exit code.
        return completed.IsOkay ? 0 : 1;
    }
}
