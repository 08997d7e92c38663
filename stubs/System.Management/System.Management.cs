// Stand-in for the WMI service (System.Management), which Mono does not implement. Only what
// RegelSetupServer calls: "SELECT * FROM Win32_UserAccount", answered from this machine's
// /etc/passwd (accounts with a login shell and a uid of 1000 or more).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            if (!string.Equals(_query.Trim(), "SELECT * FROM Win32_UserAccount", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only Win32_UserAccount is answered here: " + _query);

            // LocalAccount, Disabled, Lockout and SIDType are fixed here for every account,
            // whereas WMI reports each from the account itself, so a disabled or locked-out
            // account still looks usable in this stub.
            var accounts = File.ReadAllLines("/etc/passwd")
                .Select(line => line.Split(':'))
                .Where(f => f.Length >= 7 && int.TryParse(f[2], out var uid) && uid >= 1000 && _isLoginShell(f[6]))
                .Select(f => new ManagementObject(new Dictionary<string, object>
                {
                    ["Name"] = f[0],
                    ["LocalAccount"] = true,
                    ["Disabled"] = false,
                    ["Lockout"] = false,
                    ["SIDType"] = 1,
                }));
            return new ManagementObjectCollection(accounts.ToList());
        }

        private static bool _isLoginShell(string shell)
        {
            return shell != "" && !shell.EndsWith("nologin") && !shell.EndsWith("false");
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly IDictionary<string, object> _properties;

        internal ManagementObject(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];
    }
}
