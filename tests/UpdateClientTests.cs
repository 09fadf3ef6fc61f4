/*
 * Tests an UpdateClient against an update server that runs in-process and is reached over
 * loopback. xUnit makes a fresh instance for each test, so the constructor builds a unique temp
 * tree holding a 20000-byte file, a small text file and a third file in a sub-folder, then starts
 * the server over that tree. Dispose disposes every client, stops the server and deletes the tree.
 * The tests cover login, the file list with MD5 checksums, a chunked download with progress
 * events, and a local directory copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.UpdateManager;
using UpdateServer;
using Xunit;

namespace Tests
{
	/// <summary>
	/// UpdateClient against the update server stand-in (stubs/UpdateServer), run in-process.
	/// </summary>
	public class UpdateClientTests : IDisposable
	{
		/// <summary>
		/// A GUID in the folder name keeps concurrent or leftover runs from sharing a folder;
		/// Dispose deletes it recursively.
		/// </summary>
		private string m_root = Path.Combine( Path.GetTempPath() , "uctests-" + Guid.NewGuid().ToString( "N" ) );
		private string m_source;
		private byte[] m_big = new byte[ 20000 ];
		private UpdateServerStandIn m_server;
		/// <summary>
		/// Clients are recorded here before any assert, so Dispose still releases them when a test
		/// fails.
		/// </summary>
		private List<UpdateClient> m_clients = new List<UpdateClient>();

		public UpdateClientTests()
		{
			m_source = Path.Combine( m_root , "src" );
			Directory.CreateDirectory( Path.Combine( m_source , "sub" ) );
			// five chunks of data without the 8-byte start and stop sequences of the framing
			for( int i = 0 ; i < m_big.Length ; i++ )
				m_big[i] = (byte)( ( i * 7 + i / 13 ) % 251 );
			File.WriteAllBytes( Path.Combine( m_source , "big.bin" ) , m_big );
			File.WriteAllText( Path.Combine( m_source , "a.txt" ) , "hello" );
			File.WriteAllText( Path.Combine( m_source , "sub" , "s.txt" ) , "in a sub-folder" );
			// "secret" is the password the tests log in with; Connect reads the listening port
			// back from m_server.Port instead of using this 0.
			m_server = new UpdateServerStandIn( 0 , m_source , "admin" , "secret" );
			m_server.Start();
		}

		public void Dispose()
		{
			foreach( UpdateClient client in m_clients )
			{
				client.Dispose();
				// on Linux the client's "folder\name" paths also leave files beside its folder
				foreach( string file in Directory.GetFiles( Path.GetDirectoryName( client.FileDirectory ) , Path.GetFileName( client.FileDirectory ) + "*" ) )
					File.Delete( file );
			}
			m_server.Stop();
			Directory.Delete( m_root , true );
		}

		private UpdateClient Connect( string password , bool expected )
		{
			UpdateClient client = new UpdateClient();
			// The client is added before Connect, so a failed login still leaves it for Dispose to
			// clean up.
			m_clients.Add( client );
			client.Password = password;
			Assert.Equal( expected , client.Connect( new IPEndPoint( IPAddress.Loopback , m_server.Port ) ) );
			return client;
		}

		private string Source( string name )
		{
			return Path.Combine( m_source , name );
		}

		[Fact]
		public void ConnectLogsInOnlyWithTheRightPassword()
		{
			Connect( "wrong" , false );
			Connect( "secret" , true );
		}

		[Fact]
		public void GetFileListAndGetMD5GiveTheServedChecksums()
		{
			UpdateClient client = Connect( "secret" , true );
			Dictionary<string, UpdateClient.UpdateFile> files = client.GetFileList();
			// Keys are bare file names, so sub/s.txt is listed as "s.txt"; the SortedSet puts the
			// keys in the order the array expects.
			Assert.Equal( new[]{ "a.txt" , "big.bin" , "s.txt" } , new SortedSet<string>( files.Keys ) );
			Assert.Equal( client.CalculateChecksum( Source( "a.txt" ) ) , files["a.txt"].MD5 );
			Assert.Equal( client.CalculateChecksum( Source( "big.bin" ) ) , files["big.bin"].MD5 );
			Assert.Equal( client.CalculateChecksum( Source( Path.Combine( "sub" , "s.txt" ) ) ) , files["s.txt"].MD5 );
			Assert.Equal( files["big.bin"].MD5 , client.GetMD5( "big.bin" ) );
			// A 16-byte MD5 digest written as hex gives 32 characters.
			Assert.Equal( 32 , client.GetMD5( "s.txt" ).Length );
		}

		[Fact]
		public void GetFileBringsAFileOfSeveralChunks()
		{
			UpdateClient client = Connect( "secret" , true );
			// the handlers run on the socket's receive thread: they only record, the asserts come after
			List<string> progress = new List<string>();
			int completed = 0;
			client.Downloading += delegate( FileInfo info , long received , long length ) { progress.Add( received + "/" + length ); };
			client.DownloadComplated += delegate( FileInfo info ) { completed++; };

			FileInfo file = client.GetFile( "big.bin" );

			Assert.NotNull( file );
			Assert.Equal( m_big , File.ReadAllBytes( file.FullName ) );
			Assert.True( progress.Count > 1 );
			// The last progress report must cover the whole file, 20000 of 20000 bytes.
			Assert.Equal( "20000/20000" , progress[ progress.Count - 1 ] );
			Assert.Equal( 1 , completed );
			Assert.Equal( "in a sub-folder" , File.ReadAllText( client.GetFile( "s.txt" ).FullName ) );
			// An unknown name yields null rather than throwing.
			Assert.Null( client.GetFile( "missing.bin" ) );
		}

		[Fact]
		public void DirectoryCopyCopiesTheTree()
		{
			// There is no Connect here, because the copy runs on local paths without the server.
			UpdateClient client = new UpdateClient();
			m_clients.Add( client );
			string dest = Path.Combine( m_root , "copy" );

			Assert.True( client.DirectoryCopy( m_source , dest ) );

			// the client joins with "\\": on Linux that makes names with a backslash, in the same parent
			Assert.Equal( m_big , File.ReadAllBytes( dest + "\\" + "big.bin" ) );
			Assert.Equal( "hello" , File.ReadAllText( dest + "\\" + "a.txt" ) );
			Assert.Equal( "in a sub-folder" , File.ReadAllText( dest + "\\" + "sub" + "\\" + "s.txt" ) );
			// A missing source folder makes DirectoryCopy return false.
			Assert.False( client.DirectoryCopy( Path.Combine( m_root , "none" ) , dest ) );
		}
	}
}
