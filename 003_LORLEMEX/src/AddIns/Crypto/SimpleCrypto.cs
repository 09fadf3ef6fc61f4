using System;

namespace AppManager.AddIns.Crypto
{
    /// <summary>
    /// A simple cipher for the data on a card and the keys of its sectors
    /// </summary>
    public class SimpleCrypto : ICrypto
    {
        private byte[] m_encryptionKey = new byte[] { 0x2E, 0xD3, 0x21, 0x2F, 0xFF, 0x24, 0xF3, 0x1F };

        /// <summary>
        /// Key of Encode, Decode and GenerateKey
        /// </summary>
        public byte[] EncryptionKey
        {
            get { return m_encryptionKey; }
            set { m_encryptionKey = value; }
        }

        /// <summary>
        /// Decodes what Encode wrote into PlainData
        /// </summary>
        public void Decode(byte[] Encrypted, byte[] EncryptionKey, byte[] PlainData)
        {
            // Only the overlap of the two arrays is written; a longer PlainData keeps its tail. An
            // empty key throws DivideByZeroException at the modulo.
            for (int i = 0; i < Encrypted.Length && i < PlainData.Length; i++)
            {
                // Undoes Encode in reverse order: subtract i+1, then XOR. With key byte 0xFF at
                // i=0, plain 0x01 encodes to 0xFF, and decoding 0xFF gives 0x01 again.
                PlainData[i] = (byte)((byte)(Encrypted[i] - i - 1) ^ EncryptionKey[i % EncryptionKey.Length]);
            }
        }

        /// <summary>
        /// Encodes PlainData into Encrypted
        /// </summary>
        public void Encode(byte[] PlainData, byte[] EncryptionKey, byte[] Encrypted)
        {
            for (int i = 0; i < PlainData.Length && i < Encrypted.Length; i++)
            {
                Encrypted[i] = (byte)((PlainData[i] ^ EncryptionKey[i % EncryptionKey.Length]) + i + 1);
            }
        }

        /// <summary>
        /// The 6-byte key of a sector of a card
        /// </summary>
        public byte[] GenerateKey(byte sector, string CardNumber)
        {
            byte[] key = new byte[6];
            int hash = sector * 7919 + 17;
            foreach (char c in CardNumber)
            {
                hash = hash * 31 + c;
            }
            for (int i = 0; i < key.Length; i++)
            {
                hash = hash * 1103515245 + 12345;
                // Uses the field, not a passed key, so setting EncryptionKey changes every sector
                // key.
                key[i] = (byte)((hash >> 16) ^ m_encryptionKey[i % m_encryptionKey.Length]);
            }
            return key;
        }
    }
}
