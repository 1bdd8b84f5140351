namespace ClickerUtilityLibrary.DataModel
{
    /// <summary>
    /// States of the SerialPortManager packet receive loop
    /// </summary>
    public enum PacketReceiveStateMachine
    {
        /// <summary>
        /// Scanning received bytes for the start-of-packet signature
        /// </summary>
        Idle,

        /// <summary>
        /// Signature found, header is stored and checked
        /// </summary>
        ParseHeader,

        /// <summary>
        /// Header valid, the whole packet is stored and checked
        /// </summary>
        ValidateBody
    }
}
