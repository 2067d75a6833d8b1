// Stand-in for the maker's registration server, a licence server that can't be had here.
// It hosts the project's own contract over basic HTTP at the address in src/app.config ("RegServiceIPS"),
// prints each call with its arguments and runs until stopped. It registers no key: registerNew always refuses.
using System;
using System.ServiceModel;
using System.Threading;
using EnvironmentVariables;
using License.TELVOTRORegistrationService;

namespace RegistrationServer
{
    public class RegistrationService : IBGSRegistrationService
    {
        public const string REFUSED = "REFUSED";

        public string registerNew(string serialKey, string softwareID, string encryptedSoftwareHardwareID, string versionNr, bool isTrial)
        {
            Console.WriteLine("registerNew({0}, {1}, {2}, {3}, {4}) -> {5}", serialKey, softwareID, encryptedSoftwareHardwareID, versionNr, isTrial, REFUSED);
            return REFUSED;
        }

        public void setExpirationDate(string licenseKey, string softwareID, string date)
        {
            Console.WriteLine("setExpirationDate({0}, {1}, {2})", licenseKey, softwareID, date);
        }

        public static ServiceHost Start(string address)
        {
            var host = new ServiceHost(typeof(RegistrationService));
            host.AddServiceEndpoint(typeof(IBGSRegistrationService), new BasicHttpBinding(), address);
            host.Open();
            return host;
        }

        private static void Main()
        {
            string address = Util.getAvailableRegServiceIPS()[0];
            Start(address);
            Console.WriteLine("Registration server stand-in listening at " + address + " (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
