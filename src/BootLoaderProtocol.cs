using ClickerUtilityLibrary.DataModel;
using System;
namespace ClickerUtilityLibrary.Comm
{
    /// <summary>
    /// Framing of the packets that the board's bootloader sends back:
    /// <code>
    /// byte 0-1        start-of-packet signature 0x55 0xAA
    /// byte 2          packet length N: the whole packet, header and check byte included, 4 to 64
    /// byte 3 to N-2   body, 0 to 60 bytes
    /// byte N-1        check byte: the low 8 bits of the sum of bytes 0 to N-2
    /// </code>
    /// </summary>
    public class BootLoaderProtocol : IProtocol
    {
        #region Singleton

        /// <summary>
        /// Get instance of BootLoaderProtocol
        /// </summary>
        public static BootLoaderProtocol Instance { get; } = new BootLoaderProtocol();

        #endregion //Singleton

        #region Member

        /// <summary>
        /// Header bytes: the signature and the length byte
        /// </summary>
        public const int HeaderSize = 3;

        /// <summary>
        /// Largest packet, header and check byte included
        /// </summary>
        public const int MaxPacketLength = 64;

        /// <summary>
        /// Start-of-packet signature
        /// </summary>
        static readonly byte[] mStartOfPacket = { 0x55, 0xAA };

        #endregion //Member

        #region Functions

        /// <summary>
        /// Number of bytes of the start-of-packet signature
        /// </summary>
        public int StartOfPacketNumBytes
        {
            get
            {
                return mStartOfPacket.Length;
            }
        }

        /// <summary>
        /// Create an empty packet sized for the largest packet
        /// </summary>
        public IPacket CreateNewPacket()
        {
            return new BootLoaderPacket();
        }

        /// <summary>
        /// Return true if data starts with the start-of-packet signature
        /// </summary>
        /// <param name="data">at least StartOfPacketNumBytes bytes</param>
        public Boolean IsStartOfPacket(byte[] data)
        {
            for (int i = 0; i < mStartOfPacket.Length; i++)
            {
                if (data[i] != mStartOfPacket[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Check the stored header and set the packet Length: the length byte when the header is
        /// valid, the header alone when it is not
        /// </summary>
        /// <param name="packet">packet whose header is stored</param>
        public Boolean IsHeaderValid(IPacket packet)
        {
            int length = packet.RawPacket[HeaderSize - 1];
            Boolean isValid = IsStartOfPacket(packet.RawPacket) && length > HeaderSize && length <= MaxPacketLength;
            packet.Length = isValid ? length : HeaderSize;
            return isValid;
        }

        /// <summary>
        /// Return true if the header is valid and the check byte matches the packet bytes
        /// </summary>
        /// <param name="packet">packet whose bytes are all stored</param>
        public Boolean IsPacketValid(IPacket packet)
        {
            if (!IsHeaderValid(packet))
            {
                return false;
            }

            byte sum = 0;
            for (int i = 0; i < packet.Length - 1; i++)
            {
                sum += packet.RawPacket[i];
            }
            return sum == packet.RawPacket[packet.Length - 1];
        }

        #endregion //Functions
    }
}
