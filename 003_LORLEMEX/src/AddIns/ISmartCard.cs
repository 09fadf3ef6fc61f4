/*
 * Defines a smart-card reader contract that selects a card, reads and writes sector blocks as
 * bytes, text or decimal values, changes sector keys, and keeps several card-number lists on the
 * device. Almost every member returns a bool for success, sends results back through ref
 * parameters, and takes a short timeout. Plain variants take a key string with the LoginType that
 * marks it as key A or key B, while the Crypto variants take no key argument. Card-list methods
 * come in string and long overloads of the card number.
 */
namespace AppManager.AddIns
{
    public interface ISmartCard
    {
        /// <summary>
        /// Unlike the other operations this returns a string rather than a success flag.
        /// </summary>
        string SelectCard(short timeout);
        string OriginalKey { get; set; }
        string ReadKey { get; set; }
        string WriteKey { get; set; }

        bool ChangeKey(byte KeyId, byte sector, short timeout);
        bool Decrement(byte sector, byte block, short timeout);
        bool Increment(byte sector, byte block, short timeout);

        #region ReadData

        /// <summary>
        /// data is passed by ref, so an implementation may replace the array rather than only fill
        /// it; read the variable back after the call.
        /// </summary>
        bool ReadData(LoginType type, string key, ref byte[] data, byte sector, byte block, short timeout);
        bool ReadData(LoginType type, string key, ref string data, byte sector, byte block, short timeout);
        /// <summary>
        /// Has the same signature as the string ReadData overload above; only the name tells the
        /// two apart.
        /// </summary>
        bool ReadDataText(LoginType type, string key, ref string data, byte sector, byte block, short timeout);
        bool ReadDataCrypto(LoginType type, ref byte[] data, byte sector, byte block, short timeout);
        bool ReadDataCryptoText(LoginType type, ref string data, byte sector, byte block, short timeout);
        /// <summary>
        /// Differs from the byte[] ReadDataCrypto only in the type of the ref parameter, so
        /// overload resolution picks it by the variable passed.
        /// </summary>
        bool ReadDataCrypto(LoginType type, ref string data, byte sector, byte block, short timeout);


        /// <summary>
        /// The decimal result is returned through the ref value parameter alongside the bool
        /// status.
        /// </summary>
        bool ReadValue(LoginType type, string key, ref decimal value, byte sector, byte block, short timeout);
        bool ReadValueCrypto(LoginType type, ref decimal value, byte sector, byte block, short timeout);

        #endregion

        #region AddCard

        bool AddCard(string cardNumber, short timeout);
        bool AddCard(long cardNumber, short timeout);
        /// <summary>
        /// These overloads take a string array of extra arguments ahead of the card number.
        /// </summary>
        bool AddCard(string[] args, string cardNumber, short timeout);
        bool AddCard(string[] args, long cardNumber, short timeout);

        #endregion

        #region RemoveCard

        bool RemoveCard(string cardNumber, short timeout);
        bool RemoveCard(long cardNumber, short timeout);
        bool ClearCardList(short timeout);

        #endregion

        bool GetCardListCount(ref int count, short timeout);

        #region BlackList

        bool AddBlackList(long cardNumber, short timeout);
        bool AddBlackList(string cardNumber, short timeout);
        bool GetBlackListCount(ref int count, short timeout);
        bool RemoveBlackList(string cardNumber, short timeout);
        bool RemoveBlackList(long cardNumber, short timeout);
        bool ClearBlackList(short timeout);

        #endregion

        #region WhiteList

        /// <summary>
        /// White-list and visitor-list additions carry a table id byte, while their removals take
        /// only the card number.
        /// </summary>
        bool AddWhiteList(long cardNumber, byte TableId, short timeout);
        bool AddWhiteList(string cardNumber, byte TableId, short timeout);
        bool GetWhiteListCount(ref int count, short timeout);
        bool RemoveWhiteList(string cardNumber, short timeout);
        bool RemoveWhiteList(long cardNumber, short timeout);
        bool ClearWhiteList(short timeout);


        #endregion

        #region LostList

        bool AddLostList(long cardNumber, short timeout);
        bool AddLostList(string cardNumber, short timeout);
        bool GetLostListCount(ref int count, short timeout);
        bool RemoveLostList(string cardNumber, short timeout);
        bool RemoveLostList(long cardNumber, short timeout);
        bool ClearLostList(short timeout);

        #endregion

        #region VisitorList

        bool AddVisitorList(long cardNumber,byte TableId, short timeout);
        bool AddVisitorList(string cardNumber,byte TableId,  short timeout);
        bool GetVisitorListCount(ref int count, short timeout);
        bool RemoveVisitorList(string cardNumber, short timeout);
        bool RemoveVisitorList(long cardNumber, short timeout);
        bool ClearVisitorList(short timeout);

        #endregion

        #region Write Data

        /// <summary>
        /// Takes only the old key and a LoginType, with no new-key arguments, unlike WriteSectorKey
        /// below.
        /// </summary>
        bool WriteSectorKeyCrypto(LoginType type, string OldKey, byte sector, short timeout);
        bool WriteSectorInfo(byte order, byte sector, short timeout);
        bool WriteSectorKey(LoginType type, string OldKey, string NewKeyA, string NewKeyB, byte sector, short timeout);
        bool WriteEncryptionKey(string key, short timeout);

        bool WriteData(LoginType type, string key, byte[] data, byte sector, byte block, short timeout);
        bool WriteData(LoginType type, string key, string data, byte sector, byte block, short timeout);
        bool WriteDataText(LoginType type, string key, string data, byte sector, byte block, short timeout);
        bool WriteDataTextCrypto(LoginType type, string data, byte sector, byte block, short timeout);
        bool WriteDataCrypto(LoginType type, string data, byte sector, byte block, short timeout);


        bool WriteValue(LoginType type, string key, decimal value, byte sector, byte block, short timeout);
        bool WriteValueCrypto(LoginType type, decimal value, byte sector, byte block, short timeout);



        #endregion
    }
}
