// Encrypts TEXT with PASSWORD, prints the BinHex ciphertext, then the text that
// decrypting it gives back: mono build/001/Example.exe PASSWORD TEXT
using System;
using BrariRen.Security.CryptoText;

class Example
{
	static void Main(string[] args)
	{
		Encoder encoder = new Encoder();
		string cipherText = encoder.EncryptA(args[0], args[1]);

		Console.WriteLine(cipherText);
		Console.WriteLine(encoder.DecryptA(args[0], cipherText));
	}
}
