using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AppManager.AddIns;
using AppManager.AddIns.Crypto;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A reader stand-in on a free loopback port and an ACS500 connected to it over TCP.
    /// </summary>
    public class ReaderTest : IDisposable
    {
        /// <summary>
        /// Passed to every reader command; probes that expect no answer use 300 instead.
        /// </summary>
        protected const short Timeout = 2000;
        protected readonly int Port = FreePort();
        protected readonly ReaderStandIn.ReaderStandIn StandIn;
        protected readonly ACS500 Reader = new ACS500();

        public ReaderTest() : this(1, 4)
        {
        }

        protected ReaderTest(params byte[] ids)
        {
            StandIn = new ReaderStandIn.ReaderStandIn(ids);
            StandIn.Start(Port);
            // SimpleCrypto is set before Connect; the card crypto tests rely on it.
            Reader.WriteReadCrypto = new SimpleCrypto();
            Assert.True(Reader.Connect(IPAddress.Loopback, Port));
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Reader.Dispose();
            StandIn.Stop();
        }
    }

    public class ReaderJobTests : ReaderTest
    {
        [Fact]
        public void Connection_RaisesConnectAndDisconnect_AndCommandsGoToTheDeviceId()
        {
            ACS500 reader = new ACS500();
            List<string> states = new List<string>();
            reader.OnConnect += (device, state) => states.Add("connect");
            reader.OnDisconnect += (device, state) => states.Add("disconnect");
            Assert.True(reader.Connect(IPAddress.Loopback, Port));
            reader.DeviceId = 4;
            Assert.True(reader.CheckDevice(Timeout));
            reader.Dispose();
            // Dispose must raise disconnect once, after connect, and later commands fail with
            // LastError set.
            Assert.Equal(new[] { "connect", "disconnect" }, states);
            Assert.False(reader.CheckDevice(Timeout));
            Assert.NotNull(reader.LastError);
        }

        [Fact]
        public void CheckDevice_AnswersTrue()
        {
            Assert.True(Reader.CheckDevice(Timeout));
        }

        [Fact]
        public void Search_FindsTheReadersOfTheIdRange()
        {
            List<byte> found = new List<byte>();
            // Probes ids 1 to 5 with a short timeout, since absent ids answer only by timing out.
            for (byte id = 1; id < 6; id++)
            {
                Reader.DeviceId = id;
                if (Reader.CheckDevice(300))
                    found.Add(id);
            }
            Assert.Equal(new byte[] { 1, 4 }, found);
        }

        [Fact]
        public void Messages_AreShown()
        {
            Assert.True(Reader.SetConfirmMessage("Confirm", Timeout));
            Assert.True(Reader.SetErrorMessage("Error", Timeout));
        }

        [Fact]
        public void Clock_ReadsBackWhatWasSet()
        {
            DateTime time = new DateTime(2020, 5, 17, 8, 30, 0);
            DateTime read = DateTime.MinValue;
            Assert.True(Reader.SetTime(time, Timeout));
            Assert.True(Reader.GetTime(ref read, Timeout));
            Assert.InRange((read - time).TotalSeconds, 0, 3);
        }

        [Fact]
        public void Settings_AreTakenAndTheRelayAndIdChange()
        {
            Assert.True(Reader.SetRoleTime(3, Timeout));
            Assert.True(Reader.SetDeviceType(DeviceType.Turnstile, Timeout));
            Assert.True(Reader.SetDeviceOriantation(DeviceOriantation.Exit, Timeout));
            Assert.True(Reader.SetWorkType(DeviceWorkType.Offline, Timeout));
            Assert.True(Reader.SetMainDevice(true, Timeout));
            Assert.True(Reader.SetKeypad(false, Timeout));
            Assert.True(Reader.SetAntipassback(Antipasspack.Hard, Timeout));
            Assert.True(Reader.SetTimeControl(600, Timeout));
            bool relay = false;
            Assert.True(Reader.SetRoleState(true, Timeout));
            // The relay state reads back as set, both true and false.
            Assert.True(Reader.GetRoleState(ref relay, Timeout));
            Assert.True(relay);
            Assert.True(Reader.SetRoleState(false, Timeout));
            Assert.True(Reader.GetRoleState(ref relay, Timeout));
            Assert.False(relay);
            Assert.False(Reader.SetDeviceId(4, Timeout));
            Assert.True(Reader.SetDeviceId(7, Timeout));
            Assert.True(Reader.CheckDevice(Timeout));
        }

        [Fact]
        public void Logo_IsSentInFramesAndShown()
        {
            using (Bitmap logo = new Bitmap(128, 64))
            {
                // A 128 by 64 bitmap is stored as logo 2; showing an unstored number fails with
                // that number in the error.
                Assert.True(Reader.SetLogo(logo, 2, Timeout));
            }
            Assert.True(Reader.ShowLogo(2, Timeout));
            Assert.False(Reader.ShowLogo(3, Timeout));
            Assert.Contains("no logo 3", Reader.LastError.Message);
        }

        [Fact]
        public void Logs_AreReadRemovedAndRestored()
        {
            StandIn.Swipe(1, "0A1B2C3D");
            StandIn.Swipe(1, "11223344");
            int count = 0;
            Assert.True(Reader.GetLogCount(ref count, Timeout));
            // Two swipes make two log records, oldest first, each starting with the serial and a
            // semicolon.
            Assert.Equal(2, count);
            List<string> received = new List<string>();
            Reader.OnLogReceive += (IDevice device, byte id, byte[] data, ref bool remove) =>
            {
                received.Add(Encoding.ASCII.GetString(data));
                // Setting remove in the handler has GetLog's record deleted, so the count drops to
                // 1; RestoreLog with its text puts it back.
                remove = true;
                return true;
            };
            byte[] record = null;
            Assert.True(Reader.GetLog(ref record, Timeout));
            Assert.StartsWith("0A1B2C3D;", Encoding.ASCII.GetString(record));
            Assert.Equal(new[] { Encoding.ASCII.GetString(record) }, received);
            Assert.True(Reader.GetLogCount(ref count, Timeout));
            Assert.Equal(1, count);
            Assert.True(Reader.RestoreLog(received[0], Timeout));
            Assert.True(Reader.GetLogCount(ref count, Timeout));
            Assert.Equal(2, count);
            Assert.True(Reader.RemoveAllLog(Timeout));
            Assert.True(Reader.GetLogCount(ref count, Timeout));
            Assert.Equal(0, count);
            // With every record removed, GetLog returns false.
            Assert.False(Reader.GetLog(ref record, Timeout));
        }
    }

    public class ReaderErrorTests : ReaderTest
    {
        [Fact]
        public void Connect_WithNothingListening_ReturnsFalse()
        {
            ACS500 reader = new ACS500();
            // A port with nothing listening makes Connect return false and set LastError.
            Assert.False(reader.Connect(IPAddress.Loopback, FreePort()));
            Assert.NotNull(reader.LastError);
        }

        [Fact]
        public void Command_ToAnIdThatNoReaderHas_TimesOut()
        {
            List<int> errors = new List<int>();
            Reader.OnErrorMessage += (device, errorNo, message) => errors.Add(errorNo);
            Reader.DeviceId = 9;
            Assert.False(Reader.CheckDevice(300));
            Assert.NotNull(Reader.LastError);
            // Id 9 has no reader: the short timeout expires and OnErrorMessage fires once with
            // 1010.
            Assert.Equal(new[] { 1010 }, errors);
        }

        [Fact]
        public void StandInClosing_RaisesDisconnect_AndItsReturnReconnects()
        {
            ManualResetEvent disconnected = new ManualResetEvent(false);
            ManualResetEvent connected = new ManualResetEvent(false);
            Reader.OnDisconnect += (device, state) => disconnected.Set();
            Reader.OnConnect += (device, state) => connected.Set();
            StandIn.Stop();
            Assert.True(disconnected.WaitOne(5000));
            Assert.False(Reader.CheckDevice(300));
            StandIn.Start(Port);
            Assert.True(connected.WaitOne(5000));
            Assert.True(Reader.CheckDevice(Timeout));
        }
    }
}
