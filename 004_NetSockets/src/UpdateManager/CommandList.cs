namespace System.Net.UpdateManager
{
	/// <summary>
	/// Commands of the update protocol: the first byte of every message between UpdateClient and its server.
	/// </summary>
	public enum CommandList : byte
	{
		/// <summary>
		/// Values count up from 0 in declaration order; reordering them changes the bytes sent.
		/// </summary>
		Login = 0,
		LoginSuccess,
		LoginError,
		Error,
		FileList,
		CheckMD5,
		GetFile,
		CreateFile,
		FileCreated,
		FileSending,
		EndOfFile,
		FileError
	}
}
