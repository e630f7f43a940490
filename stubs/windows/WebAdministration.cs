// Stand-in for IIS 7+'s Microsoft.Web.Administration, which cannot run here: it reads
// $WINDOWS_STANDIN/MetaBase.xml when constructed and writes it back on CommitChanges().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Windows.StandIn;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode
    {
        Integrated = 0,
        Classic = 1
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem = 0,
        LocalService = 1,
        NetworkService = 2,
        SpecificUser = 3,
        ApplicationPoolIdentity = 4
    }

    /// <summary>
    /// Unlike the real ServerManager, this class does not implement IDisposable, and it holds only
    /// the document loaded when it was constructed.
    /// </summary>
    public class ServerManager
    {
        readonly XDocument doc = Store.Load();

        public SiteCollection Sites => new SiteCollection(doc.Root);

        public ApplicationPoolCollection ApplicationPools => new ApplicationPoolCollection(doc.Root);

        public void CommitChanges() => Store.Save(doc);
    }

    public class SiteCollection : IEnumerable<Site>
    {
        readonly XElement root;

        internal SiteCollection(XElement root)
        {
            this.root = root;
        }

        public Site this[string name] => this.FirstOrDefault(s => Store.Eq(s.Name, name));

        public IEnumerator<Site> GetEnumerator() => root.Elements("IIsWebServer").Select(e => new Site(e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Site
    {
        readonly XElement e;

        internal Site(XElement e)
        {
            this.e = e;
        }

        public string Name => Store.Get(e, "ServerComment");

        public ApplicationCollection Applications => new ApplicationCollection(e);
    }

    // "/" is the site's Root virtual directory, "/x" its virtual directory x.
    public class ApplicationCollection
    {
        readonly XElement site;

        internal ApplicationCollection(XElement site)
        {
            this.site = site;
        }

        XElement Find(string path)
        {
            XElement e = Store.Child(site, "Root", "IIsWebVirtualDir");
            foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                e = e == null ? null : Store.Child(e, name, "IIsWebVirtualDir");
            }
            return e;
        }

        public Application this[string path] => Find(path) is XElement e ? new Application(e) : null;

        public Application Add(string path, string physicalPath)
        {
            string name = path.Substring(path.LastIndexOf('/') + 1);
            XElement parent = Find(path.Substring(0, path.LastIndexOf('/'))) ?? throw Store.Missing(path);
            if (Store.Child(parent, name, null) != null)
            {
                throw Store.Duplicate(path);
            }
            var e = new XElement("IIsWebVirtualDir", new XAttribute("Name", name), new XAttribute("Path", physicalPath),
                new XAttribute("AppRoot", "/LM/W3SVC/" + Store.Get(site, "Name") + "/ROOT" + path));
            parent.Add(e);
            return new Application(e);
        }

        public void Remove(Application application) => application.E.Remove();
    }

    public class Application
    {
        internal readonly XElement E;

        internal Application(XElement e)
        {
            E = e;
        }

        public string ApplicationPoolName
        {
            get => Store.Get(E, "AppPoolId");
            set => Store.Set(E, "AppPoolId", value);
        }

        public VirtualDirectoryCollection VirtualDirectories => new VirtualDirectoryCollection(E);
    }

    // An application's one virtual directory is its IIsWebVirtualDir element itself.
    public class VirtualDirectoryCollection
    {
        readonly XElement e;

        internal VirtualDirectoryCollection(XElement e)
        {
            this.e = e;
        }

        public int Count => 1;

        public VirtualDirectory this[int index] => index == 0 ? new VirtualDirectory(e) : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public class VirtualDirectory
    {
        readonly XElement e;

        internal VirtualDirectory(XElement e)
        {
            this.e = e;
        }

        public string PhysicalPath => Store.Get(e, "Path");
    }

    public class ApplicationPoolCollection
    {
        readonly XElement root;

        internal ApplicationPoolCollection(XElement root)
        {
            this.root = root;
        }

        XElement Pools => Store.Child(root, "AppPools", "IIsApplicationPools");

        public ApplicationPool this[string name] => Pools is XElement p && Store.Child(p, name, "IIsApplicationPool") is XElement e ? new ApplicationPool(e) : null;

        public ApplicationPool Add(string name)
        {
            var e = new XElement("IIsApplicationPool", new XAttribute("Name", name));
            (Pools ?? throw Store.Missing("AppPools")).Add(e);
            return new ApplicationPool(e);
        }
    }

    public class ApplicationPool
    {
        readonly XElement e;

        internal ApplicationPool(XElement e)
        {
            this.e = e;
        }

        public string Name
        {
            get => Store.Get(e, "Name");
            set => Store.Set(e, "Name", value);
        }

        public string ManagedRuntimeVersion
        {
            get => Store.Get(e, "ManagedRuntimeVersion");
            set => Store.Set(e, "ManagedRuntimeVersion", value);
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            get => (ManagedPipelineMode)Enum.Parse(typeof(ManagedPipelineMode), Store.Get(e, "ManagedPipelineMode") ?? "Integrated", true);
            set => Store.Set(e, "ManagedPipelineMode", value);
        }

        public ApplicationPoolProcessModel ProcessModel => new ApplicationPoolProcessModel(e);

        public bool Enable32BitAppOnWin64
        {
            get => bool.Parse(Store.Get(e, "Enable32BitAppOnWin64") ?? "False");
            set => Store.Set(e, "Enable32BitAppOnWin64", value);
        }

        /// <summary>
        /// Recycle does nothing here, whereas the real method recycles the pool's worker processes.
        /// </summary>
        public void Recycle()
        {
        }
    }

    public class ApplicationPoolProcessModel
    {
        readonly XElement e;

        internal ApplicationPoolProcessModel(XElement e)
        {
            this.e = e;
        }

        public ProcessModelIdentityType IdentityType
        {
            get => (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), Store.Get(e, "AppPoolIdentityType") ?? "ApplicationPoolIdentity", true);
            set => Store.Set(e, "AppPoolIdentityType", (int)value);
        }
    }
}
