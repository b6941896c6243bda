/*
 * Implements the RC4 stream cipher. Reset runs the key schedule into a 256-byte permutation and
 * zeroes both indices. encrypt then XORs input with keystream, saving the indices afterwards so
 * that consecutive calls continue one stream. decrypt does the same operation, since XOR with the
 * same keystream undoes itself.
 */
namespace DataEnc {
	internal class RC4 {
		public const uint CALG_MD5  = 0x00008003;
		public const uint CALG_SHA1 = 0x00008004;
		public const uint CALG_RC4  = 0x00006801;
		public const int KEY_LENGTH = 128;

		protected byte m_x;
		protected byte m_y;
		protected byte[] m_key = new byte[256];

		public RC4(byte[] keyData) 
		{
			this.Reset(keyData,0,keyData.Length);
		}
		public RC4(byte[] keyData, int offset, int length)
		{
			this.Reset(keyData,offset,length);
		}
		~RC4()
		{
			// Clear the key data array so that no traces
			// of the key remain on the GC heap.
			System.Array.Clear(m_key,0,256);
		}
		public void Reset(byte[] keyData, int offset, int length)
		{
			int i;
			byte j = 0;
			byte temp;
			byte temp2 = 0;

			for (i = 0; i <= 255; i++)
				m_key[i] = (byte)i;

			// Initialize the key.
			for (i = 0; i <= 255; i++) 
			{
				temp = m_key[i];
				// Key bytes repeat cyclically, so with a 5-byte key, position i uses key byte i
				// mod 5.
				temp2 += (byte)(keyData[offset + j] + temp);
				m_key[i] = m_key[temp2];
				m_key[temp2] = temp;
				if (++j == length)
					j =0;
			}

			m_x = 0;
			m_y = 0;
		}
		public void encrypt(byte[] inData,int length, byte[] outData)
		{
			// Perform the encryption/decryption.
			int i;
			byte temp;
			byte x,y;
			x = m_x;
			y = m_y;

			for (i=0;i<length;++i) 
			{
				// Because x is pre-incremented, the first output byte uses permutation index 1.
				temp = m_key[++x];
				y += temp;
				m_key[x] = m_key[y];
				m_key[y] = temp;
				// The keystream index wraps in byte arithmetic, so 200 plus 100 selects index 44.
				outData[i] = (byte)(inData[i] ^ m_key[(byte)(m_key[x] + temp)]);
			}

			// save pos
			m_x = x;
			m_y = y;
			// Done.
			return;
		}
		public void decrypt(byte[] inData,int length, byte[] outData)
		{
			this.encrypt(inData, length, outData);
		}

	}
}
