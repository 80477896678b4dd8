/*
 * Declares the connection states of an SSH server and the callback signatures a terminal session
 * uses to report progress and completion.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using Renci.SshNet;

namespace WelriNix
{
    public enum ServerState
    {
        Unknown,
        Connected,
        Disconnected,
        FailedToConnect
    }

    public delegate void SshTerminalProgressCallback(ProgressInfo progressInfo);
    public delegate void SshTerminalCompletionCallback(CompletionStatus completionStatus);
}
