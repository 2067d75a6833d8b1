/*
 * Declares the WCF contract for registering a serial key and for sending a licence's expiration
 * date, plus a client that forwards each call unchanged over a channel built from an endpoint
 * configuration name and a remote address.
 */
using System.ServiceModel;

namespace License.TELVOTRORegistrationService
{
    [ServiceContract]
    public interface IBGSRegistrationService
    {
        [OperationContract]
        string registerNew(string serialKey, string softwareID, string encryptedSoftwareHardwareID, string versionNr, bool isTrial);

        [OperationContract]
        void setExpirationDate(string licenseKey, string softwareID, string date);
    }

    public class TELVOTRORegistrationServiceClient : ClientBase<IBGSRegistrationService>, IBGSRegistrationService
    {
        /// <summary>
        /// The name must match a client endpoint in the application's configuration; remoteAddress
        /// replaces that endpoint's address.
        /// </summary>
        public TELVOTRORegistrationServiceClient(string endpointConfigurationName, string remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public string registerNew(string serialKey, string softwareID, string encryptedSoftwareHardwareID, string versionNr, bool isTrial)
        {
            return Channel.registerNew(serialKey, softwareID, encryptedSoftwareHardwareID, versionNr, isTrial);
        }

        public void setExpirationDate(string licenseKey, string softwareID, string date)
        {
            // The operation is not marked one-way, so this waits for the service's reply before
            // returning.
            Channel.setExpirationDate(licenseKey, softwareID, date);
        }
    }
}
