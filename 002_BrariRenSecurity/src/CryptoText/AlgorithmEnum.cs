/*
 * Selects the cipher that Encoder asks NativeCrypto to derive a key for.
 */
namespace BrariRen.Security.CryptoText {
    public enum AlgorithmEnum {
        // Fields

        algRC4 = 0,
        alg3DES = 1
    }
}
