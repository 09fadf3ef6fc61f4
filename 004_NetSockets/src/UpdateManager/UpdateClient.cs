/*
 * Downloads files from an update server over a framed TCP Win32Socket into a fresh temporary
 * folder, and checks them against MD5 hashes reported by the server. Connect, GetFileList, GetFile
 * and GetMD5 each reset the shared mResetEvent, send a command and block until
 * mClientSocket_OnReceive sets the event or a timeout passes. The receive handler dispatches on
 * the first byte of each message, updates the shared fields (m_IsLogin, mFileList, mLastMD5,
 * mFileInfo, the open FileStream) and answers the server where the exchange needs it. All requests
 * share one event and one set of result fields, so only one request should be outstanding at a
 * time; the request methods return early unless the socket is connected. Dispose deletes the
 * temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;
using System.Threading;


namespace System.Net.UpdateManager
{
	/// <summary>
	/// Summary description for UpdateClient.
	/// </summary>
	public class UpdateClient : IDisposable
	{

		public delegate void DownloadHandler( FileInfo fileInfo, long ReceiveLenght , long FileLenght );
		
		public event DownloadHandler Downloading;

		/// <summary>
		/// Entry of the server's file list; the receive handler overwrites its directory and hash
		/// in place when the same name is listed again.
		/// </summary>
		public class UpdateFile
		{
			internal string mFileName;
			internal string mMD5;
			internal string mDestinationDirectory;

			public string MD5
			{
				get{ return mMD5;}
			}

			internal UpdateFile( string FileName , string DestinationDirectory , string MD5 )
			{
				mFileName = FileName;
				mDestinationDirectory = DestinationDirectory;
				mMD5 = MD5;
			}

			public string FileName
			{
				get{ return mFileName;}
			}

			public string DestinationDirectory
			{
				get{ return mDestinationDirectory;}
			}
		}
		public delegate void DownloadComplateHandler( FileInfo fileInfo );
		public event DownloadComplateHandler DownloadComplated;
		public event Win32SocketStateHandler OnStateChanged;
		
		private Win32Socket mClientSocket;
		private string mUserName = "admin";
		private MD5 md5 = MD5.Create();
		public string FileDirectory{ get{ return mFileDirectory;}}
		public Dictionary<string, UpdateFile> FileList{ get{ return mFileList;}}
		private Dictionary<string, UpdateFile> mFileList = new Dictionary<string, UpdateFile>();
		private IPEndPoint mHostIp;
		private bool m_IsLogin;
		/// <summary>
		/// Name of the file GetFile is fetching; file messages carrying any other name are ignored.
		/// </summary>
		private string mLastFileName = "";
		private string mLastFileVersion = "";
		private string mLastMD5 = "";
		/// <summary>
		/// Time of the last file message; GetFile keeps waiting while this is under 30 seconds old.
		/// </summary>
		private DateTime mLastTime = new DateTime();
		private FileInfo mFileInfo;
		

		/// <summary>
		/// Stream of the file being downloaded. It is opened on CreateFile and closed on EndOfFile,
		/// FileError or Dispose.
		/// </summary>
		private FileStream flstr;
		/// <summary>
		/// GetTempPath ends with a separator, so this is a new GUID-named folder directly under the
		/// temp directory. It is created only when the first file arrives.
		/// </summary>
		private string mFileDirectory = Path.GetTempPath() + System.Guid.NewGuid().ToString();
		
		public bool IsLogin
		{
			get{ return m_IsLogin;}
			set{ m_IsLogin = value;}
		}


		public string UserName
		{
			get{ return mUserName;}
			set{ mUserName = value;}
		}
		private string mPassword = "admin";

		public string Password
		{
			get{ return mPassword;}
			set{ mPassword = value;}
		}

		/// <summary>
		/// Single signal shared by every request; the receive handler sets it when a reply
		/// completes, and the Disconnected handler sets it to release any waiter.
		/// </summary>
		private AutoResetEvent mResetEvent = new AutoResetEvent( false );
		private bool IsGetFileCommandActive;

		public UpdateClient( )
		{
			// The server must frame messages with the same two marker sequences; the
			// 10,000,000-byte buffers are set before any connection is made.
			Win32DataProtocol dp = new Win32DataProtocol( GetArray("11325766") , GetArray("66573211"));
			mClientSocket = new Win32Socket( SocketType.Stream , SocketOptionLevel.Tcp );
			mClientSocket.DataProtocol = dp;
			mClientSocket.SendBufferLenght = 10000000;
			mClientSocket.ReceiveBufferLenght = 10000000;
			mClientSocket.TryAgainConnection = true;
			mClientSocket.Receive+= new Win32SocketReceiveHandler(mClientSocket_OnReceive);
		}

		private void mClientSocket_OnStateChanged(IWin32Socket sender, Win32SocketState state)
		{
			if( OnStateChanged != null )
				OnStateChanged( sender , state);
		}

		/// <summary>
		/// Unlike Win32DataProtocol.GetArray, this parses each character as a decimal digit, so
		/// "12" becomes bytes 1 and 2; a non-digit throws FormatException.
		/// </summary>
		private byte[] GetArray( string value )
		{
			byte[] m_array = new byte[value.Length];
			for( int i = 0 ; i < value.Length ; i++ )
			{
				m_array[i] = Convert.ToByte( Convert.ToInt16( value[i].ToString() ) );	
			}
			return m_array;
		}

		/// <summary>
		/// Falls back to Dispose and swallows any exception, because an exception escaping a
		/// finalizer would terminate the process.
		/// </summary>
		~UpdateClient()
		{
			try
			{
				this.Dispose();
			}
			catch{}
			
		}


		
		/// <summary>
		/// 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="m_data"></param>
		private void mClientSocket_OnReceive(System.Net.Sockets.IWin32Socket sender, byte[] m_data)
		{
			// Empty messages have no command byte and are dropped.
			if( m_data.Length == 0 )
				return;
			
			int a = -1;
			int b = -1;
			long FileLenght = -1;
			string FileName = "";
			string FileDirectory = "";
			string[] m = null;
			string mMsgString = "";
			DirectoryInfo dirInfo = null;
			switch( (CommandList)m_data[0] )
			{
					#region LoginCommand
				case CommandList.Login:
					// The server's Login message asks for credentials. The reply is the Login
					// command character followed by the user name, "/" and the password.
					sender.Send( ((char)CommandList.Login).ToString()+ this.mUserName +"/"+ this.Password );
					break;
				case CommandList.LoginSuccess:
					// Either login answer wakes Connect, which reads m_IsLogin after its wait.
					m_IsLogin = true;
					mResetEvent.Set();
					break;
				case CommandList.LoginError:
					m_IsLogin = false;
					mResetEvent.Set();
					break;
				case CommandList.Error:
					Console.WriteLine("Error Command!");
					break;
				#endregion LoginCommand
		
				#region CheckMD5
				case CommandList.CheckMD5:
					// The payload after the command byte is decoded as ISO-8859-9 and must split
					// on ';' into exactly two parts, the second being the hash. Anything else
					// leaves an empty string, which differs from the null that GetMD5 returns on
					// timeout.
					mMsgString = System.Text.Encoding.GetEncoding("iso-8859-9").GetString( m_data , 1 , m_data.Length - 1 );
					m = mMsgString.Split( new char[]{ ';'} , StringSplitOptions.RemoveEmptyEntries );
					if( m.Length != 2 )
					{
						mLastMD5 = "";
						mResetEvent.Set();
						break;
					}
					mLastMD5 = m[1];
					mResetEvent.Set();
					break;
				#endregion CheckMD5

				#region FileList
				case CommandList.FileList :
					string[] FileList;
					// The payload is ';'-separated entries of name|directory|md5. Entries without
					// exactly three parts are skipped, and the event is set only after the whole
					// message is processed.
					mMsgString = System.Text.Encoding.GetEncoding("iso-8859-9").GetString( m_data , 1 , m_data.Length - 1 );
					m = mMsgString.Split( new char[]{ ';'} , StringSplitOptions.RemoveEmptyEntries );
					foreach( string value in m )
					{
						FileList = value.Split('|');
						if( FileList.Length == 3 )
						{
							if( !mFileList.ContainsKey( FileList[0] ) )
							{
								UpdateFile mFile = new UpdateFile( FileList[0] , FileList[1] , FileList[2]);
								mFileList.Add( mFile.FileName , mFile );
							}
							else
							{
								mFileList[ FileList[0] ].mDestinationDirectory = FileList[ 1 ];
								mFileList[ FileList[0] ].mMD5 = FileList[ 2 ];
							}
							
						}
					}
					mResetEvent.Set();
					break;
				#endregion FileList
				
				#region create new file

				case CommandList.CreateFile :
					//get file Lenght
					mLastTime = DateTime.Now;
					// File messages share a header: byte 0 is the command and bytes 1 to 8 hold
					// the total file length, read by BitConverter in native byte order. The name
					// starts at byte 10 and ends at the first ';' (a), followed by the directory
					// up to the next ';' (b). Example: a two-byte name at 10-11 and ';' at 12 give
					// a = 12 and a name length of 12-8-2 = 2.
					FileLenght = BitConverter.ToInt64( m_data , 1 );
					
					//start file name
					a = Array.IndexOf( m_data , (byte)';' , 10 );
					//end file name
					b = Array.IndexOf( m_data , (byte)';' , a + 1 );
					//file name String
					FileName = System.Text.Encoding.GetEncoding("iso-8859-9").GetString( m_data , 10 , a - 8 - 2 );
						
					// Only the file requested by GetFile is processed; other names are ignored.
					if( mLastFileName != FileName )
						break;
																
					FileDirectory = System.Text.Encoding.GetEncoding("iso-8859-9").GetString( m_data , a + 1 , b - a - 1 );

					// A directory that resolves outside the download folder jumps to the FileError
					// handling, which ends GetFile's wait with no file.
					dirInfo = CreateDirectory( FileDirectory );
					if( dirInfo == null )
						goto case CommandList.FileError;
					// An existing copy is deleted first because FileMode.CreateNew fails on an
					// existing file.
					if( System.IO.File.Exists(dirInfo.FullName + "\\" +  Path.GetFileName(FileName) ) )
					{
						System.IO.File.Delete(dirInfo.FullName + "\\" +  Path.GetFileName(FileName) );
					}

					if( flstr != null )
						flstr.Close();
					flstr = System.IO.File.Open( dirInfo.FullName + "\\" +  Path.GetFileName(FileName) ,FileMode.CreateNew,FileAccess.ReadWrite );

					// Acknowledges creation with the name and a received count of 0.
					mClientSocket.Send( ((char)(CommandList.FileCreated)).ToString() + FileName + ";0");
					break;
				#endregion create new file
				
				#region file data
				case CommandList.FileSending:
					
					mLastTime = DateTime.Now;
					//get file Lenght
					FileLenght = BitConverter.ToInt64( m_data , 1 );
									
					//start file name
					a = Array.IndexOf( m_data , (byte)';' , 10 );
					//end file name
					b = Array.IndexOf( m_data , (byte)';' , a + 1 );
					//file name String
					FileName = System.Text.Encoding.GetEncoding("iso-8859-9").GetString( m_data , 10 , a - 8 - 2 );
					
					if( mLastFileName != FileName )
						break;
									
					FileDirectory = System.Text.Encoding.GetEncoding("iso-8859-9").GetString( m_data , a + 1 , b - a - 1 );
					
					// Everything after the second ';' is file content. It is appended at the
					// stream's current position, so flength is the total number of bytes written
					// so far.
					int length = m_data.Length - b - 1;
					
					// The chunk goes into the stream opened by CreateFile, before the directory
					// check below.
					flstr.Write( m_data , b + 1 , length );
					flstr.Flush();
					long flength = flstr.Length;

					
					//프로그레스바
					dirInfo = CreateDirectory( FileDirectory );
					if( dirInfo == null )
						goto case CommandList.FileError;
					if( System.IO.File.Exists(dirInfo.FullName + "\\" +  Path.GetFileName(FileName) ) )
					{
						this.mFileInfo = new FileInfo(dirInfo.FullName + "\\" +  Path.GetFileName(FileName) );
						// Downloading receives the bytes received so far and the total from the
						// header, e.g. 40000 of 100000.
						if( Downloading != null )
							Downloading( mFileInfo , flength , FileLenght );
					}

					// The acknowledgement reports the received total rather than this chunk's
					// size.
					mClientSocket.Send( ((char)(CommandList.FileCreated)).ToString() + FileName + ";" +flength.ToString() );
				break;
				#endregion file data
				
				#region end of file
				case CommandList.EndOfFile:
					//File Closed
					mLastTime = DateTime.Now;
					// The stream is closed before the name is checked, so an end message for any
					// name closes the current download stream.
					this.flstr.Close();
					this.flstr.Dispose();

					//get file Lenght
					FileLenght = BitConverter.ToInt64( m_data , 1 );
								
					//start file name
					a = Array.IndexOf( m_data , (byte)';' , 10 );
					//end file name
					b = Array.IndexOf( m_data , (byte)';' , a + 1 );
					//file name String
					FileName = System.Text.Encoding.GetEncoding("iso-8859-9").GetString( m_data , 10 , a - 8 - 2 );
					
					if( mLastFileName != FileName )
						break;
				
					FileDirectory = System.Text.Encoding.GetEncoding("iso-8859-9").GetString( m_data , a + 1 , b - a - 1 );
					
					dirInfo = CreateDirectory( FileDirectory );
					if( dirInfo == null )
						goto case CommandList.FileError;
					if( System.IO.File.Exists(dirInfo.FullName + "\\" +  Path.GetFileName(FileName) ) )
					{
						// The mFileInfo set here is what GetFile verifies; when the file is
						// missing it stays null and GetFile returns null.
						mFileInfo = new FileInfo(dirInfo.FullName + "\\" +  Path.GetFileName(FileName) );
						if( DownloadComplated != null )
							DownloadComplated(mFileInfo);
					}
					else
						mFileInfo = null;

					mResetEvent.Set();
					break;
				#endregion end of file

				#region file Error

				case CommandList.FileError:
					// Reached directly or by goto from the file cases; clearing mFileInfo makes
					// GetFile return null.
					if( flstr != null )
						flstr.Close();
					mFileInfo = null;
					mResetEvent.Set();
					break;

				#endregion file Error




			}
		}

	
		/// <summary>
		/// Creates the destination directory of a file under the download folder; null when the directory would lie outside it
		/// </summary>
		private DirectoryInfo CreateDirectory( string FileDirectory )
		{
			string root = Path.GetFullPath( this.mFileDirectory );
			// root and FileDirectory are joined with no separator, so the server's directory is
			// expected to start with one. With root C:\T\g, "\sub" gives C:\T\g\sub; "\..\x"
			// normalizes to C:\T\x and is rejected; "sub" gives C:\T\gsub, which is also rejected.
			// Appending the separator to root keeps a sibling such as C:\T\g2 from passing the
			// prefix test.
			string path = Path.GetFullPath( root + FileDirectory );
			if( path != root && !path.StartsWith( root + Path.DirectorySeparatorChar ) )
				return null;
			return Directory.CreateDirectory( path );
		}

		private void mClientSocket_OnDisconnected(IWin32Socket socket)
		{
			mResetEvent.Set();
		}

		private void mClientSocket_OnConnected(IWin32Socket socket)
		{
		}

		public bool Connect( IPEndPoint host )
		{
			// The handlers are removed before connecting and added back afterwards, so repeated
			// calls never subscribe twice; no Disconnected handler is attached during the login
			// wait. Reset clears any earlier signal. The result is true only if a login reply
			// arrives within 2 seconds and that reply is LoginSuccess.
			mHostIp = host;
			mClientSocket.TryAgainConnection = true;
			mClientSocket.Connected -= new Win32SocketHandler(mClientSocket_OnConnected);
			mClientSocket.StateChanged -= new Win32SocketStateHandler(mClientSocket_OnStateChanged);
			mClientSocket.Disconnected -= new Win32SocketHandler(mClientSocket_OnDisconnected);
			mResetEvent.Reset();
			mClientSocket.Connect( host );
			bool m_result = (mResetEvent.WaitOne( 2000 , false ) & this.m_IsLogin );
			mClientSocket.Connected += new Win32SocketHandler(mClientSocket_OnConnected);
			mClientSocket.StateChanged += new Win32SocketStateHandler(mClientSocket_OnStateChanged);
			mClientSocket.Disconnected += new Win32SocketHandler(mClientSocket_OnDisconnected);
			return m_result;

		}

		public void Disconnect()
		{
			this.mClientSocket.TryAgainConnection = false;
			this.mClientSocket.Disconnect();

		}

		public Dictionary<string, UpdateFile> GetFileList( )
		{
			// The list is cleared first, so a call while disconnected, or a reply that misses the
			// 5-second wait, yields an empty or partial dictionary. The live dictionary is
			// returned, so a late reply can still fill it.
			this.mFileList.Clear();
			if( mClientSocket.State != Win32SocketState.Connected )
				return mFileList;
			
			mResetEvent.Reset();
			mClientSocket.Send( new byte[]{ (byte)CommandList.FileList } );
			mResetEvent.WaitOne( 5000 , false );

			return this.mFileList;

		}

		public FileInfo GetFile( string RemoteFileName )
		{
			if( mClientSocket.State != Win32SocketState.Connected )
				return null;
		
			this.mLastFileName = RemoteFileName;
			this.IsGetFileCommandActive = true;
			mLastTime = DateTime.Now;
			mFileInfo = null;
			mResetEvent.Reset();
			mClientSocket.Send( ((char)CommandList.GetFile).ToString() + RemoteFileName + ";0");
			// Waits in 5-second slices. Each file message refreshes mLastTime, so a download
			// continues as long as messages arrive within 30 seconds, and the wait ends about 30
			// to 35 seconds after the last one.
			while( mLastTime.AddSeconds( 30 ) > DateTime.Now )
			{
				if( mResetEvent.WaitOne( 5000 , false) )
					break;
			}

			if( mFileInfo != null )
			{
				// The server hash comes from a second request on the same event. The file is
				// returned only if that hash equals the local one exactly; the comparison is
				// case-sensitive and the local hash is uppercase hex.
				string MD5 = this.GetMD5( RemoteFileName );
				if( MD5 == null )
					return null;
				string LocalMD5 = this.CalculateChecksum( mFileInfo.FullName );
				if( LocalMD5 == MD5 )
					return mFileInfo;
				else
					return null;
			}
			else
				return mFileInfo;
		}

		public string GetMD5( string RemoteFileName )
		{
			if( mClientSocket.State != Win32SocketState.Connected )
				return null;
		
			this.mLastMD5 = null;
			mResetEvent.Reset();
			mClientSocket.Send( ((char)CommandList.CheckMD5).ToString() + RemoteFileName );

			// Waits up to 40 seconds; on timeout mLastMD5 is still null.
			mResetEvent.WaitOne( 40000 , false );
			return this.mLastMD5;
		}


		public string CalculateChecksum(string LocalFileName)
		{
			using (FileStream fs = System.IO.File.OpenRead(LocalFileName))
			{
				byte[] m_MD5Array = md5.ComputeHash(fs);
				// BitConverter gives dash-separated uppercase hex such as "0A-FF", which becomes
				// "0AFF".
				return BitConverter.ToString(m_MD5Array).Replace("-", String.Empty);
			}
		}


		/// <summary>
		/// Copies the tree recursively, overwriting existing files. A destination folder is created
		/// only where its source level contains files, so empty source folders are not reproduced.
		/// Returns false only when the top-level source is missing.
		/// </summary>
		public bool DirectoryCopy(string source, string dest)
		{
			DirectoryInfo dir = new DirectoryInfo(source);
			if (!dir.Exists)
				return false;

			FileInfo[] files = dir.GetFiles();
			foreach (FileInfo file in files)
			{
				Directory.CreateDirectory(dest);
				file.CopyTo(dest + "\\" + Path.GetFileName(file.FullName), true);
			}

			DirectoryInfo[] childs = dir.GetDirectories();
			foreach (DirectoryInfo child in childs)
				DirectoryCopy(child.FullName, dest + "\\" + child.Name);
			return true;
		}



		/// <summary>
		/// Disposes the socket, closes any open download stream and deletes the temporary folder
		/// with its contents. All exceptions are swallowed, so a failure in one step skips the
		/// rest.
		/// </summary>
		public void Dispose()
		{
			try
			{
				mClientSocket.Dispose();
				if( flstr != null )
					flstr.Close();
				if( Directory.Exists(mFileDirectory) )
				{
					Directory.Delete(this.mFileDirectory , true );
				}
			}
			catch{}
		}
	}
}
