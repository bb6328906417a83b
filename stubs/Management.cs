// Stand-in for WMI's System.Management, which Mono leaves unimplemented: a ManagementEventWatcher on
// Win32_ProcessStartTrace or Win32_ProcessStopTrace compares the process list on a short timer and
// raises EventArrived with the ProcessID of each process started or stopped.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class WqlEventQuery
    {
        internal readonly string Query;

        public WqlEventQuery(string queryString)
        {
            Query = queryString;
        }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class ManagementBaseObject
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; } = new ManagementBaseObject();
    }

    public class ManagementEventWatcher
    {
        private readonly bool watchesStarts;
        private HashSet<int> knownProcessIds;
        private Timer timer;
        private volatile bool stopped;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            watchesStarts = query.Query.Contains("Win32_ProcessStartTrace");
        }

        public void Start()
        {
            knownProcessIds = ProcessIds();
            timer = new Timer(Poll, null, 250, Timeout.Infinite);
        }

        public void Stop()
        {
            stopped = true;
        }

        private static HashSet<int> ProcessIds()
        {
            return new HashSet<int>(Process.GetProcesses().Select(process => process.Id));
        }

        private void Poll(object notUsed)
        {
            if (stopped)
            {
                return;
            }
            HashSet<int> processIds = ProcessIds();
            foreach (int processId in watchesStarts ? processIds.Except(knownProcessIds) : knownProcessIds.Except(processIds))
            {
                var eventArgs = new EventArrivedEventArgs();
                eventArgs.NewEvent.Properties["ProcessID"] = new PropertyData { Value = (uint)processId };
                EventArrived?.Invoke(this, eventArgs);
            }
            knownProcessIds = processIds;
            timer.Change(250, Timeout.Infinite);
        }
    }
}
