using System;
namespace ClickerUtilityLibrary.DataModel
{
    /// <summary>
    /// Recognizes and validates the packets of one protocol
    /// </summary>
    public interface IProtocol
    {
        /// <summary>
        /// Number of bytes of the start-of-packet signature
        /// </summary>
        int StartOfPacketNumBytes { get; }

        /// <summary>
        /// Create an empty packet sized for the largest packet of this protocol
        /// </summary>
        IPacket CreateNewPacket();

        /// <summary>
        /// Return true if the first StartOfPacketNumBytes bytes are the start-of-packet signature
        /// </summary>
        Boolean IsStartOfPacket(byte[] data);

        /// <summary>
        /// Check the header stored in packet and set its Length
        /// </summary>
        Boolean IsHeaderValid(IPacket packet);

        /// <summary>
        /// Check the header and the whole packet stored in packet
        /// </summary>
        Boolean IsPacketValid(IPacket packet);
    }
}
