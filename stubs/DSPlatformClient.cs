// Stand-in of the platform client library: its sign-in (passport) service and service directory, with no network.
using DSPlatformClient.Models;
using DSPlatformClient.Models.Passport;
using System;

namespace DSPlatformClient.Models
{
    /// <summary>
    /// Connection information of a platform.
    /// </summary>
    public class PlatformConnectionInfo
    {
        public string CompassServiceUrl { get; set; }
        public string PlatformTenant { get; set; }
        public string CasTgcCookie { get; set; }

        /// <summary>
        /// True when the environment variables hold the compass URL, the tenant and the CASTGC cookie.
        /// </summary>
        public static bool AllConnectionInformationAvailableInEnvironmentVariable()
        {
            var info = CreateFromEnvironmentVariables();
            return !string.IsNullOrEmpty(info.CompassServiceUrl) && !string.IsNullOrEmpty(info.PlatformTenant) && !string.IsNullOrEmpty(info.CasTgcCookie);
        }

        /// <summary>
        /// Reads the connection information from the environment variables.
        /// </summary>
        public static PlatformConnectionInfo CreateFromEnvironmentVariables()
        {
            return new PlatformConnectionInfo
            {
                CompassServiceUrl = Environment.GetEnvironmentVariable("PlatformCompassServiceUrl"),
                PlatformTenant = Environment.GetEnvironmentVariable("PlatformTenant"),
                CasTgcCookie = Environment.GetEnvironmentVariable("PlatformCasTgcCookie")
            };
        }
    }
}

namespace DSPlatformClient.Models.Passport
{
    /// <summary>
    /// Answer of the passport to a transient token request.
    /// </summary>
    public class GetTransientTokenResponse
    {
        public string AccessToken { get; set; }
        public string Error { get; set; }
    }
}

namespace DSPlatformClient.Controllers
{
    /// <summary>
    /// Client of a platform's web services.
    /// </summary>
    public abstract class AbstractWebServiceClient
    {
        public enum PlatformService
        {
            EnoviaServices
        }

        protected PlatformConnectionInfo ConnectionInfo { get; }

        protected AbstractWebServiceClient(PlatformConnectionInfo connectionInfo)
        {
            ConnectionInfo = connectionInfo;
        }

        /// <summary>
        /// Returns the URL of a platform service: the stand-in platform serves them all at the compass URL.
        /// </summary>
        public string GetUrlForService(PlatformService service)
        {
            return ConnectionInfo.CompassServiceUrl;
        }
    }

    /// <summary>
    /// Client of the passport (sign-in) service, authenticated by the CASTGC cookie.
    /// </summary>
    public class PassportApiClient : AbstractWebServiceClient
    {
        public PassportApiClient(PlatformConnectionInfo connectionInfo) : base(connectionInfo)
        {
        }

        private bool IsCookieAccepted => ConnectionInfo.CasTgcCookie?.StartsWith("TGC-") == true;

        /// <summary>
        /// Asks a new transient token for a service.
        /// </summary>
        public GetTransientTokenResponse GetTransientToken(PlatformService service = PlatformService.EnoviaServices)
        {
            return IsCookieAccepted
                ? new GetTransientTokenResponse { AccessToken = Guid.NewGuid().ToString("N") }
                : new GetTransientTokenResponse { Error = "CASTGC cookie refused" };
        }

        /// <summary>
        /// Asks a service ticket for a service that the platform doesn't know. Null when the cookie is refused.
        /// </summary>
        public string GetServiceTicketNotDefinedService(string serviceUrl)
        {
            return IsCookieAccepted ? "ST-" + Guid.NewGuid().ToString("N") : null;
        }

        /// <summary>
        /// Returns the passport login page on the service's host, which leads back to the service.
        /// </summary>
        public static string GetLoginPageUrlForExternalAuthentication(string serviceUrl)
        {
            var uri = new Uri(serviceUrl);
            return $"{uri.Scheme}://{uri.Authority}/3DPassport/login?service={Uri.EscapeDataString(serviceUrl)}";
        }
    }
}
