using System.Net.Security;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace WelriNix
{
    /// <summary>
    /// Provides access to all TLS "actions"
    /// </summary>
    public static class TlsAgency
    {
        /// <summary>
        /// Connects to a host using TLS
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="serverName"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Agent is disposed of when removed from the dictionary during DisconnectTLS")]
        public static string ConnectTls(string host, int port, string serverName, int timeout)
        {
           
            // The session id is the host and port in brackets, so "meter1" on 443 becomes
            // "[meter1]:443"; the server name plays no part, so a second call for the same host
            // and port returns the existing session even if the server name differs.
            string sessionId = $"[{host}]:{port}";

            TlsAgent tlsAgent;
            // search dictionary for session
            if (!s_agents.TryGetValue(sessionId, out tlsAgent))
            {
              
                // A new agent is made only when no session exists for this host and port; an
                // existing one is reused without checking its state.
                tlsAgent = new TlsAgent(host, port, serverName);

                // connect 
                tlsAgent.Connect(host, port, serverName, timeout);

                // add to agents dictionary if the connection was successful
                if (tlsAgent.ServerState == ServerState.Connected)
                {
                    // Only connected agents are stored, so every entry in s_agents was connected
                    // when it was added.
                    s_agents.Add(sessionId, tlsAgent);
                }
                else
                {
                    // Clear the session id to signify the failure to connect
                
                    return null;
                }
            }
    

            // The same id is returned for a new session and for a reused one, so a caller can't
            // tell which happened.
            return sessionId;
        }
        
        /// <summary>
        /// Disconnects an existing Configured session. Usually as a result of an unexpected closure or by user input since the other end will close a terminated
        /// session automatically
        /// </summary>
        /// <returns></returns>
        public static bool DisconnectTls(string sessionId)
        {
            if (sessionId == null)
                return false;

            TlsAgent sessionAgent;

            if (s_agents.TryGetValue(sessionId, out sessionAgent))
            {
                // The agent is disposed before its entry is removed, so a disposed agent is never
                // reachable through the dictionary afterwards.
                sessionAgent.Dispose();
                s_agents.Remove(sessionId);
                return true;
            }

            // This session was not FOUND!
            return false;
        }
        
        public static bool WriteTls(string sessionId, byte[] buffer)
        {

            // A null or unknown session gives false, the same result a failed write on a known
            // session can give.
            if (sessionId == null || !s_agents.TryGetValue(sessionId, out TlsAgent sessionAgent))
            {
                return false;
            }

            return sessionAgent.Write(sessionId, buffer);
        }


        public static byte[] ReadTls(string sessionId, int length)
        {
            // check to see if we are already connected
            if (sessionId != null && s_agents.TryGetValue(sessionId, out TlsAgent sessionAgent))
            {
                // The session id is passed through to the agent as well as used for the lookup.
                byte[] resultBuffer = sessionAgent.Read(sessionId, length);
                return resultBuffer;
            }

            return null; // Not found!
        }

        public static int WriteDelay(string sessionId, int delay)
        {
            // A delay of zero or less is ignored and gives 0, the same value as an unknown
            // session.
            if ((sessionId != null) && (delay > 0) && s_agents.TryGetValue(sessionId, out TlsAgent tlsAgent))
            {
                tlsAgent.SetTxDelay(delay);
                return delay;
            }

            return 0; // Not found!
        }

        public static int ReadTimeout(string sessionId, int timeout)
        {
            // A timeout of zero or less is ignored and gives 0, so 0 never means that a timeout
            // was set.
            if ((sessionId != null) && (timeout > 0) && s_agents.TryGetValue(sessionId, out TlsAgent tlsAgent))
            {
                tlsAgent.SetRxTimeout(timeout);
                return timeout;
            }

            return 0; // Not found!
        }

        public static bool IsSelfSigned(string sessionId)
        {
            if (sessionId != null && s_agents.TryGetValue(sessionId, out TlsAgent tlsAgent))
            {
                return tlsAgent.SelfSigned;
            }

            return false; // Not found!
        }

        public static string GetRemoteCertificateInfo(string sessionId)
        {
            // The result has the form
            // "[Subject=...][Issuer=...][EffectiveDate=...][ExpiryDate=...]", with the fields in
            // that fixed order.
            if (sessionId != null && s_agents.TryGetValue(sessionId, out TlsAgent tlsAgent))
            {
                var certInfo = new StringBuilder();

                certInfo.Append("[Subject=");
                certInfo.Append(tlsAgent.SslStream.RemoteCertificate.Subject);
                certInfo.Append("]");

                certInfo.Append("[Issuer=");
                certInfo.Append(tlsAgent.SslStream.RemoteCertificate.Issuer);
                certInfo.Append("]");

                certInfo.Append("[EffectiveDate=");
                certInfo.Append(tlsAgent.SslStream.RemoteCertificate.GetEffectiveDateString());
                certInfo.Append("]");

                certInfo.Append("[ExpiryDate=");
                certInfo.Append(tlsAgent.SslStream.RemoteCertificate.GetExpirationDateString());
                certInfo.Append("]");

                return certInfo.ToString();
            }

            return null;
        }

        public static SslPolicyErrors GetServerError(string sessionId)
        {
            // An unknown session reports None, which can't be told apart from a session whose
            // certificate had no policy errors.
            if (sessionId != null && s_agents.TryGetValue(sessionId, out TlsAgent tlsAgent))
            {
                return tlsAgent.ServerError;
            }

            return SslPolicyErrors.None;
        }

        /// <summary>
        /// Server sessions
        /// </summary>
        private static Dictionary<string, TlsAgent> s_agents = new Dictionary<string, TlsAgent>();
    }
}
