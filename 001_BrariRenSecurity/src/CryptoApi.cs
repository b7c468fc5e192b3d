using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BrariRen.Security
{
	/// <summary>
	/// Wrapper around the Win32 CryptoAPI functions used for key derivation,
	/// encryption and decryption.
	/// </summary>
	internal class CryptoApi
	{
		#region Constants

		/// <summary>
		/// String identifying the Microsoft Base Cryptographic provider.
		/// </summary>
		private const string MS_BASE_PROVIDER = "Microsoft Base Cryptographic Provider v1.0";

		/// <summary>
		/// String identifying the Microsoft Enhanced Cryptographic provider.
		/// </summary>
		private const string MS_ENHANCED_PROVIDER = "Microsoft Enhanced Cryptographic Provider v1.0";

		/// <summary>
		/// Encryption restriction value.
		/// </summary>
		private const int RESTRICTION_VALUE = 1;

		/// <summary>
		/// Zero value.
		/// </summary>
		private const int ZERO = 0;

		/// <summary>
		/// IV value.
		/// </summary>
		private const int IV = 0;

		/// <summary>
		/// PROV_RSA_FULL CryptoAPI provider type value.
		/// </summary>
		private const int PROV_RSA_FULL = 1;

		/// <summary>
		/// Verify context value.
		/// </summary>
		private const uint CRYPT_VERIFYCONTEXT = 0xF0000000;

		/// <summary>
		/// Create a new container value.
		/// </summary>
		private const uint CRYPT_NEWKEYSET = 0x00000008;

		/// <summary>
		/// Exportable value.
		/// </summary>
		private const int CRYPT_EXPORTABLE = 0x00000001;

		/// <summary>
		/// The Key size used for the RC2/RC4 algorithms.
		/// </summary>
		private const uint KEY_SIZE = 0x00000003;

		/// <summary>
		/// Constant for the RC4 algorithm identifier.
		/// </summary>
		public const uint Rc4Algorithm = 26625;

		/// <summary>
		/// Constant for the Triple DES algorithm identifier.
		/// </summary>
		public const uint TripleDesAlgorithm = 26115;

		/// <summary>
		/// Constant for the MD5 algorithm identifier.
		/// </summary>
		public const uint HashAlgMd5 = 32771;

		#endregion


		/// <summary>
		/// See Win32 API definition.
		/// </summary>
		[DllImport("advapi32.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		internal extern static bool CryptDeriveKey(IntPtr hProv, uint Algid, IntPtr hBaseData, int dwFlags, ref IntPtr phKey);

		/// <summary>
		/// See Win32 API definition.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint="CryptAcquireContextA", CharSet=CharSet.Ansi, SetLastError=true)]
		internal extern static int AcquireContext(ref IntPtr advProvider, IntPtr Container, string Provider, int ProvType, uint Flags);

		/// <summary>
		/// See Win32 API definition.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError=true)]
		internal extern static int CryptReleaseContext(IntPtr hProv, int dwFlags);

		/// <summary>
		/// See Win32 API definition.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError=true)]
		internal extern static bool CryptCreateHash(IntPtr hProv, uint Algid, IntPtr hKey, uint dwFlags, ref IntPtr phHash);
	
		/// <summary>
		/// See Win32 API definition.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError=true)]
		internal extern static bool CryptHashData(IntPtr hHash, byte [] pbData, int dwDataLen, uint dwFlags);

		/// <summary>
		/// See Win32 API definition.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError=true)]
		internal extern static int CryptDestroyHash(IntPtr hHash);

		/// <summary>
		/// See Win32 API definition.
		/// </summary>
		[DllImport("advapi32.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		internal extern static bool CryptEncrypt(IntPtr hKey, IntPtr hHash, int Final, uint dwFlags, byte [] pbData, ref int pdwDataLen, int dwBufLen);

		/// <summary>
		/// See Win32 API definition.
		/// </summary>
		[DllImport("advapi32.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		internal extern static bool CryptEncrypt(IntPtr hKey, IntPtr hHash, int Final, uint dwFlags, IntPtr pbData, ref int pdwDataLen, int dwBufLen);

		/// <summary>
		/// See Win32 API definition.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint="CryptEncrypt", CharSet=CharSet.Unicode, SetLastError=true)]
		internal extern static bool CryptEncryptUnicode(IntPtr hKey, IntPtr hHash, int Final, uint dwFlags, byte [] pbData, ref int pdwDataLen, int dwBufLen);

		/// <summary>
		/// See Win32 API definition.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError=true)]
		internal extern static bool CryptDecrypt(IntPtr hKey, IntPtr hHash, int Final, uint dwFlags, byte [] pbData, ref int pdwDataLen);

		/// <summary>
		/// See Win32 API definition.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError=true)]
		internal extern static int CryptDestroyKey(IntPtr hKey);

		/// <summary>
		/// Derives the session key from the password hash. With high encryption off, only RC4 gets
		/// a key; every other algorithm returns false and the caller throws.
		/// </summary>
		private static bool CreateKey(IntPtr hProv, IntPtr hHash, ref IntPtr hKey, bool UseHighEncryption, uint Algorithm)
		{
			bool Result = false;

			if(UseHighEncryption == true)
			{
				// The upper 16 bits 0x0080 give 128 bits below, and 0x0028 gives 40 bits in the
				// low branch.
				if(Algorithm == Rc4Algorithm)
				{
					// When using RC4 128 bit encryption, the effective
					// key length is specified by the upper 16 bits of
					// the dwFlags parameter.
					Result = CryptDeriveKey(hProv, Algorithm, hHash, (0x00800000 | CryptoApi.CRYPT_EXPORTABLE), ref hKey);
				}
				else
				{
					// With the upper 16 bits zero, the provider's default key length for the
					// algorithm is used.
					Result = CryptDeriveKey(hProv, Algorithm, hHash, CRYPT_EXPORTABLE, ref hKey);
				}
			}
			else
			{
				if(Algorithm == Rc4Algorithm)
				{
					// When using RC4 40 bit encryption, the effective
					// key length is specified by the upper 16 bits of
					// the dwFlags parameter.
					Result = CryptDeriveKey(hProv, Algorithm, hHash, (0x00280000 | CryptoApi.CRYPT_EXPORTABLE), ref hKey);
				}
				else if(Algorithm == TripleDesAlgorithm)
				{
					// Triple DES is derived only on the high path, so here no key is made and
					// RunWithDerivedKey throws.
					Result = false;
				}
				else
				{
					Result = false;
				}
			}

			return Result;
		}

		/// <summary>
		/// Opens a verify-only context, with no persisted key container, on the provider chosen by
		/// the flag. It throws instead of returning false, so a return value is always true. The
		/// caller owns hProv and must release it.
		/// </summary>
		private static bool TestAcquireContext(ref IntPtr hProv, bool UseHighEncryption)
		{
			bool Result = ((CryptoApi.AcquireContext(ref hProv, IntPtr.Zero, (UseHighEncryption ? MS_ENHANCED_PROVIDER : MS_BASE_PROVIDER), PROV_RSA_FULL, CRYPT_VERIFYCONTEXT) != ZERO) ? true : false);

			if(Result == false)
			{
				string Message =  String.Format("{0} bit RC4 encryption is not available from the {1} provider on this machine. (AcquireContext).", (UseHighEncryption ? "128" : "40"), (UseHighEncryption ? MS_ENHANCED_PROVIDER : MS_BASE_PROVIDER));

				throw new Exception(Message);
			}

			return Result;
		}

		/// <summary>
		/// Probes the provider and releases its handle in the finally block, so only the outcome
		/// survives. It returns true or throws; it never returns false.
		/// </summary>
		private static bool TestDefaultContainer(bool UseHighEncryption)
		{
			bool Result = true;

			IntPtr pProv = IntPtr.Zero;

			try
			{
				int AcquireResult = AcquireContext(ref pProv, IntPtr.Zero, (UseHighEncryption ? MS_ENHANCED_PROVIDER : MS_BASE_PROVIDER), PROV_RSA_FULL, CRYPT_VERIFYCONTEXT);

				if(AcquireResult == 0)
				{
					// Retries with CRYPT_NEWKEYSET added when the plain verify context could not
					// be acquired.
					AcquireResult = AcquireContext(ref pProv, IntPtr.Zero, (UseHighEncryption ? MS_ENHANCED_PROVIDER : MS_BASE_PROVIDER), PROV_RSA_FULL, (CRYPT_VERIFYCONTEXT | CRYPT_NEWKEYSET));
				
					if(AcquireResult == 0)
					{
						Result = false;
						String Message = String.Format("The default key container for the '{0}' provider could not be opened on this machine.", (UseHighEncryption ? MS_ENHANCED_PROVIDER : MS_BASE_PROVIDER));

						if(UseHighEncryption)
						{
							Message += " (Is 128bit High Encryption installed on this machine?).";
						}

						throw new Exception(Message);
					}
				}
			}
			finally
			{
				// The handle is non-zero only if one of the acquire calls succeeded.
				if(pProv != IntPtr.Zero)
				{
					CryptReleaseContext(pProv, 0);
				}
			}

			return Result;
		}

		/// <summary>
		/// Steps run in a fixed order: probe the provider, acquire a context, create an MD5 hash,
		/// hash the password, derive the key, then run the callback. The nested finally blocks
		/// destroy the key, then the hash, then release the context. Returns the callback's result,
		/// or false without throwing when hashing the password fails.
		/// </summary>
		internal static bool RunWithDerivedKey(string EncryptionPassword, Encoding bytesEncoding, bool UseHighEncryption, uint Algorithm, KeyCallback Callback)
		{
			IntPtr hProv = IntPtr.Zero;
			IntPtr hHash = IntPtr.Zero;
			IntPtr hKey = IntPtr.Zero;
			bool ProcessResult = false;

			bool ContextResult = TestDefaultContainer(UseHighEncryption);

			if(ContextResult && TestAcquireContext(ref hProv, UseHighEncryption))
			{
				try
				{
					bool CreateHashResult = CryptCreateHash(hProv, HashAlgMd5, IntPtr.Zero, 0, ref hHash);

					if(CreateHashResult)
					{
						try
						{
							// Encryption and decryption must derive the same key. Changing how the
							// password becomes bytes changes every key, and existing ciphertext
							// would no longer decrypt.
							byte [] bytes = Encoding.ASCII.GetBytes(EncryptionPassword);
							bool HashResult = CryptHashData(hHash, bytes, bytes.Length, 0);

							if(HashResult)
							{
								bool KeyCreationResult = CreateKey(hProv, hHash, ref hKey, UseHighEncryption, Algorithm);

								if(KeyCreationResult)
								{
									try
									{
										// The key handle is valid only during this call and is
										// destroyed right after.
										ProcessResult = Callback(hKey);
									}
									finally
									{
										CryptDestroyKey(hKey);
									}
								}
								else
								{
									throw new Exception("The key creation failed. (DeriveKey).");
								}
							}
						}
						finally
						{
							if(hHash != IntPtr.Zero)
							{
								CryptDestroyHash(hHash);
							}
						}
					}
					else
					{
						throw new Exception("The hash creation failed. (CreateHash).");
					}
				}
				finally
				{
					if(hProv != IntPtr.Zero)
					{
						CryptReleaseContext(hProv, 0);
					}
				}
			}

			return ProcessResult;
		}

		/// <summary>
		/// The handle passed in is destroyed once the callback returns, so it must not be kept.
		/// </summary>
		internal delegate bool KeyCallback(IntPtr hKey);
	}
}
