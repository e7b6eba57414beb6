namespace CyvoNex
{
    /// <summary>
    /// The adapter values persisted per port.
    /// </summary>
    public enum AdapterProperty
    {
        Unknown,
        IpAddress,
        MacAddress,
        HostName,
        AgingStamp
    }
}
