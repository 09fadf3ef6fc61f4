using System;
using System.IO;
using System.Net;
using System.Net.UpdateManager;

namespace UpdateExample
{
	/// <summary>
	/// UpdateExample.exe [host [port [user [password]]]]: downloads every file the update server lists.
	/// </summary>
	public static class Program
	{
		public static int Main( string[] args )
		{
			string host = args.Length > 0 ? args[0] : "127.0.0.1";
			int port = args.Length > 1 ? int.Parse( args[1] ) : 5101;
			UpdateClient client = new UpdateClient();
			client.UserName = args.Length > 2 ? args[2] : "admin";
			client.Password = args.Length > 3 ? args[3] : "admin";
			if( !client.Connect( new IPEndPoint( IPAddress.Parse( host ) , port ) ) )
			{
				Console.WriteLine( "could not connect or log in to " + host + ":" + port );
				client.Dispose();
				return 1;
			}
			foreach( UpdateClient.UpdateFile file in client.GetFileList().Values )
			{
				FileInfo info = client.GetFile( file.FileName );
				if( info == null )
					Console.WriteLine( file.FileName + ": failed" );
				else
					Console.WriteLine( file.FileName + " -> " + info.FullName + " " + client.CalculateChecksum( info.FullName ) );
			}
			client.Disconnect();
			// UpdateClient.Dispose (and its finalizer) deletes its download folder, so neither runs here.
			GC.SuppressFinalize( client );
			Console.WriteLine( "client not disposed (Dispose deletes " + client.FileDirectory + "), so the files above stay" );
			return 0;
		}
	}
}
