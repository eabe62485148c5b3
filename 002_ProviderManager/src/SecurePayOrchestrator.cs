using System;
using System.Configuration;
using System.Net.NetworkInformation;
using log4net.Config;

namespace ProviderManager
{
    /// <summary>
    /// Starts both provisioners against the backend and prints, for each line read from standard
    /// input, whether the applet and SGX are provisioned.
    /// </summary>
    internal static class SecurePayOrchestrator
    {
        public static bool IsNetworkAlive()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public static void Main(string[] args)
        {
            XmlConfigurator.Configure();

            var endpoint = ConfigurationManager.AppSettings["BackendEndpoint"];

            var appletProvisioner = new AppletProvisioner(endpoint);
            var sgxProvisioner = new SgxProvisioner(endpoint);
            sgxProvisioner.StartSgxProvisioningAsync();

            while (Console.ReadLine() != null)
            {
                Console.WriteLine("Status: applet provisioned {0}, SGX provisioned {1}", appletProvisioner.AppletBlob != null, sgxProvisioner.IsProvisioned());
            }
        }
    }
}
