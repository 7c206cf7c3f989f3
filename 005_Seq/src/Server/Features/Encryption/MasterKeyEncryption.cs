/*
 * AES-256 encryption with one fixed master key, where a fresh random 16-byte salt serves as the IV
 * for each encryption. Strings are packed as "base64(ciphertext)$base64(salt)". Streams are
 * written as the raw salt followed by the ciphertext. Decryption reverses each format using the
 * same key, so data written under one key can only be read back with that key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Seq.Server.Data.Shared;

namespace Seq.Server.Features.Encryption
{
	class MasterKeyEncryption : IPortableEncryption
	{
		readonly byte[] _masterKey;

		/// <summary>
		/// 32 bytes matches the 256-bit KeySize set in CreateAlgorithm.
		/// </summary>
		public static byte[] GenerateKey()
		{
			var b = new byte[32];
			using (var rngCryptoServiceProvider = RandomNumberGenerator.Create())
				rngCryptoServiceProvider.GetBytes(b);
			return b;
		}

		public MasterKeyEncryption(byte[] masterKey)
		{
			_masterKey = masterKey ?? throw new ArgumentNullException("masterKey");
		}

		/// <summary>
		/// Empty plaintext is rejected, so callers must filter out empty values first.
		/// </summary>
		public string EncryptToPackedString(string plaintext)
		{
			if (plaintext == null) throw new ArgumentNullException("plaintext");

			if (plaintext == "") throw new ArgumentException("An empty string cannot be encrypted");

			var saltedCiphertext = Encrypt(plaintext);
			return Pack(saltedCiphertext.Ciphertext, saltedCiphertext.Salt);
		}

		public SaltedCiphertext Encrypt(string plaintext)
		{
			if (plaintext == null) throw new ArgumentNullException("plaintext");

			if (plaintext == "") throw new ArgumentException("An empty string cannot be encrypted");

			var salt = GenerateSalt();
			var ciphertext = EncryptBytes(Encoding.UTF8.GetBytes(plaintext), _masterKey, salt);
			return new SaltedCiphertext
			{
				Ciphertext = ciphertext,
				Salt = salt
			};
		}

		public string Decrypt(string packedCiphertext)
		{
			if (packedCiphertext == null) throw new ArgumentNullException("packedCiphertext");

			byte[] ciphertext, salt;
			Unpack(packedCiphertext, out ciphertext, out salt);
			var bytes = DecryptBytes(ciphertext, _masterKey, salt);
			return Encoding.UTF8.GetString(bytes);
		}

		public string Decrypt(SaltedCiphertext ciphertext)
		{
			if (ciphertext == null) throw new ArgumentNullException("ciphertext");

			var bytes = DecryptBytes(ciphertext.Ciphertext, _masterKey, ciphertext.Salt);
			return Encoding.UTF8.GetString(bytes);
		}

		/// <summary>
		/// Output layout is the 16 salt bytes, then the ciphertext. Decrypt(Stream, Stream) depends
		/// on this order.
		/// </summary>
		public void Encrypt(Stream src, Stream dest)
		{
			if (src == null) throw new ArgumentNullException("src");
			if (dest == null) throw new ArgumentNullException("dest");

			var salt = GenerateSalt();
			dest.Write(salt, 0, salt.Length);
			using (var algorithm = CreateAlgorithm(_masterKey, salt))
			{
				var transform = algorithm.CreateEncryptor();
				// Disposing the CryptoStream writes the final padded block, so dest is complete
				// only after this using block ends.
				using (var templateStream = new CryptoStream(dest, transform, CryptoStreamMode.Write))
					src.CopyTo(templateStream);
			}
		}

		public void Decrypt(Stream src, Stream dest)
		{
			if (src == null) throw new ArgumentNullException("src");
			if (dest == null) throw new ArgumentNullException("dest");

			// The length must match GenerateSalt, because the stream format has no length prefix
			// for the salt.
			var salt = new byte[16];
			src.Read(salt, 0, salt.Length);
			using (var algorithm = CreateAlgorithm(_masterKey, salt))
			{
				var transform = algorithm.CreateDecryptor();
				using (var templateStream = new CryptoStream(src, transform, CryptoStreamMode.Read))
					templateStream.CopyTo(dest);
			}
		}

		/// <summary>
		/// The Key must be 32 bytes to match KeySize 256, and the IV must be 16 bytes to match the
		/// 128-bit block size.
		/// </summary>
		static AesCryptoServiceProvider CreateAlgorithm(byte[] key, byte[] salt)
		{
			return new AesCryptoServiceProvider
			{
				KeySize = 256,
				BlockSize = 128,
				Key = key,
				IV = salt
			};
		}

		/// <summary>
		/// '$' is not a Base64 character, so Unpack can split on it unambiguously. For example, 5
		/// plaintext bytes pad to one 16-byte block, giving 24 characters, plus '$', plus 24 for
		/// the salt: 49 characters in total.
		/// </summary>
		string Pack(byte[] ciphertext, byte[] salt)
		{
			return Convert.ToBase64String(ciphertext) + "$" + Convert.ToBase64String(salt);
		}

		void Unpack(string payload, out byte[] ciphertext, out byte[] salt)
		{
			var elements = payload.Split('$');
			// A string with no '$' or with extra '$' separators is rejected here, before any
			// Base64 decoding.
			if (elements.Length != 2) throw new ArgumentException("The encrypted string is not in a recognized format.");

			ciphertext = Convert.FromBase64String(elements[0]);
			salt = Convert.FromBase64String(elements[1]);
		}

		static byte[] GenerateSalt()
		{
			var salt = new byte[16];
			using (var rngCryptoServiceProvider = RandomNumberGenerator.Create())
				rngCryptoServiceProvider.GetBytes(salt);
			return salt;
		}

		static byte[] EncryptBytes(byte[] plaintext, byte[] key, byte[] iv)
		{
			if (plaintext == null) throw new ArgumentNullException("plaintext");
			if (key == null) throw new ArgumentNullException("key");
			if (iv == null) throw new ArgumentNullException("iv");

			using (var algorithm = CreateAlgorithm(key, iv))
			{
				var transform = algorithm.CreateEncryptor();
				using (var ms = new MemoryStream())
				{
					// The CryptoStream is disposed before ToArray so that the final padded block
					// is in the buffer.
					using (var cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
						cs.Write(plaintext, 0, plaintext.Length);
				
					return ms.ToArray();
				}
			}
		}

		static byte[] DecryptBytes(byte[] ciphertext, byte[] key, byte[] iv)
		{
			if (ciphertext == null) throw new ArgumentNullException("ciphertext");
			if (key == null) throw new ArgumentNullException("key");
			if (iv == null) throw new ArgumentNullException("iv");

			// Uses the same settings as CreateAlgorithm, so data encrypted by either path decrypts
			// here.
			using (var aes = new AesCryptoServiceProvider())
			{
				aes.KeySize = 256;
				aes.BlockSize = 128;
				aes.Key = key;
				aes.IV = iv;

				var transform = aes.CreateDecryptor();
				using (var ms = new MemoryStream(ciphertext))
				using (var cs = new CryptoStream(ms, transform, CryptoStreamMode.Read))
				{
					var output = new MemoryStream();
					cs.CopyTo(output);
					return output.ToArray();
				}
			}
		}
	}
}
