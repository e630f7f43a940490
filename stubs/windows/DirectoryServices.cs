// Stand-in for the IIS ADSI provider (IIS://localhost/W3SVC...), which cannot run here:
// entries are the elements of $WINDOWS_STANDIN/MetaBase.xml.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Windows.StandIn;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        internal readonly Dictionary<string, object> Pending = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        string newClass; // set while the entry is not yet stored

        public DirectoryEntry(string path)
        {
            Path = path;
        }

        internal DirectoryEntry(string parentPath, string name, string schemaClassName)
        {
            Path = parentPath + "/" + name;
            newClass = Store.Canonical(schemaClassName);
        }

        public string Path { get; }

        public string Name => Path.Substring(Path.LastIndexOf('/') + 1);

        public string SchemaClassName => newClass ?? Element(Store.Load()).Name.LocalName;

        public DirectoryEntries Children => new DirectoryEntries(this);

        public PropertyCollection Properties => new PropertyCollection(this);

        internal bool Exists => newClass == null;

        internal XElement Element(XDocument doc) => Store.Find(doc, Path);

        internal object Get(string name)
        {
            if (Pending.TryGetValue(name, out object value))
            {
                return value;
            }
            if (!Exists)
            {
                return null;
            }
            // As in the metabase, a property the node does not set is handed down from its nearest ancestor; Name is not.
            XElement e = Element(Store.Load());
            return (Store.Eq(name, "Name") ? new[] { e } : e.AncestorsAndSelf()).Select(a => Store.Get(a, name)).FirstOrDefault(v => v != null);
        }

        public object Invoke(string methodName, params object[] args)
        {
            switch (methodName.ToLowerInvariant())
            {
                case "create":
                    return new DirectoryEntry(Path, Convert.ToString(args[1], CultureInfo.InvariantCulture), (string)args[0]);
                case "put":
                    Pending[(string)args[0]] = args[1];
                    break;
                case "setinfo":
                    CommitChanges();
                    break;
                case "start":
                    SetNow("ServerState", 2);
                    break;
                case "stop":
                    SetNow("ServerState", 4);
                    break;
                case "appcreate":
                    SetNow("AppRoot", AppRoot, "AppIsolated", Get("AppIsolated") ?? 2);
                    break;
                case "appcreate3":
                    SetNow("AppIsolated", args[0], "AppPoolId", args[1], "AppRoot", AppRoot);
                    break;
                case "delete":
                    XDocument doc = Store.Load();
                    (Store.Child(Element(doc), (string)args[1], (string)args[0]) ?? throw Store.Missing(Path + "/" + args[1])).Remove();
                    Store.Save(doc);
                    break;
                // Unlike the real Invoke, which passes any method name through to the ADSI object,
                // this stub knows only the cases above and throws NotSupportedException for any
                // other. Its Start and Stop only write ServerState rather than asking the server
                // to start or stop.
                default:
                    throw new NotSupportedException("The IIS stand-in has no method " + methodName);
            }
            return null;
        }

        string AppRoot => "/LM" + Path.Substring(Path.IndexOf('/', 6));

        // Invoked methods act at once on a stored entry; on a new one they wait for its SetInfo / CommitChanges.
        void SetNow(params object[] nameValues)
        {
            var values = Exists ? new Dictionary<string, object>() : Pending;
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                Pending.Remove((string)nameValues[i]);
                values[(string)nameValues[i]] = nameValues[i + 1];
            }
            if (Exists)
            {
                Write(values);
            }
        }

        void Write(Dictionary<string, object> values)
        {
            XDocument doc = Store.Load();
            XElement e;
            if (Exists)
            {
                e = Element(doc);
            }
            else
            {
                XElement parent = Store.Find(doc, Path.Substring(0, Path.LastIndexOf('/')));
                if (Store.Child(parent, Name, null) != null)
                {
                    throw Store.Duplicate(Path);
                }
                parent.Add(e = new XElement(newClass, new XAttribute("Name", Name)));
            }
            foreach (var v in values)
            {
                Store.Set(e, v.Key, v.Value);
            }
            Store.Save(doc);
            newClass = null;
        }

        public void CommitChanges()
        {
            Write(Pending);
            Pending.Clear();
        }

        public void RefreshCache()
        {
            Element(Store.Load());
            Pending.Clear();
        }

        public void DeleteTree()
        {
            XDocument doc = Store.Load();
            Element(doc).Remove();
            Store.Save(doc);
        }

        /// <summary>
        /// Close does nothing here, whereas the real DirectoryEntry.Close releases the underlying
        /// ADSI object and its property cache.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        DirectoryEntry Entry(XElement e) => new DirectoryEntry(parent.Path + "/" + Store.Get(e, "Name"));

        public IEnumerator GetEnumerator() => parent.Element(Store.Load()).Elements().Select(Entry).ToList().GetEnumerator();

        public DirectoryEntry Find(string name) => Find(name, null);

        public DirectoryEntry Find(string name, string schemaClassName) =>
            Entry(Store.Child(parent.Element(Store.Load()), name, schemaClassName) ?? throw Store.Missing(parent.Path + "/" + name));

        public DirectoryEntry Add(string name, string schemaClassName) => new DirectoryEntry(parent.Path, name, schemaClassName);

        public void Remove(DirectoryEntry entry)
        {
            XDocument doc = Store.Load();
            entry.Element(doc).Remove();
            Store.Save(doc);
        }
    }

    public class PropertyCollection
    {
        readonly DirectoryEntry entry;

        internal PropertyCollection(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public PropertyValueCollection this[string propertyName] => new PropertyValueCollection(entry, propertyName);
    }

    public class PropertyValueCollection
    {
        readonly DirectoryEntry entry;
        readonly string name;

        internal PropertyValueCollection(DirectoryEntry entry, string name)
        {
            this.entry = entry;
            this.name = name;
        }

        public object Value
        {
            get => entry.Get(name);
            set => entry.Pending[name] = value;
        }

        /// <summary>
        /// Only index 0 works here, and reading it throws when no value is set; the real collection
        /// is a list that can hold several values for one property.
        /// </summary>
        public object this[int index]
        {
            get
            {
                object value = Value;
                if (index != 0 || value == null)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }
                return value;
            }
            set
            {
                if (index != 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }
                Value = value;
            }
        }
    }
}
