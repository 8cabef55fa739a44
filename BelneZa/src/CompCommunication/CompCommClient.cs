/*
 * Opens a TLS connection to a server and exchanges length-prefixed binary frames with it. Connect
 * retries the TCP connect, authenticates as client against CompCommHeader.subject, and then sends
 * two internal frames: the session name and the console session id. After that, Read parses
 * incoming frames and SendMessage sends UserData frames. A failure in Read or either send method
 * closes the stream and client and clears connected, so Connect must be called again. Each frame
 * starts with a 4-byte length counting the bytes after it, then a 4-byte command. UserData frames
 * add a 4-byte sub-command and a payload. Integers use BitConverter's machine byte order.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Text;
using SimpleLog;
using Newtonsoft.Json;
using InstallerUtils;
using NetworkUtils;
using ZalneRen;
using System.Security.Principal;


namespace CompCommunication
{
    public class CompCommClient
    {
        /// <summary>
        /// Set true only at the end of a successful Connect. Cleared by disConnect and by any I/O
        /// failure.
        /// </summary>
        bool connected = false;
        String serverName = String.Empty;
        TcpClient client;
        SslStream networkStream;
        int serverPort;

        public CompCommClient()
        {
        }

        public bool Connected()
        {
            return connected;
        }

        /// <summary>
        /// Accepts a certificate with no errors or with chain errors alone. Any other combination
        /// is rejected, such as a name mismatch, a missing certificate, or chain errors together
        /// with a name mismatch.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                Console.WriteLine("Client: Certificate OK");
                return true;
            }
            else
            {
                // With no certificate chain and self signed certificate looks like the only option here is RemoteCertificateChainErrors
                if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
                {
                    Console.WriteLine("Client: Certificate OK (Chain)");
                    return true;
                }
                else
                {
                    Console.WriteLine("Client: Certificate error: {0}", sslPolicyErrors);
                    return false;
                }
            }
        }

        /// <summary>
        /// retry is the number of failed attempts allowed and timeout is the pause between them in
        /// milliseconds. For retry = 3, the third failure raises _retry to 3 and returns false, so
        /// there are three attempts. Retry values of 0 and 1 both give a single attempt.
        /// </summary>
        public bool Connect(String server, int port, int retry, int timeout)
        {
            int _retry = 0;

            Log.Debug("CompCommClient[{0}:{1}]: Client connect", server, port);

            while (true)
            {
                connected = false;

                // Opening new connection

                try
                {
                    client = new TcpClient(server, port);
                    break;
                }
                catch (SocketException ex)
                {
                    Log.Error("CompCommClient[{0}:{1}]: Connection error, CC = {2}. Retry = {3}", server, port, ex.ErrorCode, _retry++);
                }
                catch (Exception ex)
                {
                    Log.Error("CompCommClient[{0}:{1}]: Connection Exception. Retry = {2}", server, port, _retry++);
                    Log.Error("CompCommClient: Exception:", ex);
                }

                if (_retry >= retry)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(timeout);
            }

            // Check for errors.

            SslStream stream = new SslStream(
                        client.GetStream(),
                        false,
                        new RemoteCertificateValidationCallback(ValidateServerCertificate),
                        null
                        );
            // Checks that the socket is still connected before starting the handshake.
            if (stream == null || client.Connected == false)
            {
                Log.Error("CompCommClient[{0}:{1}]: ssl Stream error", server, port);
                return false;
            }

            // The server name must match the name on the server certificate.

            try
            {
                // The name checked is the fixed subject, not the host address passed in.
                stream.AuthenticateAsClient(CompCommHeader.subject);
            }
            catch (Exception e)
            {
                Log.Error("CompCommClient[{0}:{1}]: Exception: {2}", server, port, e.Message);
                if (e.InnerException != null)
                {
                    Log.Error("Inner exception: {0}", e.InnerException.Message);
                }
                Log.Error("Authentication failed - closing the connection.");
                // Only the client is closed here, because the stream was never stored.
                client.Close();
                client = null;
                return false;
            }

            // Must be stored before the internal sends below, which write to networkStream.
            networkStream = stream;

            Log.Debug("CompCommClient[{0}:{1}]: Client connected, username: {2}", server, port, Environment.UserName);

            string jsonstr;
            // Getting session number.
            int ssid = 0;
            ssid = Win32Utils.WTSGetActiveConsoleSessionId();
            jsonstr = JsonConvert.SerializeObject(ssid);

            // The UserName frame carries the session name as raw UTF-8 text, not JSON.
            byte[] buffer = Encoding.UTF8.GetBytes(DefaultValues.CurrentSessName);
            SendInternalMessage((int)CompCommHeader.CompCommCommand.UserName, buffer);

            jsonstr = JsonConvert.SerializeObject(ssid);
            buffer = Encoding.UTF8.GetBytes(jsonstr);
            // The UserSession frame carries the id as JSON text, so id 1 is sent as the bytes of
            // "1".
            SendInternalMessage((int)CompCommHeader.CompCommCommand.UserSession, buffer);

            serverName = server;
            serverPort = port;
            connected = true;
            return true;
        }

        /// <summary>
        /// Null checks let this run when the client was never connected or is already disconnected.
        /// </summary>
        public void disConnect()
        {
            if (networkStream != null)
                networkStream.Close();
            if (client != null)
                client.Close();
            networkStream = null;
            client = null;
            connected = false;
            Log.Debug("CompCommClient[{0}:{1}]: Client disConnected, username: {2}", serverName, serverPort, DefaultValues.CurrentSessName);
        }

        /// <summary>
        /// Loops because a read may return fewer bytes than asked for. Returns size once all bytes
        /// arrive, or 0 if the stream ends first. Callers treat 0 as failure.
        /// </summary>
        int bufferRead(SslStream stream, byte[] buffer, int size)
        {
            int bytes = 0;
            int len = 0;

            while (len < size)
            {

                bytes = stream.Read(buffer, len, (size - len));

                if (bytes == 0)
                {
                    return 0;
                }
                len += bytes;
            }
            return len;
        }

        public bool Read(out int cmd, out byte[] data)
        {

            // Scratch space for the 4-byte fields. For UserData it is replaced by an array sized
            // to the payload.
            byte[] buffer = new byte[20];
            int bytes;
            int cmdLen;
            cmd = 0;
            data = null;

            try
            {
                bytes = bufferRead(networkStream, buffer, sizeof(Int32));
                if (bytes == 0)
                {
                    throw new Exception();
                }
                // Counts the bytes after the length field: the command, an optional sub-command,
                // and the payload.
                int recLen = BitConverter.ToInt32(buffer, 0);
                // Read header for message type.
                bytes = bufferRead(networkStream, buffer, 4);
                if (bytes == 0)
                {
                    throw new Exception();
                }
                CompCommHeader.CompCommCommand msg = (CompCommHeader.CompCommCommand)BitConverter.ToInt32(buffer, 0);
                recLen -= 4;

                // Any command other than UserData returns true with cmd 0 and data null.
                switch (msg)
                {
                    case CompCommHeader.CompCommCommand.UserData:
                        // Read sub command...
                        bytes = bufferRead(networkStream, buffer, 4);
                        if (bytes == 0)
                        {
                            throw new Exception();
                        }
                        cmd = BitConverter.ToInt32(buffer, 0);
                        recLen -= 4;
                        // Payload size left after both headers. For example, a length field of 16
                        // gives 16 − 4 − 4 = 8 payload bytes.
                        cmdLen = recLen;
                        if (cmdLen > 0)
                        {
                            buffer = new byte[cmdLen];
                            bytes = bufferRead(networkStream, buffer, cmdLen);
                            if (bytes == 0)
                            {
                                throw new Exception();
                            }
                            data = buffer;
                        }
                        else
                        {
                            data = null;
                            bytes = 0;
                        }
                        break;
                    case CompCommHeader.CompCommCommand.UserSettings:
                        break;
                    case CompCommHeader.CompCommCommand.KeepAlive:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the end of the stream signalled by the empty exceptions
                // above, tears down the connection.
                Log.Debug("CompCommClient[{0}:{1}]: Read Exception ", serverName, serverPort);
                Log.Debug("CompCommClient: Read Exception ", ex);
                networkStream.Close();
                client.Close();
                networkStream = null;
                client = null;
                connected = false;
                return false;
            }
            return true;
        }

        public bool SendMessage(int cmd, byte[] data)
        {
            bool ret = true;
            // Counts the message type, the sub-command and the data. For example, 10 data bytes
            // give length 18 and 22 bytes on the wire.
            int length = 8 + (data != null ? data.Length : 0);

            try
            {
                /* Length */
                networkStream.Write(BitConverter.GetBytes(length), 0, 4);
                /* Header = 5 */
                networkStream.Write(BitConverter.GetBytes((int)CompCommHeader.CompCommCommand.UserData), 0, 4);
                /* Cmd */
                networkStream.Write(BitConverter.GetBytes(cmd), 0, 4);

                if (data != null)
                {
                    networkStream.Write(data, 0, data.Length);
                }

                // Flushes so the frame is sent now instead of waiting in the buffer.
                networkStream.Flush();
            }
            catch (Exception ex)
            {
                Log.Debug("CompCommClient: Send Expection ", ex);
                connected = false;
                networkStream.Close();
                client.Close();
                networkStream = null;
                client = null;
                return false;
            }
            return ret;
        }


        bool SendInternalMessage(int cmd, byte[] data)
        {
            bool ret = true;
            // Internal frames have no sub-command, so the length counts only the command and data.
            // For example, 3 data bytes give length 7.
            int length = 4 + (data != null ? data.Length : 0);

            try
            {
                Log.Debug("CompCommClient[{0}:{1}]: Sending Internal cmd {2}, data = {3} ", serverName, serverPort, cmd, length);
                /* Header = Length */
                networkStream.Write(BitConverter.GetBytes(length), 0, 4);
                /* Cmd */
                networkStream.Write(BitConverter.GetBytes(cmd), 0, 4);

                if (data != null)
                {
                    networkStream.Write(data, 0, data.Length);
                }

                networkStream.Flush();
            }
            catch (Exception ex)
            {
                Log.Debug("CompCommClient: Send Internal Expection ", ex);
                connected = false;
                networkStream.Close();
                client.Close();
                networkStream = null;
                client = null;
                return false;
            }
            return ret;
        }
    }
}
