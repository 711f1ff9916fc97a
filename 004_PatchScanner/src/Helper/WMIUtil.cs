using System.Collections.Generic;
using System.Management;

namespace PatchScanner.Helper
{
    public static class WMIUtil
    {
        public static List<ManagementObject> RunQuery(string query)
        {
            return RunQuery(null, query);
        }

        /// <summary>
        /// Runs a WQL query in the namespace given, or in root\cimv2 when it is null or empty.
        /// </summary>
        public static List<ManagementObject> RunQuery(string ns, string query)
        {
            var result = new List<ManagementObject>();
            using (var searcher = string.IsNullOrEmpty(ns) ? new ManagementObjectSearcher(query) : new ManagementObjectSearcher(ns, query))
            {
                foreach (ManagementObject mo in searcher.Get())
                    result.Add(mo);
            }
            return result;
        }
    }
}
