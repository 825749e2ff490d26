/*
 * Polls the machine's serial port names once a second and raises PortsChanged with the new list
 * when a name appears or disappears. The first subscriber takes the baseline snapshot and starts
 * the timer; later subscribers only add their handler. The timer callback compares the fresh list
 * with the stored one under the shared lock, then raises the event outside the lock with a null
 * sender.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace EVTEVEX
{
    public class PortsChangedArgs : EventArgs
    {
        public EventType EventType { get; private set; }
        public string[] SerialPorts { get; private set; }

        public PortsChangedArgs(EventType eventType, string[] serialPorts)
        {
            EventType = eventType;
            SerialPorts = serialPorts;
        }
    }

    /// <summary>
    /// Raises PortsChanged when the machine's serial ports change, by comparing
    /// SerialPort.GetPortNames() once a second from the first subscription on.
    /// </summary>
    public static class SerialPortService
    {
        /// <summary>
        /// Guards serialPorts, timer and portsChanged, which the subscriber's thread and the
        /// timer's thread both touch.
        /// </summary>
        private static readonly object sync = new object();
        private static string[] serialPorts;
        private static Timer timer;
        private static EventHandler<PortsChangedArgs> portsChanged;

        public static event EventHandler<PortsChangedArgs> PortsChanged
        {
            add
            {
                lock (sync)
                {
                    portsChanged += value;
                    if (timer == null)
                    {
                        serialPorts = SerialPort.GetPortNames();
                        timer = new Timer(CheckPorts, null, 1000, 1000);
                    }
                }
            }
            remove { lock (sync) portsChanged -= value; }
        }

        private static void CheckPorts(object state)
        {
            string[] now = SerialPort.GetPortNames();
            PortsChangedArgs args = null;
            lock (sync)
            {
                // Insertion is tested first, so a tick that sees one port added and another
                // removed reports Insertion. Either way the args carry the full current list.
                if (now.Except(serialPorts).Any())
                    args = new PortsChangedArgs(EventType.Insertion, now);
                else if (serialPorts.Except(now).Any())
                    args = new PortsChangedArgs(EventType.Removal, now);
                // The snapshot is replaced on every tick, changed or not, so each change is
                // reported once.
                serialPorts = now;
            }
            if (args != null && portsChanged != null)
                portsChanged(null, args);
        }
    }
}
