/*
 * Runs a scripted diagnostics session against a meter over an SSH shell on a background thread,
 * and reports progress and the final status through caller-supplied callbacks.
 * StartRetrieveDiagnostics checks the input, stores the callbacks, opens an optional append-mode
 * log and starts RetrieveDiagnostics on a new thread. That thread connects, logs on step by step
 * by waiting for known prompts, runs each command and waits for the mode prompt after it, and then
 * sends LOGOUT. The session state lives in instance fields shared by the two threads, so one agent
 * runs one session at a time; CancelOperation sets a flag that the read loop polls.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Renci.SshNet;
using System.Threading;

namespace WelriNix
{
  /// <summary>
  /// Agent responsible for communication with DGD utility via SSH terminal emulation
  /// relying on Renci.SshNet
  /// </summary>
  public class SshTerminalAgent : IDisposable
  {
    /// <summary>
    /// True when the access password has at least 8 characters; it selects "factory" over "diag" at
    /// logon and FAC over DIAG in the expected prompt.
    /// </summary>
    private bool _isFactoryMode;
    /// <summary>
    /// Set by CancelOperation, cleared at each start, and checked before every read in ReadSegment.
    /// </summary>
    private bool _cancelled;

    /// <summary>
    /// The response timeout of this agent's sessions.
    /// </summary>
    private TimeSpan _timeout;
    private StreamWriter _dgdLog;
    // persistent progress and completion information
    private int _totalNumberOfProgressItems;
    private string _currentProgressItem;
    /// <summary>
    /// Progress step: 1 during logon and n+2 while command n runs, so with 3 commands (4 items) the
    /// reports give 25, 50, 75 and 100 percent.
    /// </summary>
    private int _currentCommandIndex;
    private Action<ProgressInfo> _progressCallback;
    private Action<CompletionStatus> _completionCallback;
    /// <summary>
    /// Only used to give each reader thread a distinct name.
    /// </summary>
    private int _threadCount;

    public SshTerminalAgent(int timeoutSeconds)
    {
      _timeout = TimeSpan.FromSeconds(timeoutSeconds);
    }

    #region Implementation of IDisposable

    private bool _disposedValue; // to detect redundant calls

    protected virtual void Dispose(bool disposing)
    {
      // Later calls do nothing, so the log writer is closed at most once.
      if (!this._disposedValue)
      {
        if (disposing)
        {
          // dispose managed state (managed objects).
          if (_dgdLog != null)
          {
            _dgdLog.Flush();
            _dgdLog.Dispose();
            _dgdLog = null;
          }
        }

        this._disposedValue = true;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion

    public void CancelOperation()
    {
      _cancelled = true;
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    public CompletionStatus StartRetrieveDiagnostics(string host, int port, string user, string password, string meterGreeting, string diagnosticsAccessPassword, 
      string logFile, string[] commands, 
      Action<ProgressInfo> progressCallback, Action<CompletionStatus> completionCallback)
    {
      // An empty list fails here on the caller's thread, before any thread or log file is created.
      if (commands == null || commands.Length < 1)
        throw new ArgumentException("Not empty list of commands is expected", "commands");

      _cancelled = false;

      _progressCallback = progressCallback;
      _completionCallback = completionCallback;
      _totalNumberOfProgressItems = commands.Length + 1; // entire process: +1 is to open terminal session
      _isFactoryMode = diagnosticsAccessPassword != null && diagnosticsAccessPassword.Length >= 8;
      // A log writer left from an earlier run of this agent is closed first.
      _dgdLog?.Dispose();
      _dgdLog = null;
      // try opening a log file for writing DGD session
      try
      {
        if (logFile != null)
        {
          // The true argument appends, so repeated runs add to the same log file.
          _dgdLog = new StreamWriter(logFile, true);
          _dgdLog.AutoFlush = true;
          Utilities.Trace("Collecting DGD diagnostics to file " + logFile, false);
        }
      }
      catch (Exception ex)
      {
        Utilities.TraceError("Unable to open file " + logFile + " for writing the DGD log due to error " + ex.Message);
        // A log-open failure is returned to the caller directly, and the completion callback is
        // not invoked for it.
        return VerboseCompletionStatus.MapExceptionTypeToStatus(ex);
      }

      // Okay is returned as soon as the thread starts; the real outcome reaches the caller only
      // through the completion callback.
      Thread readThread = new Thread(RetrieveDiagnostics) {Name = "SSH DGD diagnostics read " + _threadCount++ };
      readThread.Start(new DgdReadParameters {
          Host = host, Port = port, User = user, Password = password, MeterGreeting = meterGreeting,
          FactoryPassword = diagnosticsAccessPassword,
          Commands = commands});
      return CompletionStatus.Okay;
    }

    private class DgdReadParameters
    {
      public string Host { get; set; }
      public int Port { get; set; }
      public string User { get; set; }
      public string Password { get; set; }
      public string MeterGreeting { get; set; }
      public string FactoryPassword { get; set; }
      public string[] Commands { get; set; }
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private void RetrieveDiagnostics(object par)
    {
      // The parameters arrive as an object because the thread start method takes a single object
      // argument.
      var param = (DgdReadParameters) par;
      string host = param.Host;
      int port = param.Port;
      string user = param.User;
      string password = param.Password;
      string meterGreeting = param.MeterGreeting;
      string factoryPassword = param.FactoryPassword;
      var commands = param.Commands;

      CompletionStatus ret;
      try
      {
        using(var client = new SshClient(host, port, user, password))
        {
          // A zero interval is passed for the keep-alive setting.
          client.KeepAliveInterval = TimeSpan.FromSeconds(0.0);
          client.Connect();
          var shellStream = client.CreateShellStream("DGDdiagnostics", 240, 200, 132, 80, 48000);

          _currentCommandIndex = 1;
          ReportProgress("Attempting to open SSH terminal session to meter");
          ret = FactoryLogOn(shellStream, meterGreeting, factoryPassword);
          if (ret == CompletionStatus.Okay)
          {
            ReportProgress("Collecting diagnostics data");
            ret = ExecuteCommands(shellStream, meterGreeting, commands);
            if (ret == CompletionStatus.Okay)
            {
              ReportProgress("Closing SSH terminal session");
              // A null prompt means LOGOUT is sent without waiting for a reply, and its result is
              // ignored.
              ExecuteCommand(shellStream, "LOGOUT", null);
            }
          }

          client.Disconnect();
        }
      }
      catch(Exception ex)
      {
        // Connection failures and any other exception from the session end here and are mapped to
        // a status, so ReportCompletion below is reached on both paths.
        string message = "Unable to open SSH terminal session due to error " + ex.ToString();
        Utilities.TraceError(message);
        ReportProgress(message);
        ret = VerboseCompletionStatus.MapExceptionTypeToStatus(ex);
      }

      ReportCompletion(ret);
    }

    #region Meter Command Implementation
    private static string GetMeterLogonPrompt(string meterGreeting)
    {
      // With a greeting "X" this gives "XION:\PORT_1>", the prompt before diagnostics mode is
      // entered.
      return meterGreeting + @"ION:\PORT_1>";
    }

    private string GetMeterFactoryPrompt(string meterGreeting)
    {
      // With the same greeting, factory mode expects "XION:\FAC\PORT_1>" and diag mode expects
      // "XION:\DIAG\PORT_1>".
      string diagMode = (_isFactoryMode) ? "FAC" : "DIAG";
      return meterGreeting + @"ION:\" + diagMode + @"\PORT_1>";
    }

    /// <summary>
    /// Logs on to the meter to access diagnostics mode
    /// </summary>
    /// <returns>comm status indicating success or failure</returns>
    private CompletionStatus FactoryLogOn(ShellStream sstream, string meterGreeting, string factoryPassword)
    {
      // Nothing is sent first; this only waits for the greeting followed by ">" that the meter
      // prints on connect.
      CompletionStatus ret = ExecuteCommand(sstream, null, meterGreeting + ">");
      if (!ret.IsOkay()) return ret;

      ret = ExecuteCommand(sstream, "Yes", GetMeterLogonPrompt(meterGreeting));
      if (!ret.IsOkay()) return ret;

      ret = ExecuteCommand(sstream, "login", "Advanced Login:");
      if (!ret.IsOkay()) return ret;

      // The login mode word must agree with _isFactoryMode, because the prompt checked after the
      // password depends on the same flag.
      ret = ExecuteCommand(sstream, _isFactoryMode ? "factory" : "diag", "Password:");
      if (!ret.IsOkay()) return ret;

      // After the password, the prompt must contain FAC or DIAG according to the mode chosen at
      // start. The carriage return makes a null password (diag mode) an empty line, so the
      // password prompt is still answered.
      ret = ExecuteCommand(sstream, factoryPassword + "\r", GetMeterFactoryPrompt(meterGreeting));
      if (!ret.IsOkay()) return ret;

      return CompletionStatus.Okay;
    }

    private CompletionStatus ExecuteCommands(ShellStream sstream, string meterGreeting, string[] commands)
    {
      for (int ndx = 0; ndx < commands.Length; ++ndx)
      {
        _currentCommandIndex = ndx + 2;
        // Verbose is true only here, so command output is logged and reported, while logon
        // exchanges are not written to the log.
        var ret = ExecuteCommand(sstream, commands[ndx], GetMeterFactoryPrompt(meterGreeting), true);
        if (!ret.IsOkay())
          return ret;
      }
      return CompletionStatus.Okay;
    }

    /// <summary>
    /// Executes a given command
    /// </summary>
    /// <param name="shellStream">Shell stream kept by caller</param>
    /// <param name="command">Command to execute</param>
    /// <param name="expectedPrompt">Meter response prompt expected for this command. When not null, the expected prompt is checked</param>
    /// <param name="verbose">When true, verbose output is shown in debug console</param>
    /// <returns>
    /// Completion status indicating success or failure
    /// </returns>
    private CompletionStatus ExecuteCommand(ShellStream shellStream, string command, string expectedPrompt, bool verbose = false)
    {
      CompletionStatus ret = CompletionStatus.Okay;
      // A null or empty command skips sending, which lets a step only wait for a prompt.
      if (!string.IsNullOrEmpty(command))
      {
        ret = SendCommand(shellStream, command, verbose);
      }
      if (!ret.IsOkay())
        return ret;
      // A null prompt skips waiting, so the step succeeds as soon as the send succeeds.
      if (expectedPrompt == null)
        return CompletionStatus.Okay;

      return ExpectPrompt(shellStream, command, expectedPrompt, verbose);
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private CompletionStatus SendCommand(ShellStream shellStream, string command, bool verbose)
    {
      // Any trailing CR and LF characters are replaced by a single carriage return, so "STAT\r\n"
      // is sent as "STAT\r".
      command = command.TrimEnd('\r', '\n');
      // Stored so that a later ReportProgress call with no message shows the last command sent.
      _currentProgressItem = command;
      if (verbose)
        ReportProgress("Executing command '" + command + "'");
      command += "\r";
      try
      {
        shellStream.Write(command);
      }
      catch (Exception ex)
      {
        string message = "Failed to send command " + command.TrimEnd('\n') + " due to error " + ex.Message;
        ReportProgress(message);
        Utilities.TraceError(message);
        return VerboseCompletionStatus.MapExceptionTypeToStatus(ex);
      }
      return CompletionStatus.Okay;
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private CompletionStatus ExpectPrompt(ShellStream shellStream, string command, string expectedPrompt, bool verbose = false)
    {
      string reply = string.Empty;
      // The timeout is measured from the last segment that had data, so a slow but steady reply
      // never times out.
      int ticksSegmentStarted = Environment.TickCount;
      do
      {
        string seg = null;
        CompletionStatus ret = default(CompletionStatus);
        try
        {
          ret = ReadSegment(shellStream, ref ticksSegmentStarted, ref seg);
        }
        catch (Exception ex)
        {
          string message = "Failed to read expected prompt " + expectedPrompt + " due to error " + ex.Message;
          ReportProgress(message);
          Utilities.TraceError(message);
          ret = VerboseCompletionStatus.MapExceptionTypeToStatus(ex);
        }
        if (!ret.IsOkay())
          return ret;
        // Segments are appended until the whole reply, with trailing whitespace removed, ends with
        // the expected prompt, compared without regard to case; a prompt split across two reads
        // still matches.
        reply += seg;
      } while(!reply.TrimEnd().EndsWith(expectedPrompt, StringComparison.InvariantCultureIgnoreCase));

      if (verbose)
      {
        if (command != null)
          ReportProgress($"{command} - Response received ({reply.Length} bytes)");
        // The full reply, including the echoed command and the final prompt, goes to the log.
        WriteDgdLog(reply);
      }

      return CompletionStatus.Okay;
    }

    private CompletionStatus ReadSegment(ShellStream shellStream, ref int ticksSegmentStarted, ref string segment)
    {
      do
      {
        // The cancel flag is checked on every poll, so cancellation takes effect within one sleep
        // interval.
        if (_cancelled)
          return CompletionStatus.Canceled;

        segment = shellStream.Read();
        if (!string.IsNullOrEmpty(segment))
          break;

        // Empty reads are retried every 500 ms until the gap since the last data exceeds _timeout.
        if (Environment.TickCount - ticksSegmentStarted > _timeout.TotalMilliseconds)
          return CompletionStatus.CommStatusResponseTimeout;
        Thread.Sleep(500);
      } while(true);
      // The reset lets the caller's next wait start counting from this segment.
      ticksSegmentStarted = Environment.TickCount;
      return CompletionStatus.Okay;
    }
    #endregion

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private void WriteDgdLog(string msg, bool writeLine = true)
    {
      if (_dgdLog == null)
        return;
      try
      {
        // Write errors are ignored, so a log failure never ends the meter session.
        if (writeLine)
          _dgdLog.WriteLine(msg);
        else
          _dgdLog.Write(msg);
      }
      catch
      {
      }
    }

    private void ReportProgress(string message = null)
    {
      // The value is capped at 100 and is 0 when no run has set the item count yet.
      int percent = _totalNumberOfProgressItems == 0 ? 0 : _currentCommandIndex * 100 / _totalNumberOfProgressItems;
      if (percent > 100)
        percent = 100;
      // A null message falls back to the last command sent.
      _progressCallback?.Invoke(new ProgressInfo(){PercentTotal = percent, CurrentItem = message??_currentProgressItem});
    }

    private void ReportCompletion(CompletionStatus ret)
    {
      _completionCallback?.Invoke(ret);
    }
  }
}
