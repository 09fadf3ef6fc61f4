using System;
using AppManager.AddIns;
using Xunit;

namespace Tests
{
    public class ReaderListTests : ReaderTest
    {
        public delegate bool Add(string card);
        /// <summary>
        /// Shapes of the list methods Check calls, with Timeout bound inside each lambda.
        /// </summary>
        public delegate bool Remove(string card);
        public delegate bool Count(ref int count);
        public delegate bool Clear();

        /// <summary>
        /// Add two entries, count, remove one, count, clear, count.
        /// </summary>
        private static void Check(Add add, Remove remove, Count count, Clear clear, string first, string second)
        {
            // Starts at -1 so a count that returns true without setting it can't pass.
            int entries = -1;
            Assert.True(add(first));
            Assert.True(add(second));
            // A duplicate add still returns true but must not make a third entry.
            Assert.True(add(second));
            Assert.True(count(ref entries));
            Assert.Equal(2, entries);
            Assert.True(remove(first));
            Assert.True(count(ref entries));
            Assert.Equal(1, entries);
            Assert.True(clear());
            Assert.True(count(ref entries));
            Assert.Equal(0, entries);
        }

        [Fact]
        public void CardList()
        {
            // The card list gets a string array with each serial; the numeric overload adds
            // 0x0A1B2C3D, which the hex string then removes.
            Check(card => Reader.AddCard(new[] { "Name", "Surname", "1" }, card, Timeout), card => Reader.RemoveCard(card, Timeout),
                (ref int n) => Reader.GetCardListCount(ref n, Timeout), () => Reader.ClearCardList(Timeout), "0A1B2C3D", "11223344");
            Assert.True(Reader.AddCard(0x0A1B2C3DL, Timeout));
            Assert.True(Reader.RemoveCard("0A1B2C3D", Timeout));
        }

        [Fact]
        public void BlackList()
        {
            Check(card => Reader.AddBlackList(card, Timeout), card => Reader.RemoveBlackList(card, Timeout),
                (ref int n) => Reader.GetBlackListCount(ref n, Timeout), () => Reader.ClearBlackList(Timeout), "0A1B2C3D", "11223344");
        }

        [Fact]
        public void WhiteList()
        {
            // WhiteList and VisitorList take an extra number with each serial, 1 and 2 here.
            Check(card => Reader.AddWhiteList(card, 1, Timeout), card => Reader.RemoveWhiteList(card, Timeout),
                (ref int n) => Reader.GetWhiteListCount(ref n, Timeout), () => Reader.ClearWhiteList(Timeout), "0A1B2C3D", "11223344");
        }

        [Fact]
        public void LostList()
        {
            Check(card => Reader.AddLostList(card, Timeout), card => Reader.RemoveLostList(card, Timeout),
                (ref int n) => Reader.GetLostListCount(ref n, Timeout), () => Reader.ClearLostList(Timeout), "0A1B2C3D", "11223344");
        }

        [Fact]
        public void VisitorList()
        {
            Check(card => Reader.AddVisitorList(card, 2, Timeout), card => Reader.RemoveVisitorList(card, Timeout),
                (ref int n) => Reader.GetVisitorListCount(ref n, Timeout), () => Reader.ClearVisitorList(Timeout), "0A1B2C3D", "11223344");
        }

        [Fact]
        public void CancelList()
        {
            string read = null;
            // An empty cancel list can't be read; after adding by number it reads back as 8 hex
            // digits.
            Assert.False(Reader.ReadCancelList(ref read, Timeout));
            Assert.True(Reader.AddCancelList(0x11223344L, Timeout));
            Assert.True(Reader.ReadCancelList(ref read, Timeout));
            Assert.Equal("11223344", read);
            Check(card => Reader.AddCancelList(card, Timeout), card => Reader.RemoveCancelList(card, Timeout),
                (ref int n) => Reader.GetCancelListCount(ref n, Timeout), () => Reader.ClearCancelList(Timeout), "0A1B2C3D", "11223344");
        }

        [Fact]
        public void TablesAndTypes()
        {
            // One table entry is added first; card and permission type ids arrive as strings and
            // are converted to int and short.
            Assert.True(Reader.AddTable(1, new TimeSpan(8, 0, 0), new TimeSpan(18, 0, 0), 1, 5, 1, true, Timeout));
            Check(id => Reader.AddCardType(Convert.ToInt32(id), 1, Timeout), id => Reader.RemoveCardType(Convert.ToInt32(id), Timeout),
                (ref int n) => Reader.GetCardTypeCount(ref n, Timeout), () => Reader.ClearCardType(Timeout), "3", "4");
            Check(id => Reader.AddPermissionType(Convert.ToInt16(id), 1, Timeout), id => Reader.RemovePermissionType(Convert.ToInt16(id), Timeout),
                (ref int n) => Reader.GetPermissionTypeCount(ref n, Timeout), () => Reader.ClearPermissionType(Timeout), "5", "6");
        }

        [Fact]
        public void RemovingAnUnknownCard_IsRefused()
        {
            // Removing a serial never added fails with the serial in the message.
            Assert.False(Reader.RemoveBlackList("99999999", Timeout));
            Assert.Contains("99999999", Reader.LastError.Message);
        }
    }
}
