/*
 * Encrypts and decrypts strings and files with a key derived from a password through NativeCrypto.
 * Each public operation shows a message box, stores its input in instance fields and hands
 * NativeCrypto a callback. NativeCrypto derives the key, calls the callback with the key handle
 * and destroys the key afterwards. String results are BinHex text from BinHexConverter. Files are
 * processed in chunks of ConversionBufferSize bytes. The A and W variants encode text as ASCII or
 * UTF-16, so text must be decrypted with the same variant that encrypted it.
 */
namespace BrariRen.Security.CryptoText {
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows.Forms;
    using BrariRen.Security;
    
    public class Encoder : Component {
        private const int DefaultConversionBufferSize = 16384;
        /// <summary>
        /// The callbacks read their input from these three fields and write their output back to
        /// them, so calls on one instance must not overlap.
        /// </summary>
        private string currentPlainText;
        private string currentEncryptedText;
        private Encoding textEncoding;
        private bool highEncryption;
        private AlgorithmEnum algorithm;
        /// <summary>
        /// This is the CryptoAPI algorithm id passed to key derivation, and it is kept in step with
        /// the algorithm field by the Algorithm setter.
        /// </summary>
        private uint algorithmId;
        private string inputFilePath;
        private string outputFilePath;
        /// <summary>
        /// This is the number of bytes read per chunk in EncryptFile and DecryptFile. No check is
        /// made, so a zero or negative value is accepted here.
        /// </summary>
        private int conversionBufferSize;
        private string version;
        private string trialMessage;

        // Properties

        public string Version {
            get {
                // The name is computed on first access and then cached, because the constructor
                // starts this field as an empty string.
                if (version == string.Empty) {
                    version = Assembly.GetExecutingAssembly().GetName().FullName;
                }
                return version;
            }
        }

        [DefaultValue(AlgorithmEnum.algRC4)]
        public AlgorithmEnum Algorithm {
            get {
                return algorithm;
            }
            set {
                if (Enum.IsDefined(typeof(AlgorithmEnum), value)) {
                    algorithm = value;
                    // Choosing 3DES forces HighEncryption to true, because NativeCrypto.DeriveKey
                    // only derives a non-RC4 key for the enhanced provider. Switching back to RC4
                    // leaves HighEncryption as it was.
                    if (algorithm == AlgorithmEnum.alg3DES) {
                        algorithmId = BrariRen.Security.NativeCrypto.TripleDesAlgorithm;
                        HighEncryption = true;
                    }
                    else {
                        algorithmId = BrariRen.Security.NativeCrypto.Rc4Algorithm;
                    }
                }
                else {
                    // Enum.IsDefined rejects any integer cast to AlgorithmEnum that has no named
                    // member.
                    throw new ArgumentOutOfRangeException("Algorithm");
                }
            }
        }

        [DefaultValue(false)]
        public bool HighEncryption {
            get {
                return highEncryption;
            }
            set {
                highEncryption = value;
            }
        }

        [DefaultValue(DefaultConversionBufferSize)]
        public int ConversionBufferSize {
            get {
                return conversionBufferSize;
            }
            set {
                conversionBufferSize = value;
            }
        }

        // Constructors and Destructors

        public Encoder() {
            // These defaults match the DefaultValue attributes on the properties: RC4, base
            // provider and 16384-byte chunks.
            currentPlainText = string.Empty;
            currentEncryptedText = string.Empty;
            textEncoding = Encoding.ASCII;
            highEncryption = false;
            algorithm = AlgorithmEnum.algRC4;
            algorithmId = BrariRen.Security.NativeCrypto.Rc4Algorithm;
            inputFilePath = string.Empty;
            outputFilePath = string.Empty;
            conversionBufferSize = DefaultConversionBufferSize;
            version = string.Empty;
            trialMessage = string.Empty;
        }

        // Methods

        internal bool EncryptPlainText(IntPtr keyHandle) {
            bool success = false;
            byte[] plainBytes = textEncoding.GetBytes(currentPlainText);
            int length = plainBytes.Length;
            // A call with a null data pointer only asks for the output size, and length comes back
            // as the size needed. With a block cipher, 5 plaintext bytes report 8; with RC4 the
            // size stays 5.
            BrariRen.Security.NativeCrypto.CryptEncrypt(keyHandle, IntPtr.Zero, 1, 0, IntPtr.Zero, ref length, plainBytes.Length);
            byte[] buffer = new byte[length];
            plainBytes.CopyTo(buffer, 0);
            // length is set back to the true plaintext size because the buffer can be larger than
            // the data it holds.
            length = plainBytes.Length;
            if (BrariRen.Security.NativeCrypto.CryptEncrypt(keyHandle, IntPtr.Zero, 1, 0, buffer, ref length, buffer.Length)) {
                // The whole buffer is BinHex-encoded, so under 3DES a 5-character ASCII text
                // becomes 16 hex characters, and under RC4 it becomes 10.
                currentEncryptedText = BrariRen.Security.BinHexConverter.ToString(buffer);
                success = true;
            }
            else {
                Marshal.GetLastWin32Error();
            }
            return success;
        }

        internal bool DecryptEncryptedText(IntPtr keyHandle) {
            bool success = false;
            // FromBinHex throws a FormatException on odd-length input. That exception passes
            // through RunWithDerivedKey to the caller.
            byte[] buffer = BrariRen.Security.BinHexConverter.FromBinHex(currentEncryptedText);
            int length = buffer.Length;
            // Decryption works in place with final set to 1, and length shrinks to the plaintext
            // size once block padding is removed. Only that many bytes are decoded on the next
            // line.
            if (BrariRen.Security.NativeCrypto.CryptDecrypt(keyHandle, IntPtr.Zero, 1, 0, buffer, ref length)) {
                currentPlainText = textEncoding.GetString(buffer, 0, length);
                success = true;
            }
            return success;
        }

        /// <summary>
        /// This returns an empty string when the callback reports failure. Exceptions from
        /// provider, hash or key setup reach the caller.
        /// </summary>
        public string EncryptA(string encryptionPassword, string plainText) {
            ShowTrialNotice();
            currentPlainText = plainText;
            currentEncryptedText = string.Empty;
            textEncoding = Encoding.ASCII;
            // Only the ASCII password bytes go into the key, so the same password gives the same
            // key for the A and W variants.
            BrariRen.Security.NativeCrypto.RunWithDerivedKey(encryptionPassword, textEncoding, highEncryption, algorithmId, new BrariRen.Security.NativeCrypto.KeyCallback(EncryptPlainText));
            return currentEncryptedText;
        }

        public string DecryptA(string encryptionPassword, string encryptedText) {
            ShowTrialNotice();
            currentEncryptedText = encryptedText;
            currentPlainText = string.Empty;
            textEncoding = Encoding.ASCII;
            BrariRen.Security.NativeCrypto.RunWithDerivedKey(encryptionPassword, textEncoding, highEncryption, algorithmId, new BrariRen.Security.NativeCrypto.KeyCallback(DecryptEncryptedText));
            return currentPlainText;
        }

        /// <summary>
        /// Plaintext is encoded as UTF-16, so each character takes two bytes before encryption, and
        /// DecryptW must be used to read the result.
        /// </summary>
        public string EncryptW(string encryptionPassword, string plainText) {
            ShowTrialNotice();
            currentPlainText = plainText;
            currentEncryptedText = string.Empty;
            textEncoding = Encoding.Unicode;
            BrariRen.Security.NativeCrypto.RunWithDerivedKey(encryptionPassword, textEncoding, highEncryption, algorithmId, new BrariRen.Security.NativeCrypto.KeyCallback(EncryptPlainText));
            return currentEncryptedText;
        }

        public string DecryptW(string encryptionPassword, string encryptedText) {
            ShowTrialNotice();
            currentEncryptedText = encryptedText;
            currentPlainText = string.Empty;
            textEncoding = Encoding.Unicode;
            BrariRen.Security.NativeCrypto.RunWithDerivedKey(encryptionPassword, textEncoding, highEncryption, algorithmId, new BrariRen.Security.NativeCrypto.KeyCallback(DecryptEncryptedText));
            return currentPlainText;
        }

        public bool EncryptFile(string encryptionPassword, string inputFile, string outputFile) {
            ShowTrialNotice();
            inputFilePath = inputFile;
            outputFilePath = outputFile;
            // The delegate captures this instance and reads inputFilePath, outputFilePath and
            // conversionBufferSize when NativeCrypto invokes it.
            return BrariRen.Security.NativeCrypto.RunWithDerivedKey(encryptionPassword, System.Text.Encoding.ASCII, highEncryption, algorithmId, delegate (System.IntPtr keyHandle) {
                bool success = false;
                // One block more than a chunk, for the padding of the final block.
                byte[] buffer = new byte[conversionBufferSize + 8];
                FileStream inputStream = new FileStream(inputFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                BinaryReader reader = new BinaryReader(inputStream);
                // FileMode.Create replaces any existing output file before encryption starts.
                FileStream outputStream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                BinaryWriter writer = new BinaryWriter(outputStream);
                try {
                    int bytesRead = 0;
                    int bufferLength = buffer.Length;
                    int final = 0;
                    int dataLength = 0;
                    // Each read takes at most conversionBufferSize bytes, which leaves the 8 spare
                    // bytes free for padding.
                    while ((bytesRead = reader.Read(buffer, 0, conversionBufferSize)) != 0) {
                        dataLength = bytesRead;
                        // The last chunk is flagged final once the stream position reaches its
                        // length. With 16384-byte chunks and a 20000-byte file, the second read of
                        // 3616 bytes is final and under 3DES grows to 3624 bytes. An empty file
                        // never enters the loop, so the output is empty and the method returns
                        // true.
                        final = ((inputStream.Position == inputStream.Length) ? 1 : 0);
                        if (BrariRen.Security.NativeCrypto.CryptEncrypt(keyHandle, IntPtr.Zero, final, 0, buffer, ref dataLength, bufferLength)) {
                            writer.Write(buffer, 0, dataLength);
                        }
                        else {
                            // Returning from inside the try still runs the finally block, so both
                            // files are closed. The output keeps whatever chunks were written
                            // before the failure.
                            return false;
                        }
                    }
                    success = true;
                }
                finally {
                    // Clean up

                    reader.Close();
                    inputStream.Close();
                    writer.Close();
                    outputStream.Close();
                }
                return success;
            });
        }

        public bool DecryptFile(string encryptionPassword, string inputFile, string outputFile) {
            ShowTrialNotice();
            inputFilePath = inputFile;
            outputFilePath = outputFile;
            return BrariRen.Security.NativeCrypto.RunWithDerivedKey(encryptionPassword, System.Text.Encoding.ASCII, highEncryption, algorithmId, delegate (System.IntPtr keyHandle) {
                bool success = false;
                // There is no spare room here, because decryption never produces more bytes than
                // it reads. For 3DES, non-final chunks are read whole, so their boundaries match
                // what EncryptFile wrote only when ConversionBufferSize is the same for both
                // calls.
                byte[] buffer = new byte[conversionBufferSize];
                FileStream inputStream = new FileStream(inputFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                BinaryReader reader = new BinaryReader(inputStream);
                FileStream outputStream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                BinaryWriter writer = new BinaryWriter(outputStream);
                try {
                    int bytesRead = 0;
                    int bufferLength = buffer.Length;
                    int final = 0;
                    int dataLength = 0;
                    while ((bytesRead = reader.Read(buffer, 0, bufferLength)) != 0) {
                        dataLength = bytesRead;
                        final = ((inputStream.Position == inputStream.Length) ? 1 : 0);
                        // dataLength comes back smaller on the final chunk, where padding is
                        // stripped, and only that many bytes are written.
                        if (BrariRen.Security.NativeCrypto.CryptDecrypt(keyHandle, IntPtr.Zero, final, 0, buffer, ref dataLength)) {
                            writer.Write(buffer, 0, dataLength);
                        }
                        else {
                            return false;
                        }
                    }
                    success = true;
                }
                finally {
                    // Clean up

                    reader.Close();
                    inputStream.Close();
                    writer.Close();
                    outputStream.Close();
                }
                return success;
            });
        }

        private void ShowTrialNotice() {
            string message = GetTrialMessage();
            // MessageBox.Show is modal, so every public operation waits here until the user closes
            // the box.
            MessageBox.Show(message, "Trial Version");
        }

        private string GetTrialMessage() {
            // The message is built once and cached in trialMessage for later calls.
            if (trialMessage == string.Empty) {
                string notice = "This is an unlicensed trial version of CryptoText. It has full functionality, but will always show these warning messages.";
                string purchaseInfo = "For further information about CryptoText and purchasing information please visit http://www.vendor.example";
                string separator = "\n\n";
                trialMessage = string.Format("{0}{1}{2}", notice, separator, purchaseInfo);
            }
            return trialMessage;
        }
    }
}
