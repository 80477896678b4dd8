/*
 * Extension helper that treats a CompletionStatus as okay only when it equals Okay.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using Renci.SshNet.Common;

namespace WelriNix
{
    public static class CompletionStatusExtensions
    {
        public static bool IsOkay(this CompletionStatus status)
        {
            return status == CompletionStatus.Okay;
        }
    }
}
