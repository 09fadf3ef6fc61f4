using AppManager.AddIns;
using AppManager.AddIns.Crypto;
using Xunit;

namespace Tests
{
    public class CardDataTests : ReaderTest
    {
        /// <summary>
        /// Login key for the plain block calls until a sector gets new keys.
        /// </summary>
        private const string NewKey = "FFFFFFFFFFFF";

        [Fact]
        public void SelectCard_GivesTheSerialInTheField_OrNullWithTheReason()
        {
            // Without a card, SelectCard gives null and leaves the reason in LastError.
            Assert.Null(Reader.SelectCard(Timeout));
            Assert.Contains("no card", Reader.LastError.Message);
            StandIn.PutCard("0A1B2C3D");
            Assert.Equal("0A1B2C3D", Reader.SelectCard(Timeout));
        }

        [Fact]
        public void Blocks_ReadBackWhatWasWritten_AndAWrongKeyIsRefused()
        {
            StandIn.PutCard("0A1B2C3D");
            Assert.True(Reader.WriteSectorInfo(1, 2, Timeout));
            Assert.True(Reader.WriteEncryptionKey("00112233", Timeout));
            string text = null, hex = null;
            decimal value = 0;
            Assert.True(Reader.WriteDataText(LoginType.KEY_A, NewKey, "Galbe", 2, 1, Timeout));
            // Written under KEY_A and read under KEY_B: both logins accept NewKey here.
            Assert.True(Reader.ReadDataText(LoginType.KEY_B, NewKey, ref text, 2, 1, Timeout));
            Assert.Equal("Galbe", text);
            Assert.True(Reader.WriteData(LoginType.KEY_A, NewKey, "00112233445566778899AABBCCDDEEFF", 2, 0, Timeout));
            Assert.True(Reader.ReadData(LoginType.KEY_A, NewKey, ref hex, 2, 0, Timeout));
            Assert.Equal("00112233445566778899AABBCCDDEEFF", hex);
            // Block 0 holds plain data, so ReadValue on it fails; on block 2 one Increment takes
            // 250 to 251.
            Assert.False(Reader.ReadValue(LoginType.KEY_A, NewKey, ref value, 2, 0, Timeout));
            Assert.True(Reader.WriteValue(LoginType.KEY_A, NewKey, 250, 2, 2, Timeout));
            Assert.True(Reader.Increment(2, 2, Timeout));
            Assert.True(Reader.ReadValue(LoginType.KEY_A, NewKey, ref value, 2, 2, Timeout));
            Assert.Equal(251m, value);

            Assert.True(Reader.WriteSectorKey(LoginType.KEY_A, NewKey, "A0A1A2A3A4A5", "B0B1B2B3B4B5", 2, Timeout));
            // After the re-key the old key fails with a login error, and the B key is accepted
            // only under KEY_B.
            Assert.False(Reader.ReadDataText(LoginType.KEY_A, NewKey, ref text, 2, 1, Timeout));
            Assert.Contains("login", Reader.LastError.Message);
            Assert.False(Reader.ReadDataText(LoginType.KEY_A, "B0B1B2B3B4B5", ref text, 2, 1, Timeout));
            Assert.True(Reader.ReadDataText(LoginType.KEY_B, "B0B1B2B3B4B5", ref text, 2, 1, Timeout));

            // ChangeKey logs in with OriginalKey; afterwards a KEY_A read works with ReadKey, and
            // Decrement has taken 251 back to 250.
            Reader.OriginalKey = "B0B1B2B3B4B5";
            Reader.ReadKey = "C0C1C2C3C4C5";
            Reader.WriteKey = "D0D1D2D3D4D5";
            Assert.True(Reader.ChangeKey((byte)LoginType.KEY_B, 2, Timeout));
            Assert.True(Reader.Decrement(2, 2, Timeout));
            Assert.True(Reader.ReadValue(LoginType.KEY_A, "C0C1C2C3C4C5", ref value, 2, 2, Timeout));
            Assert.Equal(250m, value);
        }

        [Fact]
        public void CryptoData_IsEncodedOnTheCard_AndTheGeneratedKeyReplacesTheOldOne()
        {
            StandIn.PutCard("0A1B2C3D");
            string key = Reader.GetCryptoKey(3, Timeout);
            Assert.Equal(12, key.Length);
            Assert.NotEqual(key, Reader.GetCryptoKey(4, Timeout));
            // The derived 12-character key differs per sector and replaces NewKey on sector 3.
            Assert.True(Reader.WriteSectorKeyCrypto(LoginType.KEY_A, NewKey, 3, Timeout));
            string text = null, raw = null, hex = null;
            Assert.False(Reader.ReadData(LoginType.KEY_A, NewKey, ref raw, 3, 0, Timeout));

            // Crypto calls take no key argument; reading the block raw with the derived key must
            // not yield the checked sequence, so the stored block is encoded.
            Assert.True(Reader.WriteDataTextCrypto(LoginType.KEY_A, "Secret", 3, 0, Timeout));
            Assert.True(Reader.ReadDataCryptoText(LoginType.KEY_B, ref text, 3, 0, Timeout));
            Assert.Equal("Secret", text);
            Assert.True(Reader.ReadData(LoginType.KEY_A, key, ref raw, 3, 0, Timeout));
            Assert.DoesNotContain("536563726574", raw);

            Assert.True(Reader.WriteDataCrypto(LoginType.KEY_A, "0102030405", 3, 1, Timeout));
            Assert.True(Reader.ReadDataCrypto(LoginType.KEY_A, ref hex, 3, 1, Timeout));
            // Five bytes come back zero-padded to a 16-byte block.
            Assert.Equal("01020304050000000000000000000000", hex);

            decimal value = 0;
            Assert.True(Reader.WriteValueCrypto(LoginType.KEY_A, 42, 3, 2, Timeout));
            Assert.True(Reader.ReadValueCrypto(LoginType.KEY_A, ref value, 3, 2, Timeout));
            Assert.Equal(42m, value);

            StandIn.PutCard("55667788");
            // Another serial in the field gives another key for sector 3.
            Assert.NotEqual(key, Reader.GetCryptoKey(3, Timeout));
        }

        [Fact]
        public void SimpleCrypto_DecodeUndoesEncode()
        {
            SimpleCrypto crypto = new SimpleCrypto();
            byte[] plain = { 0, 1, 2, 250, 255, 0, 0, 0 };
            byte[] encoded = new byte[plain.Length];
            byte[] decoded = new byte[plain.Length];
            // Decode must undo Encode for zero, high and repeated bytes, and the encoded bytes
            // must differ.
            crypto.Encode(plain, crypto.EncryptionKey, encoded);
            crypto.Decode(encoded, crypto.EncryptionKey, decoded);
            Assert.NotEqual(plain, encoded);
            Assert.Equal(plain, decoded);
            // Serials one digit apart must give different keys.
            Assert.NotEqual(crypto.GenerateKey(1, "0A1B2C3D"), crypto.GenerateKey(1, "0A1B2C3E"));
        }
    }
}
