/*
 * Collects the outcome of an operation: one CompletionStatus, a readable message derived from it,
 * and a growing list of exceptions, each paired with the item (such as a file) that caused it.
 * Callers record results through AddException or CompleteOperation, which turn each exception into
 * a status via MapExceptionTypeToStatus. Later they read IsOkay or build text with
 * GetCompletionMessage and GetExceptionsDetails. The status field and the exception list are
 * shared by all these members; the status reflects only the most recent exception, while the list
 * keeps every one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Net.Sockets;
using Renci.SshNet.Common;

namespace WelriNix
{
    /// <summary>
    /// Completion status and message with support of multiple exception causes
    /// </summary>
    internal class VerboseCompletionStatus
    {
        /// <summary>
        /// Operation completion status
        /// </summary>
        public CompletionStatus CompletionStatus
        {
            get
            {
                return this._completionStatus;
            }
            // Assigning through the property is the only path shown that refreshes
            // ExplicitMessage; AddException and CompleteOperation write the backing field directly
            // and leave the message as it was.
            internal set
            {
                this._completionStatus = value;
                // Recomputing here replaces any message set earlier; Okay and None give null, so
                // GetCompletionMessage then reports only exceptions.
                this.ExplicitMessage = MapStatusToMessage(value);
            }
        }

        /// <summary>
        /// Starts null. GetCompletionMessage treats null and empty differently: null with no
        /// exceptions yields a null message, while an empty string with no exceptions yields an
        /// empty string.
        /// </summary>
        public string ExplicitMessage { get; internal set; }

        #region Errors

        /// <summary>
        /// Errors: tells if operation completed successfully or any of cause errors occurred during execution of the operation
        /// Indicates if more detailed examination is needed: if IsOkay is false, an error reason is available
        /// </summary>
        public bool IsOkay
        {
            get
            {
                // True only for Okay, so the initial None status counts as not okay until an
                // operation completes without an exception or Okay is assigned.
                return this.CompletionStatus.IsOkay();
            }
        }

        /// <summary>
        /// Identifies cause item for error status completion: i.e. a file that caused error
        /// </summary>
        public string ErrorCauseItem { get; internal set; }

        /// <summary>
        /// Add exception, remapping CompletionStatus
        /// </summary>
        /// <param name="ex">Exception caught</param>
        /// <param name="causeItem">Cause item</param>
        public void AddException(Exception ex, string causeItem)
        {
            // Each call appends, so the list keeps every failure in call order; nothing shown
            // removes entries.
            this._exceptions.Add(new EceptionItemPair
            {
                Exception = ex,
                CauseItem = causeItem
            });
            // The status is overwritten by each new exception, so after several failures it
            // describes only the last one. For example, a SocketException followed by an
            // SshAuthenticationException leaves ErrorSshAuthentication.
            this._completionStatus = MapExceptionTypeToStatus(ex);
        }

        /// <summary>
        /// Records the end of an operation: a null exception means success, and anything else is
        /// added as a failure for causeItem.
        /// </summary>
        internal void CompleteOperation(Exception exception, string causeItem)
        {
            if (exception == null)
            {
                // Marks success without clearing _exceptions, so earlier failures still appear in
                // the details and completion message even though IsOkay becomes true.
                this._completionStatus = CompletionStatus.Okay;
            }
            else
            {
                this.AddException(exception, causeItem);
            }
        }

        /// <summary>
        /// Appends one entry on its own line in the form newline, space, (cause), space, [type],
        /// space, "message". For example, cause a.txt and a SocketException with message Refused
        /// give (a.txt) [System.Net.Sockets.SocketException] "Refused". Expects the pair's
        /// Exception to be non-null, since GetType is called on it.
        /// </summary>
        private static void DescribeExceptionVerbose(EceptionItemPair exip, StringBuilder sb)
        {
            sb.Append('\n');
            // The cause part is left out when no item was given, so the line starts directly with
            // the type.
            if (!String.IsNullOrEmpty(exip.CauseItem))
            {
                sb.Append(' ');
                sb.Append('(');
                sb.Append(exip.CauseItem);
                sb.Append(')');
            }
            sb.Append(' ');
            sb.Append('[');
            sb.Append(exip.Exception.GetType().ToString());
            sb.Append(']');
            // The message is optional in this form because the type name already identifies the
            // error.
            if (!String.IsNullOrEmpty(exip.Exception.Message))
            {
                sb.Append(' ');
                sb.Append('"');
                sb.Append(exip.Exception.Message);
                sb.Append('"');
            }
        }

        /// <summary>
        /// Appends one entry without a line break: the quoted message when there is one, otherwise
        /// the bare type name, followed by the cause in parentheses. For example, message Refused
        /// and cause a.txt give "Refused" (a.txt) with a leading space.
        /// </summary>
        private static void DescribeExceptionBrief(EceptionItemPair exip, StringBuilder sb)
        {
            if (!String.IsNullOrEmpty(exip.Exception.Message))
            {
                sb.Append(' ');
                sb.Append('"');
                sb.Append(exip.Exception.Message);
                sb.Append('"');
            }
            else
            {
                // Unlike the quoted form, the type name gets no leading space, so an entry of this
                // kind runs straight on from the previous entry's text.
                sb.Append(exip.Exception.GetType().ToString());
            }
            if (!String.IsNullOrEmpty(exip.CauseItem))
            {
                sb.Append(' ');
                sb.Append('(');
                sb.Append(exip.CauseItem);
                sb.Append(')');
            }
        }

        /// <summary>
        /// Concatenates all recorded exceptions in the order added; verbose mode puts each on its
        /// own line under a heading, and brief mode keeps them on one line. GetCompletionMessage
        /// calls it with verbose false.
        /// </summary>
        internal string GetExceptionsDetails(bool verbose)
        {
            // No exceptions gives an empty string rather than the heading alone.
            if (this._exceptions.Count < 1)
            {
                return string.Empty;
            }
            var b = new StringBuilder();
            if (verbose)
            {
                // The heading starts with a period so it can follow a sentence the caller has
                // already written.
                b.Append(". Files not transfered:");
            }
            for (var i = 0; i < this._exceptions.Count; i++)
            {
                if (verbose)
                {
                    DescribeExceptionVerbose(this._exceptions[i], b);
                }
                else
                {
                    DescribeExceptionBrief(this._exceptions[i], b);
                }
            }

            return b.ToString();
        }

        #region Completion message

        /// <summary>
        /// Builds the completion message from the explicit message and the recorded exceptions
        /// </summary>
        /// <returns>Completion message, or null if there is nothing to report</returns>
        public string GetCompletionMessage()
        {
            // Null only when there is neither a status message nor any exception; an empty
            // ExplicitMessage does not take this path.
            if (this.ExplicitMessage == null && this._exceptions.Count < 1)
            {
                return null;
            }
            var b = new StringBuilder();
            if (!String.IsNullOrEmpty(this.ExplicitMessage))
            {
                b.Append(this.ExplicitMessage);
            }
            // With no exceptions the result is just the status message, which may be empty.
            if (this._exceptions.Count < 1)
            {
                return b.ToString();
            }
            // The line break separates the status message from the details only when both exist.
            if (!String.IsNullOrEmpty(this.ExplicitMessage))
            {
                b.AppendLine();
            }
            // The prefix is added only for two or more exceptions. For example, ExplicitMessage
            // Failed with two exceptions gives Failed, a newline, Multiple Errors: and then both
            // brief entries.
            if (this._exceptions.Count > 1)
            {
                b.Append("Multiple Errors: ");
            }
            // Always the brief form here; the verbose form is reached only by calling
            // GetExceptionsDetails directly.
            b.Append(this.GetExceptionsDetails(verbose: false));

            return b.ToString();
        }

        #endregion //Completion message

        #region Mapping to Message

        /// <summary>
        /// Maps completion status to message
        /// </summary>
        /// <param name="status">Completion status</param>
        /// <returns>Message text, or null for no message</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "False positive: switch-case statement is not a complexity issue")]
        internal static string MapStatusToMessage(CompletionStatus status)
        {
            // Okay and None map to null so that a successful or untouched status adds no text;
            // every other listed status has a fixed English phrase.
            switch (status)
            {
                case CompletionStatus.Okay: return null;
                case CompletionStatus.None: return null;
                case CompletionStatus.Unknown: return "Unknown";
                case CompletionStatus.Disposing: return "Disposing";
                case CompletionStatus.InProgress: return "In progress";
                case CompletionStatus.NotAvailable: return "Not available";
                case CompletionStatus.Uncertain: return "Uncertain";
                case CompletionStatus.PartialResult: return "Partial result";
                case CompletionStatus.Warning: return "Warning";
                case CompletionStatus.Canceled: return "Canceled";

                case CompletionStatus.ErrorDeviceSpecific: return "Device specific error";
                case CompletionStatus.ErrorDevice: return "Device error";
                case CompletionStatus.ErrorDriver: return "Device driver error";
                case CompletionStatus.ErrorSystemInternal: return "System internal error";
                case CompletionStatus.ErrorInvalidRequestArguments: return "Invalid request";
                case CompletionStatus.ErrorNotImplemented: return "Not implemented";
                case CompletionStatus.ErrorDeviceMisconfigured: return "Device mis-configured";
                case CompletionStatus.ErrorFileDoesNotExist: return "File does not exist";
                case CompletionStatus.ErrorDirectoryDoesNotExist: return "Directory does not exist";
                case CompletionStatus.ErrorTargetInvalid: return "Target invalid";
                case CompletionStatus.ErrorSourceDirectoryDoesNotExist: return "Source directory does not exist";
                case CompletionStatus.ErrorFileAlreadyExists: return "File already exist";
                // ErrorGeneric shares its text with ExceptionGeneric and the default case, so
                // these cannot be told apart from the message alone.
                case CompletionStatus.ErrorGeneric: return "Unspecified error";
                case CompletionStatus.ErrorFailed: return "Failed";
                case CompletionStatus.ErrorCannotLogOn: return "Cannot log on";

                case CompletionStatus.CommStatusResponseTimeout: return "Response timeout";
                case CompletionStatus.CommStatusResponseBadPacket: return "Bad communication packet";
                case CompletionStatus.CommStatusResponseSiteNotConnected: return "Site not connected";
                case CompletionStatus.CommStatusResponseSiteNotResponding: return "Site not responding";
                case CompletionStatus.CommStatusResponseNone: return "No response";
                case CompletionStatus.CommCannotConnect: return "Cannot connect";

                case CompletionStatus.ModbusExceptionIllegalFunction: return "Modbus Exception Illegal Function";
                case CompletionStatus.ModbusExceptionIllegalDataAddress: return "Modbus Exception Illegal Data Address";
                case CompletionStatus.ModbusExceptionIllegalDataValue: return "Modbus Exception Illegal Data Value";
                case CompletionStatus.ModbusExceptionSlaveDeviceFailure: return "Modbus Exception Slave Device Failure";
                case CompletionStatus.ModbusExceptionAcknowledge: return "Modbus Exception Acknowledge";
                case CompletionStatus.ModbusExceptionSlaveDeviceBusy: return "Modbus Exception Slave Device Busy";
                case CompletionStatus.ModbusExceptionNegativeAcknowledge: return "Modbus Exception Negative Acknowledge";
                case CompletionStatus.ModbusExceptionMemoryParityError: return "Modbus Exception Memory Parity Error";
                case CompletionStatus.ModbusExceptionGatewayPathUnavailable: return "Modbus Exception Gateway Path Unavailable";
                case CompletionStatus.ModbusExceptionGatewayTargetDeviceFailedToRespond: return "Modbus Exception Gateway Target Device Failed To Respond";
                case CompletionStatus.ModbusExceptionUnknown: return "Modbus Exception Unknown";                
                case CompletionStatus.ModbusResponseFunctionMismatch: return "Modbus Response Function Mismatch";
                case CompletionStatus.ModbusResponseUnexpectedLength: return "Modbus Response Unexpected Length";
                case CompletionStatus.ModbusResponseInvalid: return "Modbus Response Invalid";

                case CompletionStatus.IONExceptionUnderflow: return "ION Exception: underflow";
                case CompletionStatus.IONExceptionOverflow: return "ION Exception: overflow";
                case CompletionStatus.IONExceptionNotValid: return "ION Exception: not valid";
                case CompletionStatus.IONExceptionNotSupported: return "ION Exception: not supported";
                case CompletionStatus.IONExceptionNotAvailable: return "ION Exception: not available";
                case CompletionStatus.IONExceptionInvalidMethod: return "ION Exception: invalid method";
                case CompletionStatus.IONExceptionLossOfPrecision: return "ION Exception: loss of precision";
                case CompletionStatus.IONExceptionInternalError: return "ION Exception: internal error";
                case CompletionStatus.IONExceptionDoesNotExist: return "ION Exception: does not exist";
                case CompletionStatus.IONExceptionHardwareLockout: return "ION Exception: hardware lockout";
                case CompletionStatus.IONExceptionInvalidPassword: return "ION Exception: invalid password";
                case CompletionStatus.IONExceptionInformation: return "ION Exception: informational";
                case CompletionStatus.IONExceptionWarning: return "ION Exception: warning";
                case CompletionStatus.IONExceptionSourceOffline: return "ION Exception: source offline";

                case CompletionStatus.ErrorSshServerCapabilities: return "Server capabilities error";
                case CompletionStatus.ErrorSshProxyConnection: return "Proxy connection cannot be established";
                case CompletionStatus.ErrorSshSecureCopy: return "SCP error";
                case CompletionStatus.ErrorSshPathNotFound: return "Path not found";
                case CompletionStatus.ErrorSshPermissionDenied: return "Operation permission denied";
                case CompletionStatus.ErrorSshAuthentication: return "Authentication failed";
                case CompletionStatus.ErrorSshConnection: return "Connection was terminated";
                case CompletionStatus.ErrorSshOperationTimeout: return "Operation timeout";
                case CompletionStatus.ErrorSshPassphraseNullOrEmpty: return "Pass phrase for key file is empty or null";
                case CompletionStatus.ErrorSshGeneric: return "SSH error";

                // Any status value not listed above, including values outside the declared enum
                // members, falls through to the same generic text.
                case CompletionStatus.ExceptionGeneric:
                default: return "Unspecified error";
            }
        }

        /// <summary>
        /// Maps exception types to CompletionStatus
        /// </summary>
        /// <param name="exception">Exception caught</param>
        /// <returns>Completion status</returns>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "e", Justification = "Pattern matching syntax requires a dummy variable")]
        internal static CompletionStatus MapExceptionTypeToStatus(Exception exception)
        {
            // A null exception skips the switch and falls through to ExceptionGeneric.
            if (exception != null)
            {
                // Cases are tested top to bottom and the first matching type wins, so a subclass
                // must be listed before its base type; SshException therefore comes after the
                // specific SSH.NET exceptions.
                switch (exception)
                {
                    // Any socket failure is reported as the remote site not responding, whatever
                    // its socket error code.
                    case SocketException se: return CompletionStatus.CommStatusResponseSiteNotResponding;

                    case NetConfServerException e: return CompletionStatus.ErrorSshServerCapabilities;
                    case ProxyException e: return CompletionStatus.ErrorSshProxyConnection;
                    case ScpException e: return CompletionStatus.ErrorSshSecureCopy;
                    case SftpPathNotFoundException e: return CompletionStatus.ErrorSshPathNotFound;
                    case SftpPermissionDeniedException e: return CompletionStatus.ErrorSshPermissionDenied;
                    case SshAuthenticationException e: return CompletionStatus.ErrorSshAuthentication;
                    case SshConnectionException e: return CompletionStatus.ErrorSshConnection;
                    case SshOperationTimeoutException e: return CompletionStatus.ErrorSshOperationTimeout;
                    case SshPassPhraseNullOrEmptyException e: return CompletionStatus.ErrorSshPassphraseNullOrEmpty;
                    // Catches SSH.NET exceptions not matched by the more specific cases above.
                    case SshException e: return CompletionStatus.ErrorSshGeneric;
                }
            }

            // Any other exception type, and null, ends here.
            return CompletionStatus.ExceptionGeneric;
        }

        #endregion //Mapping to Message     

        #endregion //Errors

        #region Private fields

        /// <summary>
        /// Starts as None, which is neither okay nor mapped to a message.
        /// </summary>
        private CompletionStatus _completionStatus = CompletionStatus.None;
        /// <summary>
        /// Grows only through AddException; its count decides whether completion messages include
        /// exception details.
        /// </summary>
        private List<EceptionItemPair> _exceptions = new List<EceptionItemPair>();

        #endregion //Private fields

        /// <summary>
        /// Pairs a caught exception with the item it concerns; the cause item may be null or empty
        /// and is then omitted from descriptions.
        /// </summary>
        private class EceptionItemPair
        {
            public Exception Exception { get; set; }
            public string CauseItem { get; set; }
        }
    }
}
