/*
 * Runs a TLS-over-TCP server that accepts only loopback connections, authenticates with a freshly
 * generated self-signed certificate, and requires each client to log on with two framed messages
 * (user name, then session number) before it is registered. Start launches a listener thread, and
 * each logged-on client gets its own read thread that passes UserData frames to the dataReceived
 * callback. Connects and disconnects are reported through clientConnection. A frame is a 4-byte
 * length, a 4-byte command code, a 4-byte user command for UserData only, then the payload, with
 * integers in BitConverter's machine byte order. Threads share the clients list by locking on it,
 * and SendMessage also writes under that lock.
 */
namespace CompCommunication
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Net.Security;
	using System.Net.Sockets;
	using System.Security;
	using System.Security.Authentication;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Threading;
	using System.Text;
	using Newtonsoft.Json;
	using System.Linq;

	public class CompCommServer
	{
		/// <summary>
		/// Static, so every instance shares it; the listen loop checks it after each accept
		/// returns.
		/// </summary>
		public static bool		   running { get; set; }

		/// <summary>
		/// Passing this as the handle to SendMessage writes the frame to every registered client.
		/// </summary>
		public const	int 	   ALLClients = -1;
		/// <summary>
		/// Handles start at 1 and are taken once TLS succeeds but before logon, so a failed logon
		/// still uses one: if the first client's logon fails, the next client gets handle 2.
		/// </summary>
		private int 	   			clientNo = 1;
		private Func<int, int, byte[], bool> dataReceived;
		private Func<int, bool, bool>		 clientConnection;
		private int					listenPort;
		private X509Certificate2	cert;
		private Thread				listenThread;
		private TcpListener			tcpListener;
		private List<Client>		clients;

		public CompCommServer()
		{
			clients = new List<Client>();
		}

		/// <summary>
		/// Creates the certificate before storing the callbacks; if none can be made it returns
		/// without starting the listener thread, although running is already true.
		/// </summary>
		public void Start(int port, bool keepAlive, Func<int, bool, bool> _clientConnection, Func<int, int, byte[], bool> _dataReceived)
		{
			SimpleLog.Log.Info( "Starting Component Server [{0}]", port);

			listenPort = port;
			running = true;

			cert = Create2048RsaCertificate( CompCommHeader.subject );
			if (cert == null)
			{
				SimpleLog.Log.Error("CompCommServer: ERROR -- ERROR -- ERROR: No certificate");
				return;
			}

			dataReceived = _dataReceived;
			clientConnection = _clientConnection;
			listenThread = new Thread(ListenForClients);
			listenThread.Name = "CompCommServer Listen Thread(" + port.ToString() + ")";
			listenThread.Start(port);
			SimpleLog.Log.Info("CompCommServer started [{0}]", port);
		}

		/// <summary>
		/// Clearing running does not unblock AcceptTcpClient, so this opens a connection to its own
		/// port; the accept returns, sees running false and breaks, and the listener's finally
		/// block closes every client and stops listening. The two-second pause holds that
		/// connection open while this happens.
		/// </summary>
		public void Stop()
		{
			SimpleLog.Log.Info("Stopping CompCommServer[{0}]", listenPort);

			running = false;
			TcpClient client = null;
			try
			{
				client = new TcpClient("localhost", listenPort);
				Thread.Sleep(2000);
				client.Close();
			}
			catch (SocketException e)
			{
				SimpleLog.Log.Debug("CompCommServer: failed stopping", e);
			}

			SimpleLog.Log.Info("CompCommServer[{0}] stopped", listenPort);
		}

		/// <summary>
		/// Makes a SHA-256/RSA self-signed certificate valid from one day ago to ten years ahead,
		/// then exports it to PFX with an empty password and loads it again, so the returned
		/// certificate carries a private key that SslStream can use as a server.
		/// </summary>
		public static X509Certificate2 Create2048RsaCertificate( string name )
		{
		 	byte[] certData = null;
			using( RSA key = RSA.Create( 2048 ))
			{
				var req = new CertificateRequest( String.Format( "CN={0}", name ), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 );
				X509Certificate2 cert = req.CreateSelfSigned( DateTimeOffset.Now.AddDays( -1 ), DateTimeOffset.Now.AddYears( 10 ));

				certData = cert.Export( X509ContentType.Pfx,"" );
			}
			{
				return new X509Certificate2( certData, "" );

			}
		}

		/// <summary>
		/// True while at least one client has finished logon and its read thread has not yet
		/// removed it.
		/// </summary>
		public bool isConnected()
		{
			return clients.Count() > 0;
		}

		/// <summary>
		/// Linear search by handle; returns an empty string when no registered client has it.
		/// </summary>
		public string getUserName(int handle)
		{
			lock (clients)
			{
				foreach (var c in clients)
				{
					if (handle == c.handle)
					{
						return c.username;
					}
				}
			}
			return String.Empty;
		}

		/// <summary>
		/// Returns the first match, so if several clients report the same session, the earliest one
		/// registered wins.
		/// </summary>
		public string getUserNameSession(int session)
		{
			lock (clients)
			{
				foreach (var c in clients)
				{
					if (session == c.userSession)
					{
						return c.username;
					}
				}
			}
			return String.Empty;
		}

		/// <summary>
		/// Ordinal, case-insensitive match; first match wins, -1 when none.
		/// </summary>
		public int getHandle(string userName)
		{
			lock (clients)
			{
				foreach (var c in clients)
				{
					if (c.username.Equals(userName, StringComparison.OrdinalIgnoreCase))
					{
						return c.handle;
					}
				}
			}
			return -1;
		}


		/// <summary>
		/// Handle of the earliest-added client still registered, or -1 when the list is empty.
		/// </summary>
		public int getFirstHandle()
		{
			lock (clients)
			{
				foreach (var c in clients)
				{
					return c.handle;
				}
			}
			return -1;
		}

		private class Client
		{
			public int		 handle { get; set; }
			public TcpClient client { get; set; }
			public SslStream stream { get; set; }
			public string	 username { get; set; }
			public int		 userSession { get; set; }
		}

		/// <summary>
		/// Binds to IPv6Any with IPv6Only turned off, so one socket takes both IPv6 and IPv4
		/// clients, the latter as mapped addresses.
		/// </summary>
		private void ListenForClients(object _port)
		{
			int port = (Int32)_port;
			int cmd = 0;
			byte[] buf = new byte[1]; ;

			try
			{
				tcpListener = new TcpListener(IPAddress.IPv6Any, port);
				tcpListener.Server.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IPv6, System.Net.Sockets.SocketOptionName.IPv6Only, 0);
				tcpListener.Start();

				while (running)
				{
					TcpClient client = null;
					SslStream stream = null;
					try
					{
						SimpleLog.Log.Debug("CompCommServer[{0}]: Await Client connect. Active connections = {1}", port, clients.Count);
						client = tcpListener.AcceptTcpClient();

						if (!running)
						{
							break;
						}

						IPAddress remote = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
						if (remote.IsIPv4MappedToIPv6)
						{
							remote = remote.MapToIPv4();
						}
						if (!IPAddress.IsLoopback(remote))
						{
							SimpleLog.Log.Debug("CompCommServer[{0}]: Connection from {1} refused, only local connections are accepted", port, remote.ToString());
							client.Close();
							continue;
						}

						stream = new SslStream( client.GetStream(), false );
						try
						{
							// Server-only authentication with no client certificate;
							// SslProtocols.None leaves the protocol choice to the operating
							// system, and revocation checking is on.
							stream.AuthenticateAsServer(cert, false, SslProtocols.None, true );

							SimpleLog.Log.Debug("CompCommServer[{0}]: Can read: {1}, write {2}, timeout {3}", port, stream.CanRead, stream.CanWrite, stream.CanTimeout );
						}
						catch (AuthenticationException e)
						{
							SimpleLog.Log.Error("CompCommServer[{0}]: Exception: {1}", port, e.Message);
							if (e.InnerException != null)
							{
								SimpleLog.Log.Error("Inner exception: {0}", e.InnerException.Message);
							}
							SimpleLog.Log.Error("Authentication failed - closing the connection.");
							stream.Close();
							client.Close();
							continue;
						}

						var c = new Client();
						// store data for each new client
						c.handle = clientNo++;
						c.client = client;
						c.stream = stream;
						string addr = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
						SimpleLog.Log.Debug("CompCommServer[{0}:{1}]: Client connected, Remote: {2}", port, c.handle, addr );

						CompCommHeader.CompCommCommand internalCmd;
						// The first frame after TLS must be UserName; any read failure or other
						// command closes the connection and the loop waits for the next client.
						if ( ! InternalRead(c, out internalCmd, out cmd, out buf ))
						{
							SimpleLog.Log.Debug("CompCommServer: Client logon failed");
							stream.Close();
							client.Close();
							continue;
						}

						if (internalCmd != CompCommHeader.CompCommCommand.UserName)
						{
							SimpleLog.Log.Debug("CompCommServer: Client logon wrong data type(name), {0}", internalCmd);
							c.stream.Close();
							c.client.Close();
							continue;
						}

						// The whole payload is the name, decoded as UTF-8 with no terminator; an
						// empty payload gives an empty name.
						c.username = System.Text.Encoding.UTF8.GetString(buf);

						if (!InternalRead(c, out internalCmd, out cmd, out buf))
						{
							SimpleLog.Log.Debug("CompCommServer: Client logon failed (sess)");
							stream.Close();
							client.Close();
							continue;
						}

						if (internalCmd != CompCommHeader.CompCommCommand.UserSession)
						{
							SimpleLog.Log.Debug("CompCommServer: Client logon wrong data type (sess), {0}", internalCmd);
							c.stream.Close();
							c.client.Close();
							continue;
						}

						// The session payload is the JSON text of an integer, for example the
						// bytes "42" give 42.
						c.userSession = JsonConvert.DeserializeObject<int>(System.Text.Encoding.UTF8.GetString(buf));

						SimpleLog.Log.Debug("CompCommServer[{0}:{1}]: Client connected, username: {2}, sess: {3}", port, c.handle, c.username, c.userSession );

						lock (clients)
						{
							// Added only after both logon frames succeed, so lookups and sends
							// never see a half-logged-on client.
							clients.Add(c);
						}

						// The read thread starts before clientConnection(handle, true) runs, so
						// dataReceived for this handle may fire before or alongside the connect
						// notice.
						Thread t = new Thread(Read);
						t.Name = "CompCommServer Read Thread (" + port.ToString() + ")";
						t.Start(c);


						if (clientConnection != null)
						{
							clientConnection(c.handle, true);
						}
					}
					catch (Exception e)
					{
						// Any other failure while handling one connection closes just that
						// connection, and the loop keeps accepting.
						SimpleLog.Log.Debug("CompCommServer: While Expection ", e.Message);
						if (client != null && client.Client != null)
						{
							SimpleLog.Log.Debug("CompCommServer: Client {0}", client.Client.LocalEndPoint.ToString() );
						}
						if (e.InnerException != null)
						{
							SimpleLog.Log.Error("Inner while exception: {0}", e.InnerException.Message);
						}
						if (stream != null)
						{
							stream.Close();
						}
						if (client != null)
						{
							client.Close();
						}
					}
				}
			}
			catch (Exception e)
			{
				SimpleLog.Log.Debug("CompCommServer: Expection ", e );
			}
			finally
			{
				// Whenever the loop ends, every registered client is closed and the list emptied;
				// their read threads then fail their reads, and each still sends its disconnect
				// notice.
				lock (clients)
				{
					foreach (Client c in clients)
					{
						c.stream.Close();
						c.client.Close();
					}

					clients.Clear();
				}
				tcpListener.Stop();
			}
		}

		/// <summary>
		/// Loops until InternalRead fails (end of stream, error or closed stream); frames other
		/// than UserData, such as KeepAlive, are read and dropped.
		/// </summary>
		private void Read(object clientObj)
		{
			Client client = (Client)clientObj;
			int cmd = 0;
			SimpleLog.Log.Debug("CompCommServer[{0}:{1}]: Read thread", listenPort, client.handle);

			while (true)
			{
				var buf = new byte[1];
				CompCommHeader.CompCommCommand internalCmd;
				if (!InternalRead(client, out internalCmd, out cmd, out buf))
				{
					break;
				}

				if (internalCmd == CompCommHeader.CompCommCommand.UserData)
				{
					if (dataReceived != null)
					{
						dataReceived(client.handle, cmd, buf);
					}
				}
			}
			SimpleLog.Log.Debug("CompCommServer[{0}:{1}]: Client disconnected", listenPort, client.handle);

			// Closes the stream, removes the client under the lock, and only then reports the
			// disconnect.
			client.stream.Close();
			client.client.Close();

			lock (clients)
			{
				clients.Remove(client);
			}

			if (clientConnection != null)
			{
				clientConnection(client.handle, false);
			}
		}

		/// <summary>
		/// Loops because SslStream.Read may return fewer bytes than asked. It returns size once all
		/// bytes arrive, or 0 if the stream ends partway, discarding the partial count. Called only
		/// with size above 0, since 0 would also return 0.
		/// </summary>
		private int bufferRead(SslStream stream, byte[] buffer, int size)
		{
			int total = 0;			
			while (total < size)
			{
				int r = stream.Read(buffer, total, size - total);
				if (r == 0)
				{
					return 0;
				}
				total += r;
			}
			return total;
		}

		/// <summary>
		/// The length field counts every byte after itself. A UserData frame with 10 payload bytes
		/// has length 18: minus 4 for the command and 4 for the user command leaves 10. UserName
		/// "bob" has length 7, leaving 3. If the length does not exceed the header bytes read, data
		/// is empty. The out values are set first, so a failed read leaves these defaults.
		/// </summary>
		private bool InternalRead(Client client, out CompCommHeader.CompCommCommand internalCmd, out int cmd, out byte[] data)
		{
			int read = 0;
			// Scratch buffer for the 4-byte header fields; it is replaced before it holds the
			// payload.
			var buf = new byte[10];
			cmd = 0;
			internalCmd = CompCommHeader.CompCommCommand.UserData;
			data = new byte[0];

			try
			{
				read = bufferRead(client.stream, buf, 4);
				if (read == 0)
				{
					return false;
				}
				int size = BitConverter.ToInt32(buf, 0);

				read = bufferRead(client.stream, buf, 4);
				if (read == 0)
				{
					return false;
				}
				internalCmd = (CompCommHeader.CompCommCommand)BitConverter.ToInt32(buf, 0);
				size -= 4;
				switch (internalCmd)
				{
					case CompCommHeader.CompCommCommand.UserData:
						read = bufferRead(client.stream, buf, 4);
						if (read == 0)
						{
							return false;
						}
						cmd = BitConverter.ToInt32(buf, 0);
						size -= 4;
						break;
					case CompCommHeader.CompCommCommand.UserName:
						break;
					case CompCommHeader.CompCommCommand.UserSession:
						break;
					case CompCommHeader.CompCommCommand.UserSettings:
						break;
					case CompCommHeader.CompCommCommand.KeepAlive:
						break;
				}
				if (size > 0)
				{
					buf = new byte[size];
					read = bufferRead(client.stream, buf, size);
					if (read == 0)
					{
						return false;
					}
				}
				else
				{
					buf = new byte[0];
				}
			}
			catch (Exception e)
			{
				SimpleLog.Log.Debug("CompCommServer: Read Expection ", e);
				return false;
			}
			data = buf;
			return true;
		}

		/// <summary>
		/// Size 8 plus payload counts the command and user command, matching what InternalRead
		/// subtracts. Returns true if at least one client was written; an exception stops the loop,
		/// so later clients in a broadcast are skipped. Writing under the lock means a slow client
		/// also delays lookups and other sends.
		/// </summary>
		public bool SendMessage(int clientHandle, int cmd, byte[] data)
		{
			bool ok = false;
			int size = 8 + (data != null ? data.Length : 0);

			lock (clients)
			{
				try
				{
					foreach (Client client in clients)
					{
						if ((clientHandle == ALLClients) || (clientHandle == client.handle))
						{
							client.stream.Write(BitConverter.GetBytes(size), 0, 4);
							client.stream.Write(BitConverter.GetBytes((int)CompCommHeader.CompCommCommand.UserData), 0, 4);
							client.stream.Write(BitConverter.GetBytes(cmd), 0, 4);
							if (data != null)
							{
								client.stream.Write(data, 0, data.Length);
							}
							client.stream.Flush();

							ok = true;

							// A specific handle is unique, so the search stops after it; a
							// broadcast never matches here because no handle is -1.
							if (clientHandle == client.handle)
							{
								break;
							}
						}
					}
				}
				catch (Exception e)
				{
					SimpleLog.Log.Debug("CompCommServer: Send Expection ", e );
				}

				return ok;
			}
		}

		private bool SendInternalMessage(Client client, CompCommHeader.CompCommCommand internalcmd, byte[] data)
		{
			bool	ok = false;
			// Internal frames have no user command, so the length is just the 4-byte command plus
			// the payload.
			int		size = 4 + ( data != null ? data.Length : 0);
			try
			{
				SimpleLog.Log.Debug("CompCommServer[{0}:{1}]: Sending Internal cmd {2}, data = {3}", listenPort, client.handle, internalcmd, size );
				client.stream.Write(BitConverter.GetBytes(size), 0, 4);
				client.stream.Write(BitConverter.GetBytes((int)internalcmd), 0, 4);
				if (data != null)
				{
					client.stream.Write(data, 0, data.Length);
				}
				client.stream.Flush();
				ok = true;
			}
			catch (Exception e)
			{
				SimpleLog.Log.Debug("CompCommServer: Send Internal Expection ", e);
			}

			return ok;
		}
	}
}
