/*
 * Checks AppUtilities' persisted adapter values. A value never set reads as an empty string, each
 * value set for a port reads back, and one port's aging stamp does not change another's. Random
 * suffixes make the port names new on each run.
 */
using System;
using Xunit;

namespace CyvoNex.Tests
{
    public class PersistenceTests
    {
        // Per-port adapter values survive, each port in its own table
        [Fact]
        public void PersistedValuesRoundTripPerPort()
        {
            // Removes "/CyvoNex.exe" from the settings path so that Preferences gets the folder.
            new Com.HP.App.HPTools.Preferences(TestEnvironment.WriteSettings(TestEnvironment.NewFolder()).Replace("/CyvoNex.exe", ""));
            // A random 6-digit hex suffix ensures no value persisted by an earlier run is found
            // for this port.
            string port = "IP_127.0.0.31_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string other = "USB" + Guid.NewGuid().ToString("N").Substring(0, 6);

            Assert.Equal(string.Empty, AppUtilities.GetPersistedValue(port, AdapterProperty.MacAddress));

            AppUtilities.SetPersistedValue(port, AdapterProperty.IpAddress, "127.0.0.31");
            AppUtilities.SetPersistedValue(port, AdapterProperty.MacAddress, "00-11-22-33-44-55");
            AppUtilities.SetPersistedValue(port, AdapterProperty.HostName, "printer31");
            AppUtilities.SetPersistedValue(port, AdapterProperty.AgingStamp, "7-12");
            // The other port's aging stamp is written last, and both stamps must still read back
            // separately.
            AppUtilities.SetPersistedValue(other, AdapterProperty.AgingStamp, "1-1");

            Assert.Equal("127.0.0.31", AppUtilities.GetPersistedValue(port, AdapterProperty.IpAddress));
            Assert.Equal("00-11-22-33-44-55", AppUtilities.GetPersistedValue(port, AdapterProperty.MacAddress));
            Assert.Equal("printer31", AppUtilities.GetPersistedValue(port, AdapterProperty.HostName));
            Assert.Equal("7-12", AppUtilities.GetPersistedValue(port, AdapterProperty.AgingStamp));
            Assert.Equal("1-1", AppUtilities.GetPersistedValue(other, AdapterProperty.AgingStamp));
        }
    }
}
