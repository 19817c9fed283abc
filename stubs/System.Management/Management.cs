// Stand-in for the WMI members that GalbeTor's COMPortInfo and ProcessConnection call. Mono's
// System.Management throws NotImplementedException on Connect(), so this one is built without a
// strong name and loaded from beside the program. It answers "SELECT ... FROM Win32_PnPEntity"
// from this machine's serial ports: the entries of the folder named by SERIAL_PORTS_DIR, each a
// link to a tty, named by the port's caption, e.g. "USB Serial Port (COM3)".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }

    public enum AuthenticationLevel { Default, None, Connect, Call, Packet, PacketIntegrity, PacketPrivacy, Unchanged = -1 }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path) { Path = path; }
        public string Path { get; set; }
    }

    public class ManagementScope
    {
        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }
        public bool IsConnected { get; private set; }

        /// <summary>Only the local machine's \root\cimv2 namespace is served.</summary>
        public void Connect()
        {
            // Only the local machine and the \root\cimv2 namespace connect here, unlike real WMI,
            // which also reaches remote machines and other namespaces.
            string path = Path == null ? "" : Path.Path.ToLowerInvariant();
            if (!path.StartsWith(@"\\.\") && !path.StartsWith(@"\\" + Environment.MachineName.ToLowerInvariant() + @"\"))
                throw new ManagementException("The RPC server is unavailable: " + Path.Path);
            if (!path.EndsWith(@"\root\cimv2"))
                throw new ManagementException("Invalid namespace: " + Path.Path);
            IsConnected = true;
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; set; }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!Properties.TryGetValue(propertyName, out value))
                    throw new ManagementException("Not found: " + propertyName);
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> m_objects;
        internal ManagementObjectCollection(List<ManagementObject> objects) { m_objects = objects; }
        public int Count { get { return m_objects.Count; } }
        public IEnumerator GetEnumerator() { return m_objects.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public const string PortsFolderVariable = "SERIAL_PORTS_DIR";

        private readonly ManagementScope m_scope;
        private readonly ObjectQuery m_query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            m_scope = scope;
            m_query = query;
        }

        public ManagementObjectCollection Get()
        {
            if (!m_scope.IsConnected)
                m_scope.Connect();
            // Only the class name after FROM is read, and any class but Win32_PnPEntity throws.
            // The selected properties and any WHERE clause are ignored, unlike WMI, which applies
            // them.
            string[] words = m_query.QueryString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int from = Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase));
            if (from < 0 || from + 1 >= words.Length)
                throw new ManagementException("Invalid query: " + m_query.QueryString);
            if (!words[from + 1].Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Invalid class: " + words[from + 1]);

            List<ManagementObject> objects = new List<ManagementObject>();
            string folder = Environment.GetEnvironmentVariable(PortsFolderVariable);
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                string[] entries = Directory.GetFileSystemEntries(folder);
                Array.Sort(entries, StringComparer.Ordinal);
                foreach (string entry in entries)
                {
                    // Each folder entry becomes one device whose Caption, Name and Description all
                    // hold the entry's name, with class "Ports" and no error. Real WMI returns
                    // every Plug and Play device with its own values.
                    ManagementObject port = new ManagementObject();
                    string caption = Path.GetFileName(entry);
                    port.Properties["Caption"] = caption;
                    port.Properties["Name"] = caption;
                    port.Properties["Description"] = caption;
                    port.Properties["PNPClass"] = "Ports";
                    port.Properties["ConfigManagerErrorCode"] = (uint)0;
                    objects.Add(port);
                }
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose() { }
    }
}
