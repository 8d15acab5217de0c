using System.Security.Cryptography;

/// <summary>
/// One 16-byte block at a time with a 16-byte key: AES in ECB mode, with no padding.
/// </summary>
internal sealed class BlockCipher
{
	private ICryptoTransform transform;

	internal void LoadKey(bool forEncryption, byte[] key)
	{
		Aes aes = Aes.Create();
		aes.Mode = CipherMode.ECB;
		aes.Padding = PaddingMode.None;
		aes.Key = key;
		this.transform = forEncryption ? aes.CreateEncryptor() : aes.CreateDecryptor();
	}

	/// <summary>
	/// Decrypts the block at input[inOff] into output[outOff]; fewer than 16 bytes there throw.
	/// </summary>
	internal void Decrypt(byte[] input, int inOff, byte[] output, int outOff)
	{
		this.transform.TransformBlock(input, inOff, 16, output, outOff);
	}
}
