/*
 * Contract for a crypto library whose operations return bool. DeterministicKey derives a key from
 * a password, a context and a master key within iteration, memory and thread limits. Encrypt and
 * Decrypt each have two overloads, taking the packet either as a byte array or as an IntPtr.
 */
using System;
using Bririfen.SharedLib.Models;

namespace Bririfen.SharedLib.Interfaces
{
	public interface ICryptoLib
	{
		bool Initialize();
		WAGSessionKeyPair N1(byte[] packet, byte[] publicKey);
		bool DeterministicKey(byte[] key, int keyLength, string password, int passwordLength,
					string context, byte[] masterKey,
					ulong iterationsLimit, int memoryLimit, byte threads);

		bool Encrypt(IntPtr packet, byte[] message,
					int messageLength,
					string context, byte[] key);
		bool Encrypt(byte[] packet, byte[] message,
			int messageLength,
			string context, byte[] key);

		bool Decrypt(byte[] message,
		IntPtr packet, int packetLength,
		string context, byte[] key);
		bool Decrypt(byte[] message,
			byte[] packet, int packetLength,
			string context, byte[] key);
	}

}
