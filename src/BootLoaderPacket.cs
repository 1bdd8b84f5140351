using ClickerUtilityLibrary.DataModel;
using System;
namespace ClickerUtilityLibrary.Comm
{
    /// <summary>
    /// Packet framed by BootLoaderProtocol
    /// </summary>
    public class BootLoaderPacket : IPacket
    {
        #region Member

        /// <summary>
        /// Packet bytes, sized for the largest packet
        /// </summary>
        byte[] mRawPacket;

        #endregion //Member

        #region Functions

        /// <summary>
        /// BootLoaderPacket constructor
        /// </summary>
        public BootLoaderPacket()
        {
            mRawPacket = new byte[BootLoaderProtocol.MaxPacketLength];
        }

        /// <summary>
        /// Number of header bytes at the start of RawPacket
        /// </summary>
        public int HeaderSize
        {
            get
            {
                return BootLoaderProtocol.HeaderSize;
            }
        }

        /// <summary>
        /// Number of packet bytes in RawPacket, header included; set by IsHeaderValid
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// Packet bytes
        /// </summary>
        public byte[] RawPacket
        {
            get
            {
                return mRawPacket;
            }
        }

        /// <summary>
        /// Clear the packet for the next one
        /// </summary>
        public void Reset()
        {
            Array.Clear(mRawPacket, 0, mRawPacket.Length);
            Length = 0;
        }

        /// <summary>
        /// Get a copy that later changes to this packet do not reach
        /// </summary>
        public IPacket Clone()
        {
            BootLoaderPacket copy = new BootLoaderPacket();
            mRawPacket.CopyTo(copy.mRawPacket, 0);
            copy.Length = Length;
            return copy;
        }

        #endregion //Functions
    }
}
