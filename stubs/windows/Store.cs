// Stand-in for IIS and the Windows service manager, which cannot run here: their state lives in
// MetaBase.xml and Services.xml in the folder named by the environment variable WINDOWS_STANDIN.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Windows.StandIn
{
    internal static class Store
    {
        internal const string MetaBase = "MetaBase.xml", Services = "Services.xml";
        static readonly string[] Classes = { "IIsWebService", "IIsWebServer", "IIsWebVirtualDir", "IIsApplicationPools", "IIsApplicationPool" };

        static string File(string name) =>
            Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN") ?? throw new InvalidOperationException("WINDOWS_STANDIN is not set"), name);

        internal static XDocument Load(string name = MetaBase) => XDocument.Load(File(name));

        internal static void Save(XDocument doc, string name = MetaBase) => doc.Save(File(name));

        internal static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        internal static string Canonical(string cls) => Classes.FirstOrDefault(c => Eq(c, cls)) ?? cls;

        static XAttribute Attr(XElement e, string name) => e.Attributes().FirstOrDefault(a => Eq(a.Name.LocalName, name));

        internal static string Get(XElement e, string name) => Attr(e, name)?.Value;

        internal static void Set(XElement e, string name, object value)
        {
            XAttribute a = Attr(e, name);
            string s = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value == null)
            {
                a?.Remove();
            }
            else if (a != null)
            {
                a.Value = s;
            }
            else
            {
                e.SetAttributeValue(name, s);
            }
        }

        internal static XElement Child(XElement e, string name, string cls) =>
            e.Elements().FirstOrDefault(c => Eq(Get(c, "Name"), name) && (cls == null || Eq(c.Name.LocalName, cls)));

        internal static COMException Missing(string path) =>
            new COMException("The system cannot find the path specified: " + path, unchecked((int)0x80070003));

        internal static COMException Duplicate(string name) =>
            new COMException("Cannot create a file when that file already exists: " + name, unchecked((int)0x800700B7));

        // "IIS://localhost/W3SVC/1/ROOT": the server part is skipped, names compare case-insensitively.
        internal static XElement Find(XDocument doc, string path)
        {
            string[] seg = (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            XElement e = seg.Length > 2 && Eq(seg[0], "IIS:") && Eq(Get(doc.Root, "Name"), seg[2]) ? doc.Root : null;
            for (int i = 3; e != null && i < seg.Length; i++)
            {
                e = Child(e, seg[i], null);
            }
            return e ?? throw Missing(path);
        }
    }
}
