// Stand-in for the product's update server, which can't be had here. It is written from
// UpdateClient's side of the protocol (UpdateClient.cs is the only spec): Win32DataProtocol frames
// every message with the bytes 1,1,3,2,5,7,6,6 ... 6,6,5,7,3,2,1,1 and its first byte is a CommandList.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.UpdateManager;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UpdateServer
{
	/// <summary>
	/// Serves the files under a folder, sub-folders included, to UpdateClient on 127.0.0.1.
	/// </summary>
	public class UpdateServerStandIn
	{
		private const int ChunkSize = 4096;
		private static readonly Encoding m_encoding = Encoding.GetEncoding( "iso-8859-9" );

		private int m_port;
		private string m_folder;
		private string m_user;
		private string m_password;
		private TcpListener m_listener;
		private List<Win32Socket> m_sockets = new List<Win32Socket>();
		private Dictionary<IWin32Socket, bool> m_logins = new Dictionary<IWin32Socket, bool>();

		/// <summary>
		/// Gets a line for every command served; null writes nothing.
		/// </summary>
		public TextWriter Log;

		/// <summary>
		/// Port 0 takes a free port: Port tells which once started.
		/// </summary>
		public UpdateServerStandIn( int port , string folder , string user , string password )
		{
			m_port = port;
			m_folder = Path.GetFullPath( folder ).TrimEnd( '/' , '\\' );
			m_user = user;
			m_password = password;
		}

		public int Port
		{
			get{ return m_port;}
		}

		public void Start()
		{
			m_listener = new TcpListener( IPAddress.Loopback , m_port );
			m_listener.Start();
			m_port = ( (IPEndPoint)m_listener.LocalEndpoint ).Port;
			Thread thread = new Thread( AcceptLoop );
			thread.IsBackground = true;
			thread.Start( m_listener );
		}

		public void Stop()
		{
			m_listener.Stop();
			lock( m_sockets )
			{
				foreach( Win32Socket socket in m_sockets )
					socket.Dispose();
				m_sockets.Clear();
			}
		}

		private void AcceptLoop( object listener )
		{
			Win32DataProtocol dp = new Win32DataProtocol( new byte[]{ 1 , 1 , 3 , 2 , 5 , 7 , 6 , 6 } , new byte[]{ 6 , 6 , 5 , 7 , 3 , 2 , 1 , 1 } );
			try
			{
				while( true )
				{
					Win32Socket socket = new Win32Socket( ( (TcpListener)listener ).AcceptSocket() , dp , OnReceive );
					lock( m_sockets )
						m_sockets.Add( socket );
					socket.Send( new byte[]{ (byte)CommandList.Login } );
				}
			}
			catch( SocketException ){}
			catch( ObjectDisposedException ){}
		}

		private void Write( string line )
		{
			if( Log != null )
				Log.WriteLine( line );
		}

		private void OnReceive( IWin32Socket sender , byte[] data )
		{
			if( data.Length == 0 )
				return;
			CommandList command = (CommandList)data[0];
			string text = m_encoding.GetString( data , 1 , data.Length - 1 );
			bool login;
			lock( m_logins )
			{
				if( command == CommandList.Login )
					m_logins[ sender ] = text == m_user + "/" + m_password;
				m_logins.TryGetValue( sender , out login );
			}
			if( command == CommandList.Login || !login )
			{
				Reply( sender , command != CommandList.Login ? CommandList.Error : login ? CommandList.LoginSuccess : CommandList.LoginError , "" );
				Write( command != CommandList.Login ? command + ": not logged in" : "login " + text.Split( '/' )[0] + ": " + ( login ? "ok" : "refused" ) );
				return;
			}
			Dictionary<string, string> files = ListFiles();
			string name = text.Split( ';' )[0];
			string path;
			bool known = files.TryGetValue( name , out path );
			long held;
			if( command == CommandList.FileList )
			{
				StringBuilder list = new StringBuilder();
				foreach( KeyValuePair<string, string> file in files )
					list.Append( file.Key + "|" + Destination( file.Value ) + "|" + Checksum( file.Value ) + ";" );
				Reply( sender , CommandList.FileList , list.ToString() );
				Write( "file list: " + files.Count + " files" );
			}
			else if( command == CommandList.CheckMD5 )
			{
				Reply( sender , CommandList.CheckMD5 , name + ";" + ( known ? Checksum( path ) : "" ) );
				Write( "md5 " + name + ": " + ( known ? "sent" : "unknown" ) );
			}
			else if( ( command == CommandList.GetFile || command == CommandList.FileCreated ) && known
				&& text.Length > name.Length && long.TryParse( text.Substring( name.Length + 1 ) , out held ) )
				SendFile( sender , command , name , path , held );
			else
			{
				Reply( sender , command == CommandList.GetFile ? CommandList.FileError : CommandList.Error , "" );
				Write( command + " " + text + ": refused" );
			}
		}

		// CreateFile, then a FileSending chunk for each FileCreated until the client holds it all: EndOfFile
		private void SendFile( IWin32Socket sender , CommandList command , string name , string path , long held )
		{
			using( FileStream stream = File.OpenRead( path ) )
			{
				byte[] chunk = new byte[ ChunkSize ];
				int count = 0;
				if( command == CommandList.GetFile )
					command = CommandList.CreateFile;
				else if( held >= stream.Length )
					command = held == stream.Length ? CommandList.EndOfFile : CommandList.FileError;
				else
				{
					command = CommandList.FileSending;
					stream.Position = held;
					count = stream.Read( chunk , 0 , ChunkSize );
				}
				// command, Int64 file length, one spare byte, "name;destination;", data
				byte[] text = m_encoding.GetBytes( name + ";" + Destination( path ) + ";" );
				byte[] message = new byte[ 10 + text.Length + count ];
				message[0] = (byte)command;
				BitConverter.GetBytes( stream.Length ).CopyTo( message , 1 );
				text.CopyTo( message , 10 );
				Array.Copy( chunk , 0 , message , 10 + text.Length , count );
				sender.Send( message );
				Write( command + " " + name + " " + ( held + count ) + "/" + stream.Length );
			}
		}

		private static void Reply( IWin32Socket sender , CommandList command , string text )
		{
			byte[] message = new byte[ 1 + m_encoding.GetByteCount( text ) ];
			message[0] = (byte)command;
			m_encoding.GetBytes( text ).CopyTo( message , 1 );
			sender.Send( message );
		}

		// file name -> path: a folder's files come before its sub-folders' and the first of a name wins
		private Dictionary<string, string> ListFiles()
		{
			Dictionary<string, string> files = new Dictionary<string, string>();
			List<string> folders = new List<string>{ m_folder };
			for( int i = 0 ; i < folders.Count ; i++ )
			{
				string[] paths = Directory.GetFiles( folders[i] );
				Array.Sort( paths , StringComparer.Ordinal );
				foreach( string path in paths )
				{
					string name = Path.GetFileName( path );
					if( name.IndexOfAny( new char[]{ ';' , '|' } ) < 0 && !files.ContainsKey( name ) )
						files.Add( name , path );
				}
				string[] children = Directory.GetDirectories( folders[i] );
				Array.Sort( children , StringComparer.Ordinal );
				folders.AddRange( children );
			}
			return files;
		}

		// "" for the served folder, "/sub" below it: UpdateClient appends it to its own folder
		private string Destination( string path )
		{
			return Path.GetDirectoryName( path ).Substring( m_folder.Length ).Replace( '\\' , '/' );
		}

		private static string Checksum( string path )
		{
			using( MD5 md5 = MD5.Create() )
			using( FileStream stream = File.OpenRead( path ) )
				return BitConverter.ToString( md5.ComputeHash( stream ) ).Replace( "-" , "" );
		}

		/// <summary>
		/// UpdateServer.exe port folder user password: runs until Enter, or until killed when there is no input.
		/// </summary>
		public static void Main( string[] args )
		{
			if( args.Length != 4 )
			{
				Console.WriteLine( "usage: UpdateServer.exe port folder user password" );
				Environment.ExitCode = 2;
				return;
			}
			UpdateServerStandIn server = new UpdateServerStandIn( int.Parse( args[0] ) , args[1] , args[2] , args[3] );
			server.Log = Console.Out;
			server.Start();
			Console.WriteLine( "serving " + server.m_folder + " on 127.0.0.1:" + server.Port );
			if( Console.ReadLine() == null )
				Thread.Sleep( Timeout.Infinite );
			server.Stop();
		}
	}
}
