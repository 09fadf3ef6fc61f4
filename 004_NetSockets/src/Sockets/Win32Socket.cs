using System;
using System.Collections;
using System.Threading;

namespace System.Net.Sockets
{
	/// <summary>
	/// State of a Win32Socket connection.
	/// </summary>
	public enum Win32SocketState
	{
		Disconnected,
		Connecting,
		Connected
	}

	public delegate void Win32SocketHandler( IWin32Socket socket );
	public delegate void Win32SocketReceiveHandler( IWin32Socket sender , byte[] data );
	public delegate void Win32SocketStateHandler( IWin32Socket sender , Win32SocketState state );

	/// <summary>
	/// The side of a Win32Socket that its event handlers answer through.
	/// </summary>
	public interface IWin32Socket
	{
		void Send( byte[] data );
		void Send( string data );
	}

	/// <summary>
	/// TCP socket that cuts the received bytes into messages with its DataProtocol and connects again when the link drops.
	/// </summary>
	public class Win32Socket : IWin32Socket , IDisposable
	{
		private SocketType m_socketType;
		private Socket m_socket;
		private IPEndPoint m_endPoint;
		private Win32DataProtocol m_dataProtocol;
		private Win32SocketState m_state = Win32SocketState.Disconnected;
		private ArrayList m_buffer = new ArrayList();
		private object m_sendLock = new object();
		private bool m_tryAgainConnection;
		private bool m_closed;
		private int m_sendBufferLenght = 8192;
		private int m_receiveBufferLenght = 8192;

		public event Win32SocketReceiveHandler Receive;
		public event Win32SocketHandler Connected;
		public event Win32SocketHandler Disconnected;
		public event Win32SocketStateHandler StateChanged;

		/// <summary>
		/// Creates a socket; the protocol argument stands for Tcp.
		/// </summary>
		public Win32Socket( SocketType socketType , SocketOptionLevel protocol )
		{
			m_socketType = socketType;
		}

		/// <summary>
		/// Takes over a socket that a listener accepted and starts receiving its messages.
		/// </summary>
		public Win32Socket( Socket acceptedSocket , Win32DataProtocol dataProtocol , Win32SocketReceiveHandler receive )
		{
			m_socket = acceptedSocket;
			m_dataProtocol = dataProtocol;
			// The handler is attached before the receive thread starts, so the first messages
			// reach it. No end point is stored, so this connection never reconnects.
			Receive += receive;
			m_state = Win32SocketState.Connected;
			StartReceive( acceptedSocket );
		}

		/// <summary>
		/// Frames sent and received messages; null passes the bytes as they are.
		/// </summary>
		public Win32DataProtocol DataProtocol
		{
			get{ return m_dataProtocol;}
			set{ m_dataProtocol = value;}
		}

		/// <summary>
		/// Size of the socket's send buffer.
		/// </summary>
		public int SendBufferLenght
		{
			get{ return m_sendBufferLenght;}
			set{ m_sendBufferLenght = value;}
		}

		/// <summary>
		/// Size of the socket's receive buffer.
		/// </summary>
		public int ReceiveBufferLenght
		{
			get{ return m_receiveBufferLenght;}
			set{ m_receiveBufferLenght = value;}
		}

		/// <summary>
		/// When a connection that was up drops, keep connecting again until Disconnect or Dispose.
		/// </summary>
		public bool TryAgainConnection
		{
			get{ return m_tryAgainConnection;}
			set{ m_tryAgainConnection = value;}
		}

		/// <summary>
		/// State of the connection.
		/// </summary>
		public Win32SocketState State
		{
			get{ return m_state;}
		}

		/// <summary>
		/// Connects to the end point; returns whether it connected.
		/// </summary>
		public bool Connect( IPEndPoint endPoint )
		{
			m_endPoint = endPoint;
			m_closed = false;
			SetState( Win32SocketState.Connecting );
			if( TryConnect() )
				return true;
			SetState( Win32SocketState.Disconnected );
			return false;
		}

		private bool TryConnect()
		{
			Socket socket = new Socket( AddressFamily.InterNetwork , m_socketType , ProtocolType.Tcp );
			try
			{
				socket.SendBufferSize = m_sendBufferLenght;
				socket.ReceiveBufferSize = m_receiveBufferLenght;
				socket.Connect( m_endPoint );
			}
			catch( SocketException )
			{
				socket.Close();
				return false;
			}
			// A partial frame from the last connection must not join the new stream.
			lock( m_buffer )
				m_buffer.Clear();
			lock( this )
			{
				// Disconnect may have run while Connect blocked. Checking m_closed under the lock
				// it is set in keeps a late socket from being published.
				if( m_closed )
				{
					socket.Close();
					return false;
				}
				m_socket = socket;
				SetState( Win32SocketState.Connected );
			}
			StartReceive( socket );
			// The receive thread already runs, so Receive can fire before Connected.
			if( Connected != null )
				Connected( this );
			return true;
		}

		private void StartReceive( Socket socket )
		{
			Thread thread = new Thread( ReceiveLoop );
			thread.IsBackground = true;
			thread.Start( socket );
		}

		private void ReceiveLoop( object state )
		{
			Socket socket = (Socket)state;
			// The size is read once per connection; changing ReceiveBufferLenght applies to the
			// next one.
			byte[] data = new byte[ m_receiveBufferLenght ];
			int count;
			try
			{
				while( ( count = socket.Receive( data ) ) > 0 )
				{
					// data is reused by the next read, so each chunk gets its own array.
					byte[] received = new byte[ count ];
					Array.Copy( data , received , count );
					// Without a protocol each raw read is passed on, and TCP may split or join
					// sent messages.
					if( m_dataProtocol == null )
					{
						if( Receive != null )
							Receive( this , received );
						continue;
					}
					lock( m_buffer )
					{
						m_buffer.AddRange( received );
						byte[] message;
						// Drains every complete frame, and a partial one stays buffered. Handlers
						// run on this thread under the buffer lock, so a slow handler stalls
						// reading.
						while( ( message = m_dataProtocol.CheckData( m_buffer ) ) != null )
						{
							if( Receive != null )
								Receive( this , message );
						}
					}
				}
			}
			catch( SocketException ){}
			catch( ObjectDisposedException ){}
			// Receive returns 0 on an orderly close; that case and the caught exceptions all end
			// here.
			Dropped( socket );
		}

		private void Dropped( Socket socket )
		{
			lock( this )
			{
				// Dropped is reached from the receive thread, Send and Disconnect. This check lets
				// only the first call for the current socket act.
				if( socket != m_socket || m_state != Win32SocketState.Connected )
					return;
				socket.Close();
				SetState( Win32SocketState.Disconnected );
			}
			if( Disconnected != null )
				Disconnected( this );
			// m_closed comes from Disconnect, and a socket from the accepting constructor has no
			// end point.
			if( !m_tryAgainConnection || m_closed || m_endPoint == null )
				return;
			Thread thread = new Thread( Reconnect );
			thread.IsBackground = true;
			thread.Start();
		}

		private void Reconnect()
		{
			// Retries every 500 ms with no limit until TryAgainConnection or Disconnect stops it.
			while( m_tryAgainConnection && !m_closed )
			{
				SetState( Win32SocketState.Connecting );
				if( TryConnect() )
					return;
				Thread.Sleep( 500 );
			}
			SetState( Win32SocketState.Disconnected );
		}

		private void SetState( Win32SocketState state )
		{
			if( m_state == state )
				return;
			m_state = state;
			if( StateChanged != null )
				StateChanged( this , state );
		}

		/// <summary>
		/// Closes the connection and stops connecting again.
		/// </summary>
		public bool Disconnect()
		{
			Socket socket;
			lock( this )
			{
				// Set first so a running Reconnect stops and TryConnect closes a socket it has
				// just opened.
				m_closed = true;
				socket = m_socket;
			}
			if( socket == null || m_state != Win32SocketState.Connected )
			{
				SetState( Win32SocketState.Disconnected );
				return false;
			}
			try
			{
				// Unblocks the receive loop. Whichever Dropped call comes second returns at its
				// guard.
				socket.Shutdown( SocketShutdown.Both );
			}
			catch( SocketException ){}
			catch( ObjectDisposedException ){}
			Dropped( socket );
			return true;
		}

		/// <summary>
		/// Sends a message; the DataProtocol adds its start and stop bytes when its UseSendData is set.
		/// </summary>
		public void Send( byte[] data )
		{
			// Read once so a reconnect that swaps m_socket cannot change the socket mid-send.
			Socket socket = m_socket;
			if( socket == null || m_state != Win32SocketState.Connected )
				return;
			if( m_dataProtocol != null && m_dataProtocol.UseSendData )
				data = m_dataProtocol.Serialize( data );
			try
			{
				// Keeps frames from two threads from interleaving in the stream.
				lock( m_sendLock )
					socket.Send( data );
			}
			catch( SocketException )
			{
				Dropped( socket );
			}
			catch( ObjectDisposedException ){}
		}

		/// <summary>
		/// Sends a text message, one byte a character (iso-8859-9).
		/// </summary>
		public void Send( string data )
		{
			// One byte per character; characters outside iso-8859-9 become '?'.
			Send( System.Text.Encoding.GetEncoding( "iso-8859-9" ).GetBytes( data ) );
		}

		/// <summary>
		/// Closes the connection for good.
		/// </summary>
		public void Dispose()
		{
			// Cleared first so the Dropped inside Disconnect never starts Reconnect.
			m_tryAgainConnection = false;
			Disconnect();
		}
	}
}
