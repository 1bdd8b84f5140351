using System.Collections.Generic;
namespace ClickerUtilityLibrary.DataModel
{
    /// <summary>
    /// Fixed capacity buffer of received packets, filled by the receive thread and read by the
    /// calling tool; when full, the oldest unread packet gives way to the newest
    /// </summary>
    public class PacketRingBuffer
    {
        #region Member

        /// <summary>
        /// Stored packet copies, oldest first; also the lock shared by both threads
        /// </summary>
        Queue<IPacket> mPackets;

        /// <summary>
        /// Most packets held at once
        /// </summary>
        int mCapacity;

        #endregion //Member

        #region Functions

        /// <summary>
        /// PacketRingBuffer constructor
        /// </summary>
        /// <param name="capacity">most packets held at once</param>
        public PacketRingBuffer(int capacity)
        {
            mCapacity = capacity;
            mPackets = new Queue<IPacket>(capacity);
        }

        /// <summary>
        /// Store a copy of packet, dropping the oldest packet when full
        /// </summary>
        /// <param name="packet">packet to store; it may be reused afterwards</param>
        public void EnqueuePacket(IPacket packet)
        {
            IPacket copy = packet.Clone();
            lock (mPackets)
            {
                if (mPackets.Count == mCapacity)
                {
                    mPackets.Dequeue();
                }
                mPackets.Enqueue(copy);
            }
        }

        /// <summary>
        /// Take the oldest stored packet
        /// </summary>
        /// <returns>oldest packet, or null when there is none</returns>
        public IPacket DequeuePacket()
        {
            lock (mPackets)
            {
                return mPackets.Count > 0 ? mPackets.Dequeue() : null;
            }
        }

        #endregion //Functions
    }
}
