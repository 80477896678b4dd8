/*
 * Wraps a TCP connection in a client-side TLS stream and offers blocking byte reads and writes
 * over it. Connect opens the socket and runs the handshake with ValidateServerCertificate as the
 * callback, then records the outcome in ServerState, ServerError and SelfSigned. Read, Write and
 * the timeout setters all use the SslStream that Connect creates, so they need a Connect call
 * first. Disconnect or Dispose closes the TCP client.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;


namespace WelriNix
{
  [SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors")]
  internal class TlsAgent : IDisposable
  {
    public TlsAgent(string host, int port, string serverName)
    {
      _host = host;
      _port = port;
      _serverName = serverName;
    }

    public SslPolicyErrors ServerError { get; private set; }
    public bool SelfSigned { get; private set; }

    public ServerState ServerState { get; private set; } = ServerState.Disconnected;

    [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "SslStream")]
    protected virtual void Dispose(bool disposing)
    {
      // The flag makes a second Dispose call do nothing.
      if (!_disposedValue)
      {
        if (disposing && _tcpClient != null)
        {
          _tcpClient.Close();
        }

        _disposedValue = true;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    public bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain,
      SslPolicyErrors sslPolicyErrors)
    {
      // ServerError keeps the last reported errors even when the certificate is accepted.
      ServerError = sslPolicyErrors;
      if (sslPolicyErrors == SslPolicyErrors.None)
      {
        return true;
      }

      // Only an exact match counts, so combined flags such as chain errors plus a name mismatch
      // skip every branch and reach the final refusal.
      if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
      {
        // Issuer of cert is equal to cert subject => we're using a self-signed
        // cert.
        if (certificate.Issuer == certificate.Subject)
        {
          return true;
        }
        else
        {
          return false;
        }
      }

      if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch)
      {
        // A certificate issued for another name is refused.
        return false;
      }

      return false;
    }

    public string Connect(string host, int port, string serverName, int timeout)
    {
      // Failures in the TcpClient constructor are not caught here and reach the caller.
      _tcpClient = new TcpClient(host, port);
      SslStream = new SslStream(_tcpClient.GetStream(), false, ValidateServerCertificate, null);
      SslStream.ReadTimeout = timeout;

      try
      {
        // The name checked against the certificate is serverName when given and otherwise the
        // host.
        if (serverName != null)
        {
          SslStream.AuthenticateAsClient(serverName);
        }
        else
        {
          SslStream.AuthenticateAsClient(host);
        }
      }
      catch (AuthenticationException)
      {
        // On a failed handshake the client is closed and the method returns as it does on success,
        // so callers must check ServerState.
        ServerState = ServerState.FailedToConnect;
        _tcpClient.Close();
        return null;
      }

      // The same issuer-equals-subject test as in validation marks the connection as self-signed.
      if (SslStream.RemoteCertificate.Issuer == SslStream.RemoteCertificate.Subject)
      {
        SelfSigned = true;
      }

      ServerState = ServerState.Connected;
      return null;
    }


    public void Disconnect()
    {
      // Throws if Connect has never created the client.
      _tcpClient.Close();
      ServerState = ServerState.Disconnected;
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    public bool Write(string sessionId, byte[] buffer)
    {
      // Only the presence of a session id is checked, not its value.
      if (sessionId == null)
      {
        return false;
      }

      try
      {
        SslStream.Write(buffer);
        SslStream.Flush();
      }
      catch (IOException e)
      {
        Utilities.TraceError($"Failed to Transmit. Exception {e.GetType()}: {e.Message}");
        return false;
      }
      catch (Exception e)
      {
        Utilities.TraceError($"Failed to Transmit. Exception {e.GetType()}: {e.Message}");
        return false;
      }

      return true;
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    public byte[] Read(string sessionId, int length)
    {
      if (sessionId == null)
      {
        return null;
      }

      var returnBuffer = new byte[length];
      try
      {
        // Read may return fewer bytes than asked; with length 1024 and 200 bytes available, the
        // result holds 200 bytes, and at end of stream it is empty.
        var bytesRead = SslStream.Read(returnBuffer, 0, length);

        var result = new byte[bytesRead];
        Array.Copy(returnBuffer, result, bytesRead);
        return result;
      }
      catch (Exception e)
      {
        // On any failure the trace is written and null is returned.
        Utilities.TraceError($"Failed to Read. Exception {e.GetType()}: {e.Message}");
      }

      return null;
    }

    public int SetTxDelay(int delay)
    {
      // The value is used as the stream's write timeout and returned unchanged.
      SslStream.WriteTimeout = delay;
      return delay;
    }

    public int SetRxTimeout(int timeout)
    {
      SslStream.ReadTimeout = timeout;
      return timeout;
    }

    // ReSharper disable once CollectionNeverQueried.Local
    private static Hashtable certificateErrors = new Hashtable();
    private readonly string _host;
    private readonly int _port;
    private readonly string _serverName;
    private bool _disposedValue;

    private TcpClient _tcpClient;
    internal SslStream SslStream;
  }
}
