/*
 * Checks how ClientInfo keeps, per device name, the event types a client registered for. One
 * client is walked through register, add, partial remove, full remove, null remove and unregister,
 * and every return value and stored array is asserted.
 */
using HPServiceCommunicator;
using ServiceCommunicationObjects;
using Xunit;
using EventTypes = HPServiceCommunicator.ServiceCommunicator.EventTypes;

namespace CyvoNex.Tests
{
    public class ClientInfoTests
    {
        // The event types a client registered per device: register, add, remove some, remove all, unregister
        [Fact]
        public void EventTypeRegistryFollowsRegistrationsAndUpdates()
        {
            ClientInfo client = new ClientInfo("client", new ClientCallBackClass(), "url");

            // Updating a device that was never registered returns false, so RegisterDeviceEvents
            // has to come first.
            Assert.False(client.UpdateRegisteredDeviceEvents("device", new[] { EventTypes.Job }, false));
            client.RegisterDeviceEvents("device", new[] { EventTypes.AlertTable });
            Assert.True(client.IsDeviceRegisteredForEvents("device"));

            Assert.True(client.UpdateRegisteredDeviceEvents("device", new[] { EventTypes.Job, EventTypes.AlertTable, EventTypes.ScanButton }, false));
            // AlertTable was already held and is not stored twice; Job and ScanButton are added
            // after it.
            Assert.Equal(new[] { EventTypes.AlertTable, EventTypes.Job, EventTypes.ScanButton }, client.RegisteredEventingDevices["device"]);

            Assert.True(client.UpdateRegisteredDeviceEvents("device", new[] { EventTypes.AlertTable, EventTypes.ScanButton }, true));
            Assert.Equal(new[] { EventTypes.Job }, client.RegisteredEventingDevices["device"]);

            // Job, the only type left, is removed: the stored array ends up empty, yet the call
            // returns false.
            Assert.False(client.UpdateRegisteredDeviceEvents("device", new[] { EventTypes.Job }, true));
            Assert.Empty((EventTypes[])client.RegisteredEventingDevices["device"]);

            Assert.True(client.UpdateRegisteredDeviceEvents("device", new[] { EventTypes.PowerUp }, false));
            // Removing with null returns false and leaves null under the device rather than an
            // array.
            Assert.False(client.UpdateRegisteredDeviceEvents("device", null, true));
            Assert.Null(client.RegisteredEventingDevices["device"]);

            client.UnregisterDeviceEvents("device");
            Assert.False(client.IsDeviceRegisteredForEvents("device"));
        }
    }
}
