namespace Utils.Compression
{
	/// <summary>
	/// Use to encrypt and decrypt a a buffer using a password.
	/// WARNING: This function does NOT perform any integrity checks or anything. It can NOT detect a wrong pass
	/// and the only meaning of failure is a bad output (buffer contains garbage)! Not even the tiniest of integrity
	/// checks...
	/// Resist with CRC32 or whatever.
	///
	/// WARNING: NOT THREAD SAFE (per-instance key state)!
	/// </summary>
	public class	GammaEncryption
	{
		#region Private data
		#region Key

		private uint	key0, key1, key2;

		#endregion
		#endregion

		#region Constructors

		public		GammaEncryption(string password)
		{
			Reset(password);
		}

		#endregion
		#region Public methods

		public void	Encrypt(byte[] buffer)
		{
			for (int n = 0; n < buffer.Length; ++n)
			{
				// Keys advance on the plaintext byte, so it must be saved before being
				// overwritten.
				byte temp = buffer[n];
				buffer[n] = (byte)(buffer[n] ^ CryptByte());
				UpdateKeys(temp);
			}
		}

		public void	Decrypt(byte[] buffer)
		{
			// Feeds the recovered plaintext to UpdateKeys, giving the same key sequence as
			// Encrypt.
			for (int n = 0; n < buffer.Length; ++n)
				UpdateKeys(buffer[n] = (byte)(buffer[n] ^ CryptByte()));
		}

		/// <summary>
		/// Key state changes with every byte, so call Reset with the same password before
		/// decrypting.
		/// </summary>
		public void	Reset(string password)
		{
			key0 = CRC.CRCUpdate(0, System.Text.Encoding.UTF8.GetBytes(password));
			key1 = 591751049;
			key2 = 878082192;
		}

		#endregion
		#region Private methods

		private byte	CryptByte()
		{
			uint temp = key2 | 2;
			return (byte)((temp * (temp ^ 1)) >> 8);
		}

		private void	UpdateKeys(byte val)
		{
			key0 = CRC.CRCByte(key0, val);
			// uint arithmetic wraps modulo 2^32, and only the low byte of key0 feeds in.
			key1 = (key1 + (byte)key0) * 134775813 + 1;
			key2 = CRC.CRCByte(key2, (byte)(key1 >> 24));
		}

		#endregion
	}
}
