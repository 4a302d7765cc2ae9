using DSPlatformClient.Controllers;
using DSPlatformClient.Models;
using DSPlatformClient.Models.Passport;
using TorreVan.Utils;
using TorreVan.Views;
using ESX3DExperience.grpc;
using System;
using System.Threading;
using System.Threading.Tasks;
using static ESX3DExperience.grpc.GetCurrentConnectionTypeResponse.Types;

namespace TorreVan.Controllers
{
    /// <summary>
    /// Class allowing to manage a passport AAS session.
    /// This class allows to generate the different tokens needed for 3DX platform (Password AAS class, required to connect to PP and EC web services)
    /// It allows to connect to the platform either "Automatically" by checking environment variables, or by asking the user to authenticate.
    /// </summary>
    public class PassportGlobalAuthenticationManager
    {
        private const string PASSPORT_PUBLIC_CLOUD_URL = "https://eu1-ds-iam.3dexperience.3ds.com";

        /// <summary>
        /// Returns information about the current platform connection used.
        /// Null until the connection has been done.
        /// </summary>
        public PlatformConnectionInfo? CurrentPlatformConnectionInfo { get; private set; } = null;
        public bool IsConnected { get; private set; } = false;

        private PassportApiClient? passportApiClient = null;
        private PassportApiClient? prodCloudPassportApiClient = null;
        private readonly object connectionLock = new object();
        private readonly object prodCloudConnectionLock = new object();

        /// <summary>
        /// AAS session service for all connection types.
        /// Darwin module call this and have to handle the current platform connection to know if the user has to authenticate or not.
        /// We can also check the platform connection type with <see cref="GetCurrentConnectionType"/> 
        /// </summary>
        /// <returns></returns>
        public PassportApiClient? GetPassportApiClient()
        {
            // One connection attempt at a time; concurrent callers wait, possibly for a user
            // login. A successful client is cached for the object's lifetime. A failed attempt
            // leaves it null, so the next call tries again and may prompt again.
            lock (connectionLock)
            {
                if (passportApiClient != null)
                {
                    return passportApiClient;
                }
                else
                {
                    PassportApiClient? apiClient;
                    // Environment variables take priority. If that connection fails, the result is
                    // null with no fallback to asking the user.
                    if (!PlatformConnectionInfo.AllConnectionInformationAvailableInEnvironmentVariable())
                    {
                        (apiClient, CurrentPlatformConnectionInfo) = ConnectByAskingUserLoginAndPassword();
                    }
                    else
                    {
                        (apiClient, CurrentPlatformConnectionInfo) = ConnectWithEnvironmentVariable();
                    }
                    passportApiClient = apiClient;
                    // IsConnected is set only when both the client and the info are present.
                    // GetCurrentConnectionType relies on this before dereferencing
                    // passportApiClient.
                    if (passportApiClient != null && CurrentPlatformConnectionInfo != null)
                    {
                        // Task periodically generating ticket to avoid cookie disconnection
                        KeepAlivePassportClient(TimeSpan.FromMinutes(30), passportApiClient).ConfigureAwait(false);
                        IsConnected = true;
                    }
                    return passportApiClient;
                }
            }
        }

        /// <summary>
        /// Passport AAS class for production public cloud
        /// Used for ECP.
        /// </summary>
        public PassportApiClient? GetProdPublicCloudPassportApiClient()
        {
            lock (prodCloudConnectionLock)
            {
                // Lock order is prodCloudConnectionLock, then connectionLock inside
                // GetPassportApiClient. Taking them in the reverse order elsewhere could deadlock.
                ConnectionType cloudType = GetCurrentConnectionType();
                // Unknown also means "not connected yet", so the main connection is made, possibly
                // by login, and shared instead of creating a separate client.
                if (cloudType == ConnectionType.PublicCloudProduction || cloudType == ConnectionType.Unknown)
                {
                    return GetPassportApiClient();
                }
                else if (prodCloudPassportApiClient != null)
                {
                    return prodCloudPassportApiClient;
                }
                else
                {
                    // Always logs in against the public cloud production settings. The returned
                    // connection info is discarded and does not replace
                    // CurrentPlatformConnectionInfo.
                    var (client, _) = ConnectByAskingUserLoginAndPassword();
                    prodCloudPassportApiClient = client;
                    if (prodCloudPassportApiClient != null)
                    {
                        // Task periodically generating ticket to avoid cookie disconnection
                        KeepAlivePassportClient(TimeSpan.FromMinutes(30), prodCloudPassportApiClient).ConfigureAwait(false);
                    }
                    return prodCloudPassportApiClient;
                }
            }
        }

        public ConnectionType GetCurrentConnectionType()
        {
            if (IsConnected && CurrentPlatformConnectionInfo != null && !string.IsNullOrEmpty(CurrentPlatformConnectionInfo?.PlatformTenant))
            {
                // Checked in order. The tenant is compared trimmed and case-insensitively, so "
                // OnPremise " is on-premise. Otherwise the Enovia service URL prefix decides
                // production versus Saas.
                if (CurrentPlatformConnectionInfo.PlatformTenant.ToLower().Trim() == "onpremise")
                {
                    return ConnectionType.EnoviaOnpremise;
                }
                else if (passportApiClient!.GetUrlForService(AbstractWebServiceClient.PlatformService.EnoviaServices).StartsWith(PASSPORT_PUBLIC_CLOUD_URL))
                {
                    return ConnectionType.PublicCloudProduction;
                }
                else
                {
                    return ConnectionType.Saas;
                }
            }
            else
            {
                return ConnectionType.Unknown;
            }
        }

        /// <summary>
        /// Task generating frequently the token to avoid 401 error 
        /// </summary>
        private async Task KeepAlivePassportClient(TimeSpan interval, PassportApiClient client)
        {
            while (true)
            {
                // The delay comes first, so the first refresh happens one interval after
                // connecting. The returned token is discarded; only the call matters.
                await Task.Delay(interval);
                // Run synchronous method in a new thread
                await Task.Run(() => client.GetTransientToken());
            }
        }

        /// <summary>
        /// Try to connect using the connection information stored in the environment variables.
        /// </summary>
        private static (PassportApiClient? client, PlatformConnectionInfo? platformConnectionInfo) ConnectWithEnvironmentVariable()
        {
            var platformConnectionInfo = PlatformConnectionInfo.CreateFromEnvironmentVariables();

            var apiClient = new PassportApiClient(platformConnectionInfo);
            GetTransientTokenResponse? transientTokenResponse = apiClient.GetTransientToken();
            // Success requires a non-empty access token and an empty error.
            if (transientTokenResponse == null || string.IsNullOrEmpty(transientTokenResponse.AccessToken) || !string.IsNullOrEmpty(transientTokenResponse.Error))
            {
                return (null, null);
            }
            else
            {
                return (apiClient, platformConnectionInfo);
            }
        }

        /// <summary>
        /// Open a new window in a separate thread allowing the user to authenticate on the platform (login + password)
        /// </summary>
        private static (PassportApiClient? client, PlatformConnectionInfo? platformConnectionInfo) ConnectByAskingUserLoginAndPassword()
        {
            // 3DX public cloud connection
            PlatformConnectionInfo platformConnectionInfo = new PlatformConnectionInfo
            {
                CompassServiceUrl = Properties.Settings.Default.CompassPublicCloudProdUrl,
                PlatformTenant = Properties.Settings.Default.PublicCloudProdTenant
            };

            var apiClient = new PassportApiClient(platformConnectionInfo);
            var serviceUrl = apiClient.GetUrlForService(AbstractWebServiceClient.PlatformService.EnoviaServices);
            var authenticationUrl = PassportApiClient.GetLoginPageUrlForExternalAuthentication(serviceUrl);

            // The calling thread blocks until the login window closes. Set is in finally, so an
            // exception in the window still releases the wait and yields an empty cookie.
            var resetEvent = new ManualResetEvent(false);

            // WPF windows need to be opened in a specific thread (STAThread that allows to use OLE)
            var authenticateThread = new Thread(() =>
            {
                try
                {
                    WindowsMessageFilter.Register();
                    var loginPage = new PassportLoginPage(authenticationUrl);
                    loginPage.ShowDialog();
                    platformConnectionInfo.CasTgcCookie = loginPage.CasTGC;
                }
                finally
                {
                    resetEvent.Set();
                    WindowsMessageFilter.Revoke();
                }
            });
            // The apartment state must be set before Start, or the WPF window cannot be created.
            authenticateThread.SetApartmentState(ApartmentState.STA);
            authenticateThread.Start();
            resetEvent.WaitOne();

            // A window closed without logging in leaves the cookie empty.
            if (string.IsNullOrEmpty(platformConnectionInfo.CasTgcCookie))
            {
                return (null, null);
            }
            else
            {
                // Rebuilt because the cookie was added to the info after the first client was
                // created.
                apiClient = new PassportApiClient(platformConnectionInfo);
                GetTransientTokenResponse? transientTokenResponse = apiClient.GetTransientToken();
                if (transientTokenResponse == null || string.IsNullOrEmpty(transientTokenResponse.AccessToken) || !string.IsNullOrEmpty(transientTokenResponse.Error))
                {
                    return (null, null);
                }
                else
                {
                    return (apiClient, platformConnectionInfo);
                }
            }
        }
    }
}
