/*
 * Runs SerialPortManager against a real serial link where the test reads and writes the far end as
 * the board. Each test builds a fresh fixture: the constructor attaches its own ring buffer to the
 * manager and opens the board end, and Dispose stops the manager. This lets the next test call
 * InitializeSerialPort again. Sent bytes are checked by reading them at the board end. Received
 * packets are checked by writing framed bytes from the board end and polling the ring buffer.
 */
using ClickerUtilityLibrary.Comm;
using ClickerUtilityLibrary.DataModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Xunit;
namespace ClickerUtilityLibrary.Tests
{
    /// <summary>
    /// One test a job of SerialPortManager, run under stubs/serial-device.sh: the manager uses
    /// CLICKER_PORT and the test plays the board on CLICKER_DEVICE
    /// </summary>
    public class SerialPortManagerTests : IDisposable
    {
        #region Member

        String mPortName = Environment.GetEnvironmentVariable("CLICKER_PORT");

        SerialPortManager mManager = SerialPortManager.Instance;

        PacketRingBuffer mRingBuffer = new PacketRingBuffer(16);

        /// <summary>
        /// Board side of the stand-in serial cable
        /// </summary>
        SerialPort mBoard;

        #endregion //Member

        #region Functions

        public SerialPortManagerTests()
        {
            mManager.ConfigRingbuffer(mRingBuffer);
            mBoard = new SerialPort(Environment.GetEnvironmentVariable("CLICKER_DEVICE"), 115200);
            mBoard.ReadTimeout = 5000;
            mBoard.Open();
            // Drops bytes left over from an earlier test, so ReadBoard counts start from this
            // test's own output.
            mBoard.DiscardInBuffer();
        }

        public void Dispose()
        {
            mManager.StopSerialPort();
            mBoard.Close();
        }

        /// <summary>
        /// Read count bytes that the manager sent to the board
        /// </summary>
        byte[] ReadBoard(int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count; )
            {
                // Read may return fewer bytes than asked, so the loop keeps going until count
                // bytes arrive; with ReadTimeout at 5000 ms it throws instead of waiting forever.
                read += mBoard.Read(data, read, count - read);
            }
            return data;
        }

        [Fact]
        public void ListsAndOpensOnlyListedPorts()
        {
            Assert.Contains(mPortName, mManager.PortList);
            // A name the test expects to be missing from PortList must fail to open.
            Assert.False(mManager.InitializeSerialPort("/dev/ttyUSB9", 115200));
            Assert.True(mManager.InitializeSerialPort(mPortName, 115200));
            Assert.True(mManager.IsOpen());
            Assert.Equal(mPortName, mManager.GetPortName());
        }

        [Fact]
        public void SendsTextLine()
        {
            Assert.True(mManager.InitializeSerialPort(mPortName, 115200));
            mManager.SerialPortSendString("hello board");
            // The expected 12 bytes are the 11 characters plus a trailing newline.
            Assert.Equal("hello board\n", System.Text.Encoding.ASCII.GetString(ReadBoard(12)));
        }

        [Fact]
        public void SendsCountedAndWholeByteArrays()
        {
            Assert.True(mManager.InitializeSerialPort(mPortName, 115200));
            // A count of 2 sends only 4 and 5, and -1 sends the whole array, so the board sees 4 5
            // 1 2 3.
            mManager.SerialPortSendByteArray(new byte[] { 4, 5, 6 }, 2);
            mManager.SerialPortSendByteArray(new byte[] { 1, 2, 3 }, -1);
            Assert.Equal(new byte[] { 4, 5, 1, 2, 3 }, ReadBoard(5));
        }

        [Fact]
        public void ReceivesValidAndRejectedPacketsInOrder()
        {
            Assert.True(mManager.InitializeSerialPort(mPortName, 115200));
            // Check byte: 0x55 + 0xAA + 0x05 + 0x01 = 0x105, low 8 bits 0x05; badCheck alters only
            // that byte.
            byte[] valid = { 0x55, 0xAA, 0x05, 0x01, 0x05 };
            byte[] badCheck = { 0x55, 0xAA, 0x05, 0x01, 0x06 };
            // Length 0xFF exceeds 64, so the header is rejected and its Length falls back to the 3
            // header bytes.
            byte[] badHeader = { 0x55, 0xAA, 0xFF };
            byte[] split = { 0x55, 0xAA, 0x06, 0x0A, 0x0B, 0x1A };
            // The leading noise ends with a lone 0x55 just before a real signature, so the scan
            // must move forward one byte to find it.
            byte[] first = new byte[] { 0x01, 0x02, 0x55 }.Concat(valid).Concat(badCheck).Concat(badHeader).ToArray();
            mBoard.Write(first, 0, first.Length);
            // The header goes first and the body 300 ms later, so the packet must be rebuilt
            // across two separate arrivals; its check byte is 0x1A, the low 8 bits of 0x11A.
            mBoard.Write(split, 0, 3);
            Thread.Sleep(300);
            mBoard.Write(split, 3, 3);

            List<IPacket> packets = new List<IPacket>();
            Stopwatch deadline = Stopwatch.StartNew();
            while (packets.Count < 4 && deadline.ElapsedMilliseconds < 5000)
            {
                IPacket packet = mRingBuffer.DequeuePacket();
                if (packet != null)
                {
                    packets.Add(packet);
                }
                else
                {
                    Thread.Sleep(50);
                }
            }

            // Only the first Length bytes of each packet are compared, because RawPacket is always
            // sized for the largest packet.
            Assert.Equal(new[] { valid, badCheck, badHeader, split }, packets.Select(p => p.RawPacket.Take(p.Length).ToArray()));
            Assert.Equal(new[] { true, false, false, true }, packets.Select(p => BootLoaderProtocol.Instance.IsPacketValid(p)));
        }

        [Fact]
        public void StopsAndOpensAgain()
        {
            Assert.True(mManager.InitializeSerialPort(mPortName, 115200));
            mManager.StopSerialPort();
            Assert.False(mManager.IsOpen());
            Assert.Null(mManager.GetPortName());
            Assert.True(mManager.InitializeSerialPort(mPortName, 115200));
        }

        #endregion //Functions
    }
}
