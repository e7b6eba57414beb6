using System;

namespace CyvoNex
{
    /// <summary>
    /// Waits on a USB device's interrupt channel and raises an event for each interrupt.
    /// </summary>
    public class InterruptEventPoller
    {
        public delegate void LEDMUSBEventDel();

        public event LEDMUSBEventDel LEDMUSBEventDelEvent;

        public InterruptEventPoller(string portName, HPLEDMDevice device)
        {
            throw new NotImplementedException();
        }

        public void PollForInterruptEvent()
        {
            throw new NotImplementedException();
        }

        public void RequestStop()
        {
            throw new NotImplementedException();
        }
    }
}
