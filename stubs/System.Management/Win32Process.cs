// Stand-in for the WMI members that ProcessReaper calls (Mono's System.Management throws
// NotImplementedException for every query). It answers "SELECT ... FROM Win32_Process" with an
// optional "WHERE SessionId = N" from /proc: ProcessId, ExecutablePath (the /proc/<id>/exe link),
// SessionId (as Process.SessionId gives it) and the GetOwnerSid method (S-1-22-1-<uid>, the SID form
// for Unix users).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(@"^\s*select\s+.+?\s+from\s+Win32_Process(\s+where\s+SessionId\s*=\s*(?<session>\d+))?\s*$",
            RegexOptions.IgnoreCase);
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ObjectQuery query)
        {
            _query = query;
        }

        public IEnumerable Get()
        {
            var match = Query.Match(_query.QueryString);
            if (!match.Success)
                throw new NotSupportedException("Only Win32_Process queries are answered: " + _query.QueryString);
            var session = match.Groups["session"].Success ? uint.Parse(match.Groups["session"].Value) : (uint?)null;
            var found = new List<ManagementObject>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!uint.TryParse(Path.GetFileName(dir), out var id))
                    continue;
                var process = ManagementObject.FromProc(id);
                if (process != null && (session == null || (uint)process["SessionId"] == session))
                    found.Add(process);
            }
            return found;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private uint _ownerUid;

        internal static ManagementObject FromProc(uint id)
        {
            try
            {
                var process = new ManagementObject();
                process._properties["ProcessId"] = id;
                process._properties["ExecutablePath"] = ReadLink("/proc/" + id + "/exe");
                using (var p = Process.GetProcessById((int)id))
                    process._properties["SessionId"] = (uint)p.SessionId;
                var uidLine = File.ReadLines("/proc/" + id + "/status").First(l => l.StartsWith("Uid:"));
                process._ownerUid = uint.Parse(uidLine.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
                return process;
            }
            catch (Exception)
            {
                // The process ended while it was read.
                return null;
            }
        }

        public object this[string propertyName] => GetPropertyValue(propertyName);

        public object GetPropertyValue(string propertyName)
        {
            // An unknown name throws KeyNotFoundException here, where System.Management throws
            // ManagementException.
            return _properties[propertyName];
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwnerSid")
                throw new NotSupportedException("Win32_Process." + methodName);
            args[0] = "S-1-22-1-" + _ownerUid;
            return 0u;
        }

        public void Dispose()
        {
        }

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            var length = readlink(path, buffer, buffer.Length);
            return length <= 0 ? null : System.Text.Encoding.UTF8.GetString(buffer, 0, length);
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);
    }
}
