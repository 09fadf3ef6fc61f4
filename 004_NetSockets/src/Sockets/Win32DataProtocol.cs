/*
 * Frames payloads between a start marker and a stop marker for the socket layer, and recovers them
 * again. Serialize builds one contiguous buffer laid out as start marker, an optional four-byte
 * length, the payload and the stop marker. CheckData scans a receive buffer for the first start
 * marker and then a stop marker, returns the bytes between them, and removes everything up to the
 * end of the stop marker so the next call sees the following frame. The two IndexOf overloads do
 * the byte-pattern search for ArrayList and array buffers.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace System.Net.Sockets
{
	/// <summary>
	/// Summary description for Win32DataProtocol.
	/// </summary>
	public sealed class Win32DataProtocol
	{
		private bool m_UseSendData = true;
		
		private byte[] m_startData;
		private byte[] m_stopData;
		/// <summary>
		/// When true, Serialize inserts the payload length as a four-byte integer after the start
		/// marker; only the three-argument constructor sets it.
		/// </summary>
		private bool m_SetDataLength;

		public bool UseSendData
		{
			get{ return m_UseSendData;}
			set{ m_UseSendData = value;}
		}


		public bool SetDataLength
		{
			get{ return m_SetDataLength;}
			set{ m_SetDataLength = value;}
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="startData"></param>
		/// <param name="stopData"></param>
		public Win32DataProtocol( string startData , string stopData )
		{
			m_startData = GetArray( startData );
			m_stopData = GetArray( stopData );

		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="startData"></param>
		/// <param name="stopData"></param>
		public Win32DataProtocol( byte[] startData , byte[] stopData )
		{
			m_startData = startData;
			m_stopData = stopData;

		}


		/// <summary>
		/// Each character becomes its own code value as one byte; a character above 255 makes
		/// Convert.ToByte throw OverflowException.
		/// </summary>
		private byte[] GetArray( string value )
		{
			byte[] m_array = new byte[value.Length];
			for( int i = 0 ; i < value.Length ; i++ )
			{
				m_array[i] = Convert.ToByte( value[i] );	
			}
			return m_array;
		}

		public Win32DataProtocol( byte[] startData , byte[] stopData , bool SetDataLength )
		{
			m_startData = startData;
			m_stopData = stopData;
			m_SetDataLength = SetDataLength;
		}
		

		public byte[] StopData
		{
			get{ return m_stopData;}
		}

		public byte[] StartData
		{
			get{ return m_startData;}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public byte[] Serialize( byte[] data )
		{
			// Total size is both markers plus the optional length field plus the payload. For
			// example, 2-byte markers, length on and a 5-byte payload give 2+2+4+5 = 13.
			byte[] stream = new byte[ m_startData.Length + m_stopData.Length + ( m_SetDataLength ? 4 :0 ) + data.Length];
			unsafe
			{
				// The fixed block pins stream so the raw pointer stays valid while Marshal copies
				// into it; presult advances past each part in order.
				fixed( byte *pdata = stream )
				{
					byte* presult = pdata;
					Marshal.Copy( m_startData , 0 , (IntPtr)presult , m_startData.Length );
					presult += m_startData.Length;
					if( m_SetDataLength )
					{
						// Marshal.WriteInt32 writes the length in the machine's native byte order.
						Marshal.WriteInt32( (IntPtr)presult , data.Length );
						presult += 4;
					}
					Marshal.Copy( data , 0 , (IntPtr)presult , data.Length );
					presult += data.Length;
					Marshal.Copy( m_stopData , 0 , (IntPtr)presult , m_stopData.Length );
				}
			}
			return stream;
		}


		/// <summary>
		/// 
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public byte[] Serialize( byte[] data , int offset , int lenght )
		{
			// Same layout as the single-argument overload, but only lenght bytes starting at
			// offset are framed, and the length field records lenght.
			byte[] stream = new byte[ m_startData.Length + m_stopData.Length + ( m_SetDataLength ? 4 :0 ) + lenght];
			unsafe
			{
				fixed( byte *pdata = stream )
				{
					byte* presult = pdata;
					Marshal.Copy( m_startData , 0 , (IntPtr)presult , m_startData.Length );
					presult += m_startData.Length;

					if( m_SetDataLength )
					{
						Marshal.WriteInt32( (IntPtr)presult , lenght );
						presult += 4;
					}

					Marshal.Copy( data , offset , (IntPtr)presult , lenght );
					presult += lenght;
					Marshal.Copy( m_stopData , 0 , (IntPtr)presult , m_stopData.Length );
				}
			}
			return stream;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public byte[] Deserialize( byte[] data )
		{

			// The bytes are boxed into a temporary list because CheckData works on ArrayList, so
			// the removal CheckData performs affects only this copy.
			ArrayList m_list = new ArrayList();
			m_list.AddRange( data );
			byte[] m_data = CheckData( m_list );
			m_list.Clear();
			m_list = null;
			return m_data;
		}


		/// <summary>
		/// Returns null and leaves the list untouched when there is no start marker or no stop
		/// marker after it. Example: a 2-byte start marker at index 3 and a stop marker at 10 give
		/// 10-3-2 = 5 payload bytes copied from index 5; elements 0 to 11 are then removed,
		/// including anything before the start marker. A length prefix written by Serialize stays
		/// at the front of the result.
		/// </summary>
		public byte[] CheckData( ArrayList m_list )
		{
			int m_startdataindex = 0;
			int m_stopdataindex = 0;
			//시작 데이타를 찾는다 .
			if( ( m_startdataindex = IndexOf( m_list , 0 , m_startData ) ) == -1 )
			{
				return null;
			}

			if( ( m_stopdataindex = IndexOf( m_list , m_startdataindex , m_stopData ) ) != -1 )
			{
				//종료 데이타가 있으면 될것이고.....받자.
				byte[] m_data = new byte[ m_stopdataindex - m_startdataindex -  m_startData.Length ];
				m_list.CopyTo( m_startdataindex + m_startData.Length , m_data , 0 ,m_data.Length );
				m_list.RemoveRange( 0 , m_stopdataindex + m_stopData.Length  );
				
				return m_data;
			}
			return null;
		
		}

		/// <summary>
		/// Tries each position from m_startindex and returns the first index where all pattern
		/// bytes match, or -1. It returns -1 as soon as the pattern would run past the end, since
		/// no later position can fit either. An empty pattern matches at m_startindex when that
		/// index is inside the list. The (byte) cast requires the list to hold boxed bytes.
		/// </summary>
		public static int IndexOf( ArrayList m_list , int m_startindex , byte[] m_data )
		{
			int matchcount = 0;
			int boolindex = -1;//included....
			for( int index = m_startindex ; index < m_list.Count ; index++ )
			{
				for( matchcount = 0 ; matchcount < m_data.Length ; matchcount++ )
				{
					if( m_list.Count <= index + matchcount )
						return -1;

					if( (byte)m_list[ index + matchcount ] != m_data[ matchcount ] )
					{
						matchcount = 0;
						break;
						
					}
				}
				//찾앗다.
				if( matchcount == m_data.Length )
				{
					boolindex = index;
					break;
				}
			}
			return boolindex;
		}


		/// <summary>
		/// Same search over a plain array. For example, [9,1,2,3] with pattern [1,2] from 0 fails
		/// at 0 and returns 1.
		/// </summary>
		public static int IndexOf( byte[] m_list , int m_startindex , byte[] m_data )
		{
			int matchcount = 0;
			int boolindex = -1;//included....
			for( int index = m_startindex ; index < m_list.Length ; index++ )
			{
				for( matchcount = 0 ; matchcount < m_data.Length ; matchcount++ )
				{
					if( m_list.Length <= index + matchcount )
					{
						return -1;
					}
					if( m_list[ index + matchcount ] != m_data[ matchcount ] )
					{
						matchcount = 0;
						break;
						
					}
				}
				//찾앗다.
				if( matchcount == m_data.Length )
				{
					boolindex = index;
					break;
				}
			}
			return boolindex;
		}


	}
}
