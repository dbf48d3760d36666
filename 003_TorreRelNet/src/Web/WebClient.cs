using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.IO;

namespace TorreRel.Net.Web
{
	/// <summary>
	/// Contains information for a single HTTP client
	/// </summary>
	public class WebClient
	{
		/// <summary>
		/// The size of the read buffer during asynchronous socket operations (this is critical for sending and receiving data)
		/// </summary>
		public const int AsyncBufferSize = 4096;

		/// <summary>
		/// Gets the ID of the client
		/// </summary>
		public Guid ClientID { get; set; }
		/// <summary>
		/// Gets the socket the client is connected to
		/// </summary>
		public TcpClient ClientSocket { get; private set; }
		/// <summary>
		/// Gets the stream used to communicate with the client. This field will be null if the client did not connect via HTTPS, and not-null otherwise.
		/// </summary>
		public Stream ClientStream { get; private set; }
		/// <summary>
		/// Gets the read buffer of the socket
		/// </summary>
		public Byte[] ReadBuffer { get; set; }
		/// <summary>
		/// Gets the client's UserAgent string. This field will be null if the client does not identify itself with the server.
		/// </summary>
		public String UserAgent { get; internal set; }
		/// <summary>
		/// Gets the end point of the client
		/// </summary>
		public IPEndPoint ClientEndPoint { get; private set; }
		/// <summary>
		/// Gets the last request made by this client
		/// </summary>
		public WebRequest LastRequest { get; internal set; }
		/// <summary>
		/// Gets a value indicating whether or not this client has more data to come as part of a request
		/// </summary>
		public bool AwaitingData { get; internal set; }
		/// <summary>
		/// Gets the <see cref="IPHostEntry"/> instance representing the remote host, or an IPHostEntry instance with no data if unable to resolve.
		/// </summary>
		public IPHostEntry HostAddress
		{
			// A failed reverse lookup falls back to an entry built from the raw address; if
			// ClientEndPoint itself is null, the fallback throws too and an empty entry is
			// returned.
			get
			{
				try
				{
					try
					{
						return Dns.GetHostEntry(ClientEndPoint.Address);
					}
					catch
					{
						return new IPHostEntry()
						{
							AddressList = new IPAddress[]{ClientEndPoint.Address},
							HostName = ClientEndPoint.Address.ToString()
						};
					}
				}
				catch
				{
					return new IPHostEntry();
				}
			}
		}

		/// <summary>
		/// Initializes a new WebClient instance
		/// </summary>
		/// <param name="clientID">The ID of the client</param>
		/// <param name="client">The TcpClient associated with the client</param>
		public WebClient(Guid clientID, TcpClient client)
		{
			// Any exception is swallowed. The endpoint is read last, so a failure there leaves the
			// other fields set and ClientEndPoint null.
			try
			{
				ClientSocket = client;
				ClientStream = null;
				ClientID = clientID;
				// Plain connections get no read buffer; only the stream constructor allocates one.
				ReadBuffer = null;
				ClientEndPoint = client.Client.RemoteEndPoint as IPEndPoint;
			}
			catch { }
		}
		/// <summary>
		/// Initializes a new WebClient instance
		/// </summary>
		/// <param name="clientID">The ID of the client</param>
		/// <param name="client">The TcpClient associated with the client</param>
		/// <param name="stream">The stream associated with HTTPS</param>
		public WebClient(Guid clientID, TcpClient client, Stream stream)
		{
			try
			{
				ClientSocket = client;
				ClientStream = stream;
				ClientID = clientID;
				// One AsyncBufferSize buffer (4096 bytes) per HTTPS client.
				ReadBuffer = new Byte[AsyncBufferSize];
				ClientEndPoint = client.Client.RemoteEndPoint as IPEndPoint;
			}
			catch { }
		}
	}
}
