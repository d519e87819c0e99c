/*
 * Mirrors a fixed binary record so Marshal.PtrToStructure can fill it from raw bytes; a C# struct
 * keeps its fields in declaration order, and with the inline byte arrays of fixed length the
 * marshalled size comes to 376 bytes.
 */
using System.Runtime.InteropServices;

namespace MHXboxLib
{
	struct XBECertificate
	{		
		public uint   m_size;    
		public uint   m_timedate;
		public uint   m_titleid;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=40)] public byte[] m_title_name;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=16)] private  byte[] m_alt_title_id;
		private uint m_allowed_media;
		private uint m_game_region;
		private uint m_game_ratings;
		private uint m_disk_number;
		private uint m_version;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=16)] private byte[] m_lan_key;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=16)] private byte[] m_sig_key;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=256)] private byte[] m_title_alt_sig_key;
	}
}
