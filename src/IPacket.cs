namespace ClickerUtilityLibrary.DataModel
{
    /// <summary>
    /// A packet framed by an IProtocol
    /// </summary>
    public interface IPacket
    {
        /// <summary>
        /// Number of header bytes at the start of RawPacket
        /// </summary>
        int HeaderSize { get; }

        /// <summary>
        /// Number of packet bytes in RawPacket, header included; set by IProtocol.IsHeaderValid
        /// </summary>
        int Length { get; set; }

        /// <summary>
        /// Packet bytes, sized for the largest packet
        /// </summary>
        byte[] RawPacket { get; }

        /// <summary>
        /// Clear the packet for the next one
        /// </summary>
        void Reset();

        /// <summary>
        /// Get a copy that later changes to this packet do not reach
        /// </summary>
        IPacket Clone();
    }
}
