/*
 * Unit checks, with no serial port, of two rules that received packets pass through: the
 * bootloader header check that decides how many bytes a packet has, and the ring buffer that hands
 * copies of those packets to the reader.
 */
using ClickerUtilityLibrary.Comm;
using ClickerUtilityLibrary.DataModel;
using Xunit;
namespace ClickerUtilityLibrary.Tests
{
    /// <summary>
    /// Rules that the receive job rests on: BootLoaderProtocol's header check and PacketRingBuffer
    /// </summary>
    public class PacketRuleTests
    {
        /// <summary>
        /// Lengths 3 and 65 sit just outside the allowed 4 to 64, and 0xAB breaks the second
        /// signature byte; on each rejection Length falls back to HeaderSize, 3, as the second
        /// assert checks.
        /// </summary>
        [Theory]
        [InlineData(0x55, 0xAA, 3, false)]
        [InlineData(0x55, 0xAA, 4, true)]
        [InlineData(0x55, 0xAA, 64, true)]
        [InlineData(0x55, 0xAA, 65, false)]
        [InlineData(0x55, 0xAB, 5, false)]
        public void HeaderCheckAdmitsOnlyPossibleLengthsAfterTheSignature(byte first, byte second, byte length, bool isValid)
        {
            IPacket packet = BootLoaderProtocol.Instance.CreateNewPacket();
            new byte[] { first, second, length }.CopyTo(packet.RawPacket, 0);
            Assert.Equal(isValid, BootLoaderProtocol.Instance.IsHeaderValid(packet));
            Assert.Equal(isValid ? length : packet.HeaderSize, packet.Length);
        }

        [Fact]
        public void RingBufferKeepsCopiesInOrderAndDropsTheOldestWhenFull()
        {
            PacketRingBuffer ringBuffer = new PacketRingBuffer(2);
            // One packet object is refilled each round, so reading back 2 and 3 proves each
            // enqueue stored a copy, and capacity 2 means value 1 was dropped.
            IPacket packet = BootLoaderProtocol.Instance.CreateNewPacket();
            for (byte value = 1; value <= 3; value++)
            {
                packet.RawPacket[0] = value;
                ringBuffer.EnqueuePacket(packet);
            }
            Assert.Equal(2, ringBuffer.DequeuePacket().RawPacket[0]);
            Assert.Equal(3, ringBuffer.DequeuePacket().RawPacket[0]);
            Assert.Null(ringBuffer.DequeuePacket());
        }
    }
}
