// Stand-in for the Windows service manager, which cannot run here: services are the
// <Service Name=".." Status=".." /> elements of $WINDOWS_STANDIN/Services.xml.
using System.Linq;
using System.Xml.Linq;
using Windows.StandIn;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        ServiceControllerStatus? status;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null)
                {
                    string s = Store.Get(Element(Store.Load(Store.Services)), "Status");
                    status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), s, true);
                }
                return status.Value;
            }
        }

        public static ServiceController[] GetServices() =>
            Store.Load(Store.Services).Root.Elements("Service").Select(e => new ServiceController(Store.Get(e, "Name"))).ToArray();

        /// <summary>
        /// Start and Stop write Running or Stopped at once with no checks, whereas the real
        /// controller asks the service manager and throws InvalidOperationException when the
        /// service is already in that state.
        /// </summary>
        public void Start() => Set(ServiceControllerStatus.Running);

        public void Stop() => Set(ServiceControllerStatus.Stopped);

        public void Refresh() => status = null;

        XElement Element(XDocument doc) =>
            doc.Root.Elements("Service").FirstOrDefault(e => Store.Eq(Store.Get(e, "Name"), ServiceName))
            ?? throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");

        void Set(ServiceControllerStatus value)
        {
            XDocument doc = Store.Load(Store.Services);
            Store.Set(Element(doc), "Status", value);
            Store.Save(doc, Store.Services);
        }
    }
}
