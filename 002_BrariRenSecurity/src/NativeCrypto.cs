/*
 * Wraps CryptoAPI functions from coredll.dll to turn a password into a session key and run caller
 * code with it. RunWithDerivedKey first checks that the chosen provider can be opened, then
 * acquires a context. Next it hashes the password with MD5 and derives an RC4 or 3DES key from the
 * hash. It passes the key handle to a KeyCallback and, in nested finally blocks, destroys the key
 * and hash and releases the context. The highEncryption flag selects between the enhanced and the
 * base provider throughout.
 */
namespace BrariRen.Security {
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    
    internal class NativeCrypto {
        private const string BaseProvider = "Microsoft Base Cryptographic Provider v1.0";
        private const string EnhancedProvider = "Microsoft Enhanced Cryptographic Provider v1.0";
        private const int ProvRsaFull = 1;
        private const int NoFlags = 0;
        private const int NotFinal = 0;
        private const int ReservedFlags = 257;
        private const int CryptExportable = 1;
        private const uint CryptVerifyContext = 4026531840u;
        private const uint CryptNewKeyset = 8u;
        private const uint AlgClassHash = 32768u;
        private const uint AlgTypeAny = 0u;
        private const uint AlgSidMd5 = 3u;
        private const uint AlgClassDataEncrypt = 24576u;
        private const uint AlgTypeStream = 2048u;
        private const uint AlgTypeBlock = 1536u;
        private const uint AlgSidRc4 = 1u;
        private const uint AlgSid3Des = 3u;
        /// <summary>
        /// These three ids are public because Encoder stores them as its algorithmId.
        /// </summary>
        public const uint Md5Algorithm = 32771u;
        public const uint Rc4Algorithm = 26625u;
        public const uint TripleDesAlgorithm = 26115u;
        private const int ReservedCode = 16842836;

        // Methods

        internal delegate bool KeyCallback(IntPtr keyHandle);

        /// <summary>
        /// The KeyCallback delegate above receives a key handle that is valid only during the call,
        /// because RunWithDerivedKey destroys the key as soon as the callback returns.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint="CryptDeriveKey", SetLastError=true)]
        internal static extern bool CryptDeriveKey(IntPtr providerHandle, uint algorithmId, IntPtr baseData, int flags, ref IntPtr keyHandle);
        [DllImport("coredll.dll", EntryPoint="CryptAcquireContext", SetLastError=true)]
        internal static extern int CryptAcquireContext(ref IntPtr providerHandle, IntPtr container, string provider, int providerType, uint flags);
        [DllImport("coredll.dll", EntryPoint="CryptReleaseContext", SetLastError=true)]
        internal static extern int CryptReleaseContext(IntPtr providerHandle, int flags);
        [DllImport("coredll.dll", EntryPoint="CryptCreateHash", SetLastError=true)]
        internal static extern bool CryptCreateHash(IntPtr providerHandle, uint algorithmId, IntPtr keyHandle, uint flags, ref IntPtr hashHandle);
        [DllImport("coredll.dll", EntryPoint="CryptHashData", SetLastError=true)]
        internal static extern bool CryptHashData(IntPtr hashHandle, byte[] data, int dataLength, uint flags);
        [DllImport("coredll.dll", EntryPoint="CryptDestroyHash", SetLastError=true)]
        internal static extern int CryptDestroyHash(IntPtr hashHandle);
        [DllImport("coredll.dll", EntryPoint="CryptEncrypt", SetLastError=true)]
        internal static extern bool CryptEncrypt(IntPtr keyHandle, IntPtr hashHandle, int final, uint flags, byte[] data, ref int dataLength, int bufferLength);
        /// <summary>
        /// This overload takes the data as an IntPtr so that IntPtr.Zero can be passed, which lets
        /// Encoder query the output size without a buffer.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint="CryptEncrypt", SetLastError=true)]
        internal static extern bool CryptEncrypt(IntPtr keyHandle, IntPtr hashHandle, int final, uint flags, IntPtr data, ref int dataLength, int bufferLength);
        [DllImport("coredll.dll", EntryPoint="CryptDecrypt", SetLastError=true)]
        internal static extern bool CryptDecrypt(IntPtr keyHandle, IntPtr hashHandle, int final, uint flags, byte[] data, ref int dataLength);
        [DllImport("coredll.dll", EntryPoint="CryptDestroyKey", SetLastError=true)]
        internal static extern int CryptDestroyKey(IntPtr keyHandle);

        // Methods

        private static bool DeriveKey(IntPtr providerHandle, IntPtr hashHandle, ref IntPtr keyHandle, bool highEncryption, uint algorithmId) {
            bool derived = false;
            // The enhanced provider derives any requested algorithm, while the base provider path
            // only accepts RC4.
            if (highEncryption) {
                derived = CryptDeriveKey(providerHandle, algorithmId, hashHandle, CryptExportable, ref keyHandle);
            }
            else if (algorithmId == Rc4Algorithm) {
                derived = CryptDeriveKey(providerHandle, algorithmId, hashHandle, CryptExportable, ref keyHandle);
            }
            else {
                // 3DES with highEncryption false ends here. RunWithDerivedKey then throws "The key
                // creation failed".
                derived = false;
            }
            return derived;
        }

        private static bool AcquireContext(ref IntPtr providerHandle, bool highEncryption) {
            // A nonzero return from CryptAcquireContext means success. On failure this method
            // throws instead of returning false, and the message names 128-bit or 40-bit RC4
            // whatever algorithm was asked for.
            bool acquired = 0 != CryptAcquireContext(ref providerHandle, IntPtr.Zero, (highEncryption ? EnhancedProvider : BaseProvider), ProvRsaFull, CryptVerifyContext);
            if (!acquired) {
                string message = string.Format("{0} bit RC4 encryption is not available from the {1} provider on this machine. (AcquireContext).", (highEncryption ? "128" : "40"), (highEncryption ? EnhancedProvider : BaseProvider));
                throw new Exception(message);
            }
            return acquired;
        }

        private static bool IsProviderAvailable(bool highEncryption) {
            bool available = true;
            IntPtr providerHandle = IntPtr.Zero;
            try {
                // The second attempt adds the new-keyset flag to the same call. Only when both
                // attempts fail is the provider reported missing.
                int result = CryptAcquireContext(ref providerHandle, IntPtr.Zero, (highEncryption ? EnhancedProvider : BaseProvider), ProvRsaFull, CryptVerifyContext);
                if (result == 0) {
                    result = CryptAcquireContext(ref providerHandle, IntPtr.Zero, (highEncryption ? EnhancedProvider : BaseProvider), ProvRsaFull, CryptVerifyContext | CryptNewKeyset);
                    if (result == 0) {
                        // available is set false only just before the throw, so a call that
                        // returns always returns true.
                        available = false;
                        string message = string.Format("The default key container for the '{0}' provider could not be opened on this machine.", (highEncryption ? EnhancedProvider : BaseProvider));
                        if (highEncryption) {
                            message += " (Is 128bit High Encryption installed on this machine?).";
                        }
                        throw new Exception(message);
                    }
                }
            }
            finally {
                // The context opened for this check is released here, and RunWithDerivedKey
                // acquires its own context next.
                if (providerHandle != IntPtr.Zero) {
                    // Clean up

                    CryptReleaseContext(providerHandle, NoFlags);
                }
            }
            return available;
        }

        internal static bool RunWithDerivedKey(string password, Encoding encoding, bool highEncryption, uint algorithmId, NativeCrypto.KeyCallback callback) {
            IntPtr providerHandle = IntPtr.Zero;
            IntPtr keyHandle = IntPtr.Zero;
            IntPtr hashHandle = IntPtr.Zero;
            bool result = false;
            // Either of these two checks can throw rather than return false, so a missing provider
            // reaches Encoder's caller as an exception.
            bool providerAvailable = IsProviderAvailable(highEncryption);
            if (providerAvailable && AcquireContext(ref providerHandle, highEncryption)) {
                try {
                    if (CryptCreateHash(providerHandle, Md5Algorithm, IntPtr.Zero, NoFlags, ref hashHandle)) {
                        try {
                            // Encoding.ASCII turns any non-ASCII password character into '?', so
                            // passwords that differ only in such characters derive the same key.
                            byte[] passwordBytes = Encoding.ASCII.GetBytes(password);
                            // If hashing fails, no exception is raised and no key is made; result
                            // stays false and the caller sees a failed operation.
                            if (CryptHashData(hashHandle, passwordBytes, passwordBytes.Length, NoFlags)) {
                                if (DeriveKey(providerHandle, hashHandle, ref keyHandle, highEncryption, algorithmId)) {
                                    try {
                                        // The callback's return value becomes this method's
                                        // result, which Encoder's file methods return directly.
                                        result = callback(keyHandle);
                                    }
                                    finally {
                                        // Clean up

                                        CryptDestroyKey(keyHandle);
                                    }
                                }
                                else {
                                    throw new Exception("The key creation failed. (DeriveKey).");
                                }
                            }
                        }
                        finally {
                            // The hash is destroyed after the key is derived and used, because
                            // CryptDeriveKey reads it as the base data for the key.
                            if (hashHandle != IntPtr.Zero) {
                                // Clean up

                                CryptDestroyHash(hashHandle);
                            }
                        }
                    }
                    else {
                        throw new Exception("The hash creation failed. (CreateHash).");
                    }
                }
                finally {
                    // The context is released last, after the key and hash made from it are
                    // destroyed by the inner finally blocks.
                    if (providerHandle != IntPtr.Zero) {
                        // Clean up

                        CryptReleaseContext(providerHandle, NoFlags);
                    }
                }
            }
            // This is false when hashing failed or the callback reported failure. Every other
            // failure leaves by an exception.
            return result;
        }
    }
}
