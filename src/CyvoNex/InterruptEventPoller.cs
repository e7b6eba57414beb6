using System;
using System.IO;
using System.Net.Sockets;
using Com.HP.App.HPTools.HPDebug;
using Com.HP.App.HPToolkit.HPStreams;

namespace CyvoNex
{
    /// <summary>
    /// Waits on a USB device's interrupt channel and raises LEDMUSBEventDelEvent for each
    /// interrupt, until RequestStop. When the channel is lost, it raises the event once more
    /// so that the device finds out it stopped answering.
    /// </summary>
    public class InterruptEventPoller
    {
        public delegate void LEDMUSBEventDel();

        public event LEDMUSBEventDel LEDMUSBEventDelEvent;

        private string _portName;
        /// <summary>
        /// Volatile, so the polling thread sees a RequestStop made on another thread without a
        /// lock.
        /// </summary>
        private volatile bool _shouldStop;

        // How long one wait on the channel lasts before the stop request is checked again
        private const int WaitTime = 500;

        public InterruptEventPoller(string portName, HPLEDMDevice device)
        {
            _portName = portName;
        }

        public void PollForInterruptEvent()
        {
            DebugOutput.WriteLine("InterruptEventPoller: PollForInterruptEvent({0}) - Entering Method", DebugLevels.LedmDevCommonFiles, _portName);

            try
            {
                // The using block disposes the channel on every exit, including an exception.
                using (UsbInterruptStream channel = new UsbInterruptStream(_portName, WaitTime))
                {
                    while (!_shouldStop)
                    {
                        // The timeout is in microseconds, so 500 ms is 500,000. A timeout returns
                        // false, so the stop flag is checked at least every half second.
                        if (!channel.TcpClient.Client.Poll(WaitTime * 1000, SelectMode.SelectRead))
                        {
                            // nothing within the wait
                            continue;
                        }

                        // A closed connection also makes Poll return true; ReadByte then gives -1.
                        int interrupt = channel.ReadByte();
                        if (interrupt == -1)
                        {
                            // Throwing sends a lost channel into the catch block, which raises the
                            // event one last time.
                            throw new IOException("interrupt channel closed");
                        }

                        DebugOutput.WriteLine("InterruptEventPoller: PollForInterruptEvent({0}) - interrupt", DebugLevels.LedmDevCommonFiles, _portName);
                        RaiseEvent();
                    }
                }
            }
            catch (Exception e)
            {
                DebugOutput.WriteLine("InterruptEventPoller: PollForInterruptEvent({0}) - channel lost: {1}", DebugLevels.LedmDevCommonFiles, _portName, e.Message);
                // A requested stop raises no event, so shutting down is not reported as a device
                // that stopped answering.
                if (!_shouldStop)
                {
                    RaiseEvent();
                }
            }

            DebugOutput.WriteLine("InterruptEventPoller: PollForInterruptEvent({0}) - Exiting Method", DebugLevels.LedmDevCommonFiles, _portName);
        }

        public void RequestStop()
        {
            _shouldStop = true;
        }

        private void RaiseEvent()
        {
            // The local copy keeps an unsubscribe on another thread from leaving a null handler
            // between the check and the call.
            LEDMUSBEventDel handler = LEDMUSBEventDelEvent;
            if (handler != null)
            {
                handler();
            }
        }
    }
}
