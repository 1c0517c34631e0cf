/*
 * Declares structs with sequential native CryptoAPI layouts, so key-provider information and a
 * public-key blob header can be marshalled to or read from unmanaged memory.
 */
using System.Runtime.InteropServices;
namespace DorlaRex.Csp
{
	
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
	public struct CRYPT_KEY_PROV_INFO
	{
		[MarshalAs(UnmanagedType.LPWStr)]
		public string ContainerName; // Note: This is Unicode value.
		[MarshalAs(UnmanagedType.LPWStr)]
		public string ProvName;
		public uint ProvType;
		public uint Flags;
		public uint ProvParam;
		public System.IntPtr rgProvParam;
		public uint KeySpec;
	}

	/// <summary>
	/// Pack=1 leaves no padding between fields: 1+1+2 bytes, then four uints, for 20 bytes in all.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack=1)]
	public struct PUB_KEY_BLOB
	{
		public byte bType,bVersion;
		public short reserved;
		public uint	aiKeyAlg,magic,bitlen,pubexp;
	}
}
