/*
 * Declares a cipher add-in with a settable key, key generation from a sector and card number, and
 * block encode/decode.
 */
using AppManager.AddIns;

namespace AppManager.AddIns.Crypto
{
    public interface ICrypto
    {
        byte[] EncryptionKey { get; set; }
        /// <summary>
        /// Returns nothing and takes no ref parameters, so results can only come back by filling
        /// the PlainData array the caller allocates; Encode likewise fills Encrypted.
        /// </summary>
        void Decode(byte[] Encrypted, byte[] EncryptionKey, byte[] PlainData);
        void Encode(byte[] PlainData, byte[] EncryptionKey, byte[] Encrypted);
        byte[] GenerateKey(byte sector, string CardNumber);
    }
}
