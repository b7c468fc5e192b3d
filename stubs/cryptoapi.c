/*
 * Stand-in for the Windows CryptoAPI, which is not on the machines that build and
 * test this project. It holds only the functions that part 001 imports from
 * advapi32.dll (CryptoApi.cs) and part 002 from coredll.dll (NativeCrypto.cs), and
 * hands MD5, RC4 and Triple DES to OpenSSL's libcrypto. The Makefile builds it as
 * build/001/libadvapi32.so and build/002/libcoredll.so, where Mono's DllImport
 * finds it.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/provider.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uintptr_t HANDLE;

#define PROV_RSA_FULL 1
#define CALG_MD5 32771u
#define CALG_RC4 26625u
#define CALG_3DES 26115u

static const char *BaseProvider = "Microsoft Base Cryptographic Provider v1.0";
static const char *EnhancedProvider = "Microsoft Enhanced Cryptographic Provider v1.0";

struct provider { int enhanced; };
struct hash { EVP_MD_CTX *md; };
struct key
{
	DWORD alg;
	unsigned char bytes[24];
	EVP_CIPHER_CTX *cipher;
	int direction;
};

static void load_providers(void)
{
	static int loaded = 0;

	if (!loaded)
	{
		OSSL_PROVIDER_load(NULL, "legacy");
		OSSL_PROVIDER_load(NULL, "default");
		loaded = 1;
	}
}

BOOL CryptAcquireContextA(HANDLE *phProv, const char *container, const char *name, DWORD type, DWORD flags)
{
	struct provider *prov;

	if (container != NULL || name == NULL || type != PROV_RSA_FULL)
		return 0;
	if (strcmp(name, BaseProvider) != 0 && strcmp(name, EnhancedProvider) != 0)
		return 0;
	load_providers();
	prov = calloc(1, sizeof *prov);
	prov->enhanced = strcmp(name, EnhancedProvider) == 0;
	*phProv = (HANDLE) prov;
	return 1;
}

/* Part 002's name for the same entry point. */
BOOL CryptAcquireContext(HANDLE *phProv, const char *container, const char *name, DWORD type, DWORD flags)
{
	return CryptAcquireContextA(phProv, container, name, type, flags);
}

BOOL CryptReleaseContext(HANDLE hProv, DWORD flags)
{
	free((struct provider *) hProv);
	return 1;
}

BOOL CryptCreateHash(HANDLE hProv, DWORD alg, HANDLE hKey, DWORD flags, HANDLE *phHash)
{
	struct hash *h;

	if (alg != CALG_MD5)
		return 0;
	h = calloc(1, sizeof *h);
	h->md = EVP_MD_CTX_new();
	EVP_DigestInit_ex(h->md, EVP_md5(), NULL);
	*phHash = (HANDLE) h;
	return 1;
}

BOOL CryptHashData(HANDLE hHash, const unsigned char *data, DWORD len, DWORD flags)
{
	return EVP_DigestUpdate(((struct hash *) hHash)->md, data, len);
}

BOOL CryptDestroyHash(HANDLE hHash)
{
	struct hash *h = (struct hash *) hHash;

	EVP_MD_CTX_free(h->md);
	free(h);
	return 1;
}

/* Starts the key's cipher afresh for one direction: at its first use, after a
 * call with Final set, or where it turns from encrypting to decrypting. */
static BOOL start(struct key *k, int encrypt)
{
	static const unsigned char iv[8] = { 0 };
	const EVP_CIPHER *cipher = k->alg == CALG_RC4 ? EVP_rc4() : EVP_des_ede3_cbc();

	k->direction = encrypt;
	return EVP_CipherInit_ex(k->cipher, cipher, NULL, k->bytes, iv, encrypt)
		&& EVP_CIPHER_CTX_set_padding(k->cipher, 0);
}

BOOL CryptDeriveKey(HANDLE hProv, DWORD alg, HANDLE hBaseData, DWORD flags, HANDLE *phKey)
{
	struct provider *prov = (struct provider *) hProv;
	DWORD bits = flags >> 16;
	unsigned char value[16];
	unsigned int len;
	struct key *k;

	if (alg == CALG_RC4)
	{
		if (bits == 0)
			bits = prov->enhanced ? 128 : 40;
		if (bits < 40 || bits > 128 || bits % 8 != 0)
			return 0;
	}
	else if (alg == CALG_3DES)
	{
		if (!prov->enhanced || (bits != 0 && bits != 192))
			return 0;
	}
	else
		return 0;

	EVP_DigestFinal_ex(((struct hash *) hBaseData)->md, value, &len);

	k = calloc(1, sizeof *k);
	k->alg = alg;
	if (alg == CALG_RC4)
	{
		/* The key's bytes, then zero salt up to RC4's 16-byte key. */
		memcpy(k->bytes, value, bits / 8);
	}
	else
	{
		/* 24 bytes from two hashes of the value XORed into 0x36 and 0x5C pads. */
		static const unsigned char fill[2] = { 0x36, 0x5C };
		unsigned char pad[64], out[32];
		int i, j;

		for (j = 0; j < 2; j++)
		{
			memset(pad, fill[j], sizeof pad);
			for (i = 0; i < 16; i++)
				pad[i] ^= value[i];
			EVP_Digest(pad, sizeof pad, out + 16 * j, &len, EVP_md5(), NULL);
		}
		memcpy(k->bytes, out, 24);
	}
	k->cipher = EVP_CIPHER_CTX_new();
	k->direction = -1;
	*phKey = (HANDLE) k;
	return 1;
}

BOOL CryptDestroyKey(HANDLE hKey)
{
	struct key *k = (struct key *) hKey;

	EVP_CIPHER_CTX_free(k->cipher);
	free(k);
	return 1;
}

/* Runs the key's cipher over data in place; a Final call leaves it to start afresh. */
static BOOL run(struct key *k, int encrypt, BOOL final, unsigned char *data, int len)
{
	int outlen;

	if (k->direction != encrypt && !start(k, encrypt))
		return 0;
	if (final)
		k->direction = -1;
	return len == 0 || EVP_CipherUpdate(k->cipher, data, &outlen, data, len);
}

BOOL CryptEncrypt(HANDLE hKey, HANDLE hHash, BOOL final, DWORD flags, unsigned char *data, DWORD *pdwDataLen, DWORD dwBufLen)
{
	struct key *k = (struct key *) hKey;
	DWORD len = *pdwDataLen, needed = len;

	if (k->alg == CALG_3DES)
	{
		if (final)
			needed = len + 8 - len % 8;
		else if (len % 8 != 0)
			return 0;
	}
	*pdwDataLen = needed;
	if (data == NULL)
		return 1;
	if (needed > dwBufLen)
		return 0;
	memset(data + len, (int) (needed - len), needed - len);
	return run(k, 1, final, data, needed);
}

BOOL CryptDecrypt(HANDLE hKey, HANDLE hHash, BOOL final, DWORD flags, unsigned char *data, DWORD *pdwDataLen)
{
	struct key *k = (struct key *) hKey;
	DWORD len = *pdwDataLen, pad, i;

	if (k->alg == CALG_3DES && len % 8 != 0)
		return 0;
	if (!run(k, 0, final, data, len))
		return 0;
	if (final && k->alg == CALG_3DES)
	{
		pad = len ? data[len - 1] : 0;
		if (pad < 1 || pad > 8)
			return 0;
		for (i = len - pad; i < len; i++)
			if (data[i] != pad)
				return 0;
		*pdwDataLen = len - pad;
	}
	return 1;
}
