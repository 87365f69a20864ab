/*
 * Runs a WQL select query in a default ManagementScope and returns the matching object collection
 * for the caller to enumerate.
 */
using System.Management;

namespace IxdeRio.Utils.LogCollector.Helper
{
    public class WmiHelper
    {
        public ManagementObjectCollection GetQueryResult(string query)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher())
            {
                searcher.Scope = new ManagementScope();
                searcher.Query = new SelectQuery { QueryString = query };

                return searcher.Get();
            }
        }

    }
}
