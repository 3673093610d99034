using System;
using System.Configuration;

namespace Communication
{
    public class CurrentConfiguration
    {
        /// <summary>
        /// Addresses that the Who-Is is sent to.
        /// </summary>
        public string[] BroadcastIPs;
    }

    public static class Configuration
    {
        static CurrentConfiguration current;

        /// <summary>
        /// The one current configuration, loaded from the program's settings on first use.
        /// </summary>
        public static CurrentConfiguration Current
        {
            get
            {
                if (current == null)
                {
                    string ips = ConfigurationManager.AppSettings["BroadcastIPs"] ?? "";
                    current = new CurrentConfiguration();
                    current.BroadcastIPs = ips.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                }
                return current;
            }
        }
    }
}
