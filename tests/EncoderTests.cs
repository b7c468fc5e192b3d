// Tests of the Encoder's jobs, built once against each part (-d:PART001 or -d:PART002).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;
using BrariRen.Security.CryptoText;

namespace BrariRen.Security.Tests
{
	[TestFixture]
	public class EncoderTests
	{
		/// <summary>
		/// Triple DES, spelt TripleDes in part 001 and alg3DES in part 002.
		/// </summary>
		private const AlgorithmEnum TripleDes = (AlgorithmEnum) 1;

		private const string Password = "secret";

		private Timer _closer;

		private NoticeListener _listener;

		/// <summary>
		/// Trial notices seen: titles of the boxes closed, or lines written to Trace.
		/// </summary>
		private List<string> _notices;

		private class NoticeListener : TraceListener
		{
			public List<string> Lines;

			public override void Write(string message)
			{
			}

			public override void WriteLine(string message)
			{
				Lines.Add(message);
			}
		}

		[SetUp]
		public void StartWatchingNotices()
		{
			_notices = new List<string>();

			// Part 002's trial notice is a modal box: close it as a user would.
			_closer = new Timer();
			_closer.Interval = 100;
			_closer.Tick += delegate
			{
				Form [] forms = new Form[Application.OpenForms.Count];
				((System.Collections.ICollection) Application.OpenForms).CopyTo(forms, 0);

				foreach(Form form in forms)
				{
					_notices.Add(form.Text);
					form.Close();
				}
			};
			_closer.Start();

			_listener = new NoticeListener();
			_listener.Lines = _notices;
			Trace.Listeners.Add(_listener);
		}

		[TearDown]
		public void StopWatchingNotices()
		{
			_closer.Dispose();
			Trace.Listeners.Remove(_listener);
		}

		[Test]
		public void EncryptAThenDecryptAGivesTheTextBack()
		{
			Encoder encoder = new Encoder();
			string cipherText = encoder.EncryptA(Password, "Hello world");

			Assert.AreEqual(22, cipherText.Length);
			Assert.AreNotEqual("48656C6C6F20776F726C64", cipherText.ToUpper());
			Assert.AreEqual("Hello world", encoder.DecryptA(Password, cipherText));

			// A failed decryption gives nothing, not the text of the call before.
			encoder.Algorithm = TripleDes;
			cipherText = encoder.EncryptA(Password, "Hello world");
			Assert.AreEqual("Hello world", encoder.DecryptA(Password, cipherText));
			Assert.AreEqual(string.Empty, encoder.DecryptA("wrong", cipherText));
		}

		[Test]
		public void EncryptWThenDecryptWGivesTheTextBack()
		{
			Encoder encoder = new Encoder();
			string text = "Grüße, \u4e16\u754c";
			string cipherText = encoder.EncryptW(Password, text);

			Assert.AreEqual(text.Length * 4, cipherText.Length);
			Assert.AreEqual(text, encoder.DecryptW(Password, cipherText));

			encoder.Algorithm = TripleDes;
			cipherText = encoder.EncryptW(Password, text);
			Assert.AreEqual(text, encoder.DecryptW(Password, cipherText));
			Assert.AreEqual(string.Empty, encoder.DecryptW("wrong", cipherText));
		}

		[Test]
		public void EncryptFileThenDecryptFileGivesTheBytesBackAcrossChunks()
		{
			string plainFile = Path.GetTempFileName();
			string cipherFile = Path.GetTempFileName();
			string resultFile = Path.GetTempFileName();

			try
			{
				Encoder encoder = new Encoder();
				encoder.Algorithm = TripleDes;
				encoder.ConversionBufferSize = 64;

				// Each file size and the size of its ciphertext: the last 8
				// bytes padded to a block; a last chunk padded to a whole chunk;
				// whole chunks and then a block of padding.
				int [,] sizes = { { 200, 208 }, { 60, 64 }, { 128, 136 } };

				for(int i = 0; i < sizes.GetLength(0); i++)
				{
					byte [] data = new byte[sizes[i, 0]];
					new Random(7).NextBytes(data);
					File.WriteAllBytes(plainFile, data);

					Assert.IsTrue(encoder.EncryptFile(Password, plainFile, cipherFile));
					Assert.IsTrue(encoder.DecryptFile(Password, cipherFile, resultFile));

					Assert.AreEqual(sizes[i, 1], new FileInfo(cipherFile).Length);
					Assert.AreEqual(data, File.ReadAllBytes(resultFile));
				}

				// A chunk that fails is not passed over as a success.
				Assert.IsFalse(encoder.DecryptFile("wrong", cipherFile, resultFile));
				encoder.ConversionBufferSize = 100;
				Assert.IsFalse(encoder.EncryptFile(Password, plainFile, cipherFile));
			}
			finally
			{
				File.Delete(plainFile);
				File.Delete(cipherFile);
				File.Delete(resultFile);
			}
		}

		[Test]
		public void EachAlgorithmAndStrengthGivesItsOwnCiphertext()
		{
			Encoder rc4Low = new Encoder();
			Encoder rc4High = new Encoder();
			rc4High.HighEncryption = true;
			Encoder tripleDes = new Encoder();
			tripleDes.Algorithm = TripleDes;

			string low = rc4Low.EncryptA(Password, "Hello world");
			string high = rc4High.EncryptA(Password, "Hello world");
			string des = tripleDes.EncryptA(Password, "Hello world");

			Assert.AreNotEqual(low, high);
			Assert.AreEqual(22, high.Length);

			// Triple DES pads the 11 bytes to two whole 8-byte blocks.
			Assert.AreEqual(32, des.Length);

			Assert.AreEqual("Hello world", rc4Low.DecryptA(Password, low));
			Assert.AreEqual("Hello world", rc4High.DecryptA(Password, high));
			Assert.AreEqual("Hello world", tripleDes.DecryptA(Password, des));
		}

		[Test]
		public void BadSettingsAndInputAreRefused()
		{
			Encoder encoder = new Encoder();
			Assert.Catch<ArgumentException>(delegate { encoder.Algorithm = (AlgorithmEnum) 2; });

			encoder.Algorithm = TripleDes;
			encoder.HighEncryption = false;
			Exception keyFailure = Assert.Catch<Exception>(delegate { encoder.EncryptA(Password, "Hello world"); });
			Assert.AreEqual("The key creation failed. (DeriveKey).", keyFailure.Message);

			Assert.Catch<FormatException>(delegate { new Encoder().DecryptA(Password, "ABC"); });
		}

		[Test]
		public void TrialNoticeComesWithEveryCall()
		{
			Encoder encoder = new Encoder();
			encoder.DecryptA(Password, encoder.EncryptA(Password, "Hello world"));

			Assert.AreEqual(2, _notices.Count);

			foreach(string notice in _notices)
			{
#if PART002
				Assert.AreEqual("Trial Version", notice);
#else
				StringAssert.StartsWith("BrariRen.Security.CryptoText.Encoder: This is an unlicensed trial version", notice);
#endif
			}
		}
	}
}
