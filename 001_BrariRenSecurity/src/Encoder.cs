using System;
using System.Text;
using System.IO;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;

namespace BrariRen.Security
{
	namespace CryptoText
	{
		/// <summary>
		/// Specifiies the encoding algorithm to be used.
		/// </summary>
		public enum AlgorithmEnum : int
		{
			Rc4 = 0,
			TripleDes = 1
		}
	
		/// <summary>
		/// Component that encrypts and decrypts text and files using a password.
		/// </summary>
		public class Encoder : System.ComponentModel.Component
		{
			#region Fields

			/// <summary>
			/// 16KB buffer.
			/// </summary>
			private const int DEFAULTCONVERSIONBUFFERSIZE = 16384;

			/// <summary>
			/// Decrypted string.
			/// </summary>
			private string _originalString = string.Empty;

			/// <summary>
			/// Encrypted string.
			/// </summary>
			private string _encryptedString = string.Empty;

			/// <summary>
			/// Encoding used to convert assorted strings.
			/// </summary>
			private Encoding _encoding = System.Text.Encoding.ASCII;

			/// <summary>
			/// High encryption flag.
			/// </summary>
			private bool _highencryption = false;

			/// <summary>
			/// Internal reference to encoding algorithm to be used.
			/// </summary>
			private AlgorithmEnum _alg = AlgorithmEnum.Rc4;

			/// <summary>
			/// Internal reference to encoding algorithm to be used.
			/// </summary>
			private uint _algorithmId = CryptoApi.Rc4Algorithm;

			/// <summary>
			/// Plaintext file used in file encryption/decryption.
			/// </summary>
			private string _plainFile = string.Empty;

			/// <summary>
			/// Ciphertext file used in file encryption/decryption.
			/// </summary>
			private string _cipherFile = string.Empty;

			/// <summary>
			/// Buffer used to hold incoming bytes to be encrypted/decrypted.
			/// </summary>
			private int _bufferSize = DEFAULTCONVERSIONBUFFERSIZE;

			/// <summary>
			/// Assembly version.
			/// </summary>
			private string _version = string.Empty;

			/// <summary>
			/// Text presented in trial message boxes.
			/// </summary>
			private string _message = string.Empty;

			#endregion

			#region Properties

			/// <summary>
			/// Gets the assembly version.
			/// </summary>
			[Browsable(false)]
			public string Version
			{
				// string.Empty marks the version as not yet read; it is cached after the first
				// call.
				get
				{
					if(_version == string.Empty)
					{
						_version = Assembly.GetExecutingAssembly().GetName().FullName;
					}

					return _version;
				}
			}

			/// <summary>
			/// Specifies which encryption algorithm should be used.
			/// </summary>
			[Category("Behavior")]
			[DefaultValue(AlgorithmEnum.Rc4)]
			[Browsable(true)]
			[Description("Specifies which encryption algorithm should be used.")]
			public AlgorithmEnum Algorithm
			{
				get
				{
					return _alg;
				}
				set
				{
					// A cast lets any int reach this setter, so undefined values are rejected
					// explicitly.
					if(System.Enum.IsDefined(typeof(AlgorithmEnum), value))
					{
						_alg = value;

						if(_alg == AlgorithmEnum.TripleDes)
						{
							_algorithmId = CryptoApi.TripleDesAlgorithm;
							// Key derivation handles triple DES only with high encryption. Setting
							// HighEncryption back to false afterwards makes every operation throw
							// at key creation.
							HighEncryption = true;
						}
						else
						{
							// Switching back to RC4 leaves HighEncryption as it was.
							_algorithmId = CryptoApi.Rc4Algorithm;
						}
					}
					else
					{
						throw new InvalidEnumArgumentException("Algorithm", (int) value, typeof(AlgorithmEnum));
					}
				}
			}

			/// <summary>
			/// Specifies whether high (128 bit) encryption should be used.
			/// </summary>
			[Category("Behavior")]
			[DefaultValue(false)]
			[Browsable(true)]
			[Description("Specifies whether high (128 bit) encryption should be used.")]
			public bool HighEncryption
			{
				get
				{
					return _highencryption;
				}
				set
				{
					_highencryption = value;
				}
			}

			/// <summary>
			/// Specifies the size of the buffer used for file encryption.
			/// </summary>
			[Category("Behavior")]
			[DefaultValue(DEFAULTCONVERSIONBUFFERSIZE)]
			[Browsable(true)]
			[Description("Specifies the size of the buffer used for file encryption.")]
			public int ConversionBufferSize
			{
				get
				{
					return _bufferSize;
				}
				set
				{
					// Not validated. The file routines size their buffers from it at call time.
					// With triple DES it should stay a multiple of 8, because non-final chunks
					// reach CryptEncrypt unpadded. The default 16384 qualifies.
					_bufferSize = value;
				}
			}
			#endregion			

			#region Constructors

						
			/// <summary>
			/// Initializes a new instance of the CryptoText.Encoder component.
			/// </summary>
			/// <param name="container"> A container containing components. Used in the design environment. </param>
			public Encoder(System.ComponentModel.IContainer container) : this()
			{
				// Registering with the container lets the designer dispose this component along
				// with it.
				container.Add(this);
			}

			/// <summary>
			/// Initializes a new instance of the CryptoText.Encoder component.
			/// </summary>
			public Encoder()
			{
			}
			#endregion

			#region EncodeDecode Implementation

			/// <summary>
			/// Low encryption/high speed string encoder delegate.
			/// </summary>
			/// <param name="hKey"> Handle to key object. </param>
			/// <returns> Success indicator -- true/false. </returns>
			internal bool EncryptWithKey(IntPtr hKey)
			{
				// The first CryptEncrypt call passes no buffer and only returns the needed output
				// size in byteCount. For triple DES, 5 bytes give 8 and 8 bytes give 16; with RC4
				// the size stays 5.
				bool Result = false;

				// The buffer used to hold the resulting data
				// must be large enough to hold the final block.
				// This is why the terrible sounding null
				// parameter is there. It ensures that CryptEncrypt will
				// accept large enough encryption results.
				byte [] bytes = _encoding.GetBytes(_originalString);
				int byteCount = bytes.Length;

				CryptoApi.CryptEncrypt(hKey, IntPtr.Zero, 1, 0, IntPtr.Zero, ref byteCount, bytes.Length);

				// Create a buffer of the required size and copy in the 
				// original bytes. This will be encrypted.
				byte [] encryptedBytes = new byte[byteCount];
				// The plaintext fills the front of the larger buffer, and encryption runs in
				// place.
				bytes.CopyTo(encryptedBytes, 0);

				// Set the count back and encrypt.
				byteCount = bytes.Length;

				if(CryptoApi.CryptEncrypt(hKey, IntPtr.Zero, 1, 0, encryptedBytes, ref byteCount, encryptedBytes.Length))
				{
					// The whole buffer is hex encoded, so 16 cipher bytes give 32 characters.
					_encryptedString = BinHexConverter.ToString(encryptedBytes);
					Result = true;
				}
				else
				{
					Marshal.GetLastWin32Error();
				}

				return Result;
			}

			/// <summary>
			/// Low encryption/high speed string decoder delegate.
			/// </summary>
			/// <param name="hKey"> Handle to key object. </param>
			/// <returns> Success indicator -- true/false. </returns> 
			internal bool DecryptWithKey(IntPtr hKey)
			{
				bool Result = false;

				// Odd-length input throws FormatException out of the callback.
				byte [] encryptedBytes = BinHexConverter.FromHexString(_encryptedString);
				int byteCount = encryptedBytes.Length;

				if(CryptoApi.CryptDecrypt(hKey, IntPtr.Zero, 1, 0, encryptedBytes, ref byteCount))
				{
					// After decryption, byteCount excludes the padding. Only that prefix is
					// decoded, so 16 cipher bytes of an 8-byte plaintext give 8 bytes.
					_originalString = _encoding.GetString(encryptedBytes, 0, byteCount);
					Result = true;
				}

				return Result;
			}

			/// <summary>
			/// Encrypts plaintext as 8-bit encoded text using the supplied password.
			/// </summary>
			/// <param name="encryptionPassword"> Password to use for encryption. </param>
			/// <param name="plainText"> The text to be encrypted. </param>
			/// <returns> CryptoText encrypted text. </returns> 
			public string EncryptA(string encryptionPassword, string plainText)
			{
				this.TestTimer();

				// The callback reads its input and output from fields, so they must be set before
				// RunWithDerivedKey runs.
				this._originalString = plainText;
				this._encryptedString = string.Empty;
				// EncryptA pairs with DecryptA and EncryptW with DecryptW. Decrypting with the
				// other encoding garbles the text.
				this._encoding = System.Text.Encoding.ASCII;

				CryptoApi.RunWithDerivedKey(encryptionPassword, this._encoding, this._highencryption, this._algorithmId, new CryptoApi.KeyCallback(this.EncryptWithKey));

				// If the callback fails, the field is still the empty string set above, and that
				// is what is returned.
				return this._encryptedString;
			}

			/// <summary>
			/// Decrypts CrytoText encrypted text using the supplied password.
			/// </summary>
			/// <param name="encryptionPassword"> Password to use for decryption. </param>
			/// <param name="encryptedText"> CryptoText encrypted text. </param>
			/// <returns> Decrypted plaintext. </returns>
			public string DecryptA(string encryptionPassword, string encryptedText)
			{
				this.TestTimer();

				this._encryptedString = encryptedText;
				this._originalString = string.Empty;
				this._encoding = System.Text.Encoding.ASCII;

				CryptoApi.RunWithDerivedKey(encryptionPassword, this._encoding, this._highencryption, this._algorithmId, new CryptoApi.KeyCallback(this.DecryptWithKey));

				return this._originalString;
			}

			/// <summary>
			/// Encrypts plaintext as 16-bit encoded text using the supplied password.
			/// </summary>
			/// <param name="encryptionPassword"> Password to use for encryption. </param>
			/// <param name="plainText"> The text to be encrypted. </param>
			/// <returns> CryptoText encrypted text. </returns> 
			public string EncryptW(string encryptionPassword, string plainText)
			{
				this.TestTimer();

				this._originalString = plainText;
				this._encryptedString = string.Empty;
				this._encoding = System.Text.Encoding.Unicode;
				
				CryptoApi.RunWithDerivedKey(encryptionPassword, this._encoding, this._highencryption, this._algorithmId, new CryptoApi.KeyCallback(this.EncryptWithKey));

				return this._encryptedString;
			}

			/// <summary>
			/// Decrypts CrytoText encrypted text using the supplied password.
			/// </summary>
			/// <param name="encryptionPassword"> Password to use for decryption. </param>
			/// <param name="encryptedText"> CryptoText encrypted text. </param>
			/// <returns> Decrypted plaintext. </returns>
			public string DecryptW(string encryptionPassword, string encryptedText)
			{
				this.TestTimer();

				this._encryptedString = encryptedText;
				this._originalString = string.Empty;
				this._encoding = System.Text.Encoding.Unicode;

				CryptoApi.RunWithDerivedKey(encryptionPassword, this._encoding, this._highencryption, this._algorithmId, new CryptoApi.KeyCallback(this.DecryptWithKey));

				return this._originalString;
			}

			/// <summary>
			/// Low encryption/high speed file encoder delegate.
			/// </summary>
			/// <param name="hKey"> Handle to key object. </param>
			/// <returns> Success indicator -- true/false. </returns>
			internal bool EncodeFile(IntPtr hKey)
			{
				bool opResult = false;

				// One block more than a chunk, for the padding of the final block.
				byte [] buffer = new byte[this._bufferSize + 8];

				// The input is opened first, so a missing input file throws before the output is
				// created or truncated.
				FileStream plainFile = new FileStream(this._plainFile, FileMode.Open, FileAccess.Read, FileShare.Read);
				BinaryReader br = new BinaryReader(plainFile);

				FileStream cipherFile = new FileStream(this._cipherFile, FileMode.Create, FileAccess.Write, FileShare.Read);
				BinaryWriter bw = new BinaryWriter(cipherFile);

				try
				{
					int readCount = 0;
					int bufferLength = buffer.Length;

					// Used to tell the encrypt process that we have reached the end.
					int final = 0;

					// Number of bytes remaining after the encrypt process.
					int bytesRemaining = 0;

					// Process the file in chunks.
					while((readCount = br.Read(buffer, 0, this._bufferSize)) != 0)
					{
						bytesRemaining = readCount;
						// Only the chunk that reaches end of file is marked final, so padding is
						// added once. An empty input never enters the loop, and the output stays
						// empty.
						final = (plainFile.Position == plainFile.Length) ? 1 : 0;

						// Though scary looking, this is the way CSP's expect the bytes.
						// You guarantee the size of buffer and provide an argument
						// specifying the length of valid bytes within the buffer.
						if(CryptoApi.CryptEncrypt(hKey, IntPtr.Zero, final, 0, buffer, ref bytesRemaining, bufferLength))
						{
							// bytesRemaining now holds the encrypted length, which may exceed
							// readCount by up to one 8-byte block on the final chunk.
							bw.Write(buffer, 0, bytesRemaining);
						}
						else
						{
							// Returning here still closes both files through finally, leaving a
							// partial output file.
							return false;
						}
					}

					opResult = true;
				}
				finally
				{
					br.Close();
					plainFile.Close();

					bw.Close();
					cipherFile.Close();
				}

				return opResult;
			}

			/// <summary>
			/// Low encryption/high speed file decoder delegate.
			/// </summary>
			/// <param name="hKey"> Handle to key object. </param>
			/// <returns> Success indicator -- true/false. </returns>
			internal bool DecodeFile(IntPtr hKey)
			{
				bool opResult = false;

				// Decryption never produces more bytes than it reads, so no extra room is needed.
				byte [] buffer = new byte[this._bufferSize];

				FileStream cipherFile = new FileStream(this._cipherFile, FileMode.Open, FileAccess.Read, FileShare.Read);
				BinaryReader br = new BinaryReader(cipherFile);

				FileStream plainFile = new FileStream(this._plainFile, FileMode.Create, FileAccess.Write, FileShare.Read);
				BinaryWriter bw = new BinaryWriter(plainFile);

				try
				{
					// Used to hold the number of bytes in the buffer.
					int readCount = 0;
					int bufferLength = buffer.Length;

					// Used to tell the decrypt process that this is the last
					// chunk being decrypted.
					int final = 0;

					// After decryption remaining is used to tell us how
					// many bytes have been decrypted.
					int bytesRemaining = 0;

					// Reads full buffers. Chunks written by EncodeFile keep the ciphertext in
					// whole blocks for triple DES.
					while((readCount = br.Read(buffer, 0, bufferLength)) != 0)
					{
						// Specify the number of valid bytes to be decrypted.
						bytesRemaining = readCount;

						// Specify this chunk is the last.
						final = (cipherFile.Position == cipherFile.Length) ? 1 : 0;
					
						// Attempt to decrypt the buffer.
						if(CryptoApi.CryptDecrypt(hKey, IntPtr.Zero, final, 0, buffer, ref bytesRemaining))
						{
							// Decryption successfull, write the buffer to its new home.
							bw.Write(buffer, 0, bytesRemaining);
						}
						else
						{
							// The finally block still closes both files, so any plaintext already
							// written remains.
							return false;
						}
					}

					opResult = true;
				}
				finally
				{
					br.Close();
					cipherFile.Close();

					bw.Close();
					plainFile.Close();
				}

				return opResult;
			}

			/// <summary>
			/// Encrypts a plaintext file encoded text using the supplied password.
			/// </summary>
			/// <param name="encryptionPassword"> Password to use for encryption. </param>
			/// <param name="inputFile"> Path to the plaintext file to be encrypted. </param>
			/// <param name="outputFile"> Path to the ciphertext output file. </param>
			/// <returns> Success indicator -- true/false. </returns>
			public bool EncryptFile(string encryptionPassword, string inputFile, string outputFile)
			{
				this.TestTimer();

				this._plainFile = inputFile;
				this._cipherFile = outputFile;

				// Files are processed as raw bytes, so the encoding argument has no effect on
				// their contents.
				return CryptoApi.RunWithDerivedKey(encryptionPassword, System.Text.Encoding.ASCII, this._highencryption, this._algorithmId, new CryptoApi.KeyCallback(this.EncodeFile));
			}

			/// <summary>
			/// Decrypts a CryptoText encrypted file using the supplied password.
			/// </summary>
			/// <param name="encryptionPassword"> Password to use for decryption. </param>
			/// <param name="inputFile"> Path to the ciphertext file to be decrypted. </param>
			/// <param name="outputFile"> Path to the plaintext output file. </param>
			/// <returns> Success indicator -- true/false. </returns>
			public bool DecryptFile(string encryptionPassword, string inputFile, string outputFile)
			{
				this.TestTimer();

				// For decryption the input is the cipher file and the output is the plain file.
				this._plainFile = outputFile;
				this._cipherFile = inputFile;

				return CryptoApi.RunWithDerivedKey(encryptionPassword, System.Text.Encoding.ASCII, this._highencryption, this._algorithmId, new CryptoApi.KeyCallback(this.DecodeFile));
			}

			/// <summary>
			/// Tests and reports the results of using a trial version of the control.
			/// </summary>
			private void TestTimer()
			{
				// Runs at the start of every public operation. In an interactive session the
				// message box blocks until dismissed; otherwise each call writes a trace line and
				// waits one second.
				string Message = this.BuildMessage();

				if(SystemInformation.UserInteractive)
				{
					MessageBox.Show(Message, "Trial Version");
				}
				else
				{
					Trace.WriteLine(Message, this.GetType().FullName);

					// If the program isn't interactive, pause for a while to make sure the
					// trace output is seen in the event log.
					Thread.Sleep(1000);
				}
			}

			/// <summary>
			/// Builds a Trial Version message.
			/// </summary>
			private string BuildMessage()
			{
				// Built once and cached. The separator is chosen from UserInteractive at the first
				// call only.
				if(this._message == string.Empty)
				{
					// Build the first sentence of the message.
					string Trial = "This is an unlicensed trial version of CryptoText. " +
						"It has full functionality, but will always show these " +
						"warning messages.";

					// Point to the vendor's website.
					string MoreInfo = "For further information about CryptoText and " +
						"purchasing information please visit http://www.vendor.example";

					string VersionInformation;
					
					// Add a newline between the versions of the message
					// if the program is running in interactive environment.
					if(SystemInformation.UserInteractive)
					{
						VersionInformation = "\n\n";
					}
					else
					{
						VersionInformation = " ";
					}

					// Build the string.
					this._message = string.Format("{0}{1}{2}", Trial, VersionInformation, MoreInfo);
				}

				return this._message;
			}
			#endregion
		}
	}
}
