namespace CyvoNex
{
    /// <summary>
    /// The listener for the UDP kicks devices send on port 3911.
    /// </summary>
    public interface IUdpListener
    {
        /// <summary>
        /// Call UnregisterUdpListener with the same device to undo this.
        /// </summary>
        void RegisterUdpListener(IHPDevice device);
        void UnregisterUdpListener(IHPDevice device);
    }
}
