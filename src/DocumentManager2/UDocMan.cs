/*
 * Declares sequential-layout structs for marshaling native certificate data. Nested blobs are held
 * inline, and variable-length data is reached through IntPtr fields. Field order and field types
 * fix the unmanaged layout, so reordering or resizing any field shifts every later offset.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using MK.MobileDevice;
using MK.Plist;

namespace DocumentManager2
{
    [StructLayout(LayoutKind.Sequential)]
	public struct CRYPT_ALGORITHM_IDENTIFIER
	{
		/// <summary>
		/// Marshaled as a pointer to a null-terminated ANSI string, not as a UTF-16 string.
		/// </summary>
		[MarshalAs(UnmanagedType.LPStr)] 
		public string   pszObjId;
		public CRYPT_OBJID_BLOB Parameters;
	};

    [StructLayout(LayoutKind.Sequential)]
	public struct CERT_CONTEXT
	{
		public uint dwCertEncodingType;
		/// <summary>
		/// Points to cbCertEncoded bytes that live in unmanaged memory; the struct holds only the
		/// address.
		/// </summary>
		public IntPtr pbCertEncoded;
		public uint cbCertEncoded;
		public IntPtr pCertInfo;
		public IntPtr hCertStore;
	}
    [StructLayout(LayoutKind.Sequential)]
	public struct CERT_PUBLIC_KEY_INFO
	{
		public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
		public CRYPT_BIT_BLOB             PublicKey;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CERT_INFO 
	{
		public uint dwVersion;
		public CRYPT_OBJID_BLOB SerialNumber;
		public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
		public CRYPT_OBJID_BLOB Issuer;
		public long NotBefore;
		public long NotAfter;
		public IntPtr Subject;
		public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
		public CRYPT_OBJID_BLOB IssuerUniqueId;
		public CRYPT_OBJID_BLOB SubjectUniqueId;
		public uint cExtension;
		public IntPtr rgExtension;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct CRYPT_OBJID_BLOB
	{
		/// <summary>
		/// Byte count for the memory at pbData; the two fields are read as a pair.
		/// </summary>
		public Int32 cbData;
		public IntPtr pbData;
    }
    [StructLayout(LayoutKind.Sequential)]
	public struct CRYPT_BIT_BLOB
	{
		public UInt32 cbData;
		public IntPtr pbData;
		public UInt32 cUnusedBits;
	}

}
