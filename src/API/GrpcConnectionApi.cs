/*
 * Hosts a gRPC service on a local port that the OS chooses, and answers each call with connection
 * details or tokens read from the PassportGlobalAuthenticationManager in AddinContainer.
 * StartGRPCServer must succeed before any call can arrive. It then writes the bound port into a
 * process environment variable named by ENV_VAR_NAME_GRPC_PORT. Handlers build their responses
 * synchronously and return an empty string when the connection info or client is missing. Logs
 * show tokens only as "***" or "none".
 */
using DSPlatformClient.Controllers;
using DSPlatformClient.Models;
using DSPlatformClient.Models.Passport;
using TorreVan.Controllers;
using TorreVan.Utils;
using ElectricalAddinSDK.General;
using EwAPI;
using Grpc.Core;
using ESX3DExperience.grpc;
using NLog;
using System;
using System.Linq;
using System.Threading.Tasks;
using static ESX3DExperience.grpc.ESX3DExperienceConnectionAddinService;

namespace TorreVan.API
{
    /// <summary>
    /// GRPC Server Class allowing to communicate with the DSPlatformConnectionModule.
    /// </summary>
    public class GrpcConnectionApi : ESX3DExperienceConnectionAddinServiceBase, IDisposable
    {
        /// <summary>
        /// Constant representing the environment variables used by ESX to connect with the platform connection module.
        /// </summary>
        public const String ENV_VAR_NAME_GRPC_PORT = "GrpcConnectionApiPortNumber";

        /// <summary>
        /// Null until StartGRPCServer succeeds, and set back to null when starting fails, so a
        /// later call can try again.
        /// </summary>
        private Server? grpcServer;
        private bool disposedValue;

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Starts the GRPC server if not already started.
        /// </summary>
        /// <returns>True if GRPC is started. False if not.</returns>
        public bool StartGRPCServer()
        {
            // When the server is already running, the method returns true without creating a
            // second one.
            if (grpcServer == null)
            {
                try
                {
                    // start GRPC server
                    grpcServer = new Server
                    {
                        Services = { BindService(this) },
                        Ports = { new ServerPort("localhost", ServerPort.PickUnused, ServerCredentials.Insecure) },
                    };
                    // Binding happens here, so a port or bind failure is caught below and leaves
                    // the environment variable as it was.
                    grpcServer.Start();
                }
                catch (Exception e)
                {
                    // cannot start correctly the grpc server. Do not change the environment variables !
                    grpcServer = null;
                    AddinContainer.Get<Logger>().Debug(e, "Impossible to start the GRPC server");
                    return false;
                }


                // PickUnused asks the OS for any free port, and BoundPort holds the real number
                // only after Start. For example, a request for port 0 might bind 51234, and
                // "51234" is then published. The Process target makes the value visible to this
                // process and to children it starts later.
                Environment.SetEnvironmentVariable(ENV_VAR_NAME_GRPC_PORT, grpcServer.Ports.ElementAt(0).BoundPort.ToString(), EnvironmentVariableTarget.Process);
                AddinContainer.Get<Logger>().Info($"GRPC server started on port {grpcServer.Ports.ElementAt(0).BoundPort}");

                return true;
            }

            return true;
        }

        /// <summary>
        /// Function allowing to return the Compass URL depending on the platform connection.
        /// Called by DSPlatformconnectionModule
        /// </summary>
        public override Task<SimpleStringResponse> Get3DCompassUrl(Empty empty, ServerCallContext context)
        {
            // Gives an empty string until a connection has filled CurrentPlatformConnectionInfo.
            var result = new SimpleStringResponse
            {
                Data = AddinContainer.Get<PassportGlobalAuthenticationManager>()?.CurrentPlatformConnectionInfo?.CompassServiceUrl ?? ""
            };

            AddinContainer.Get<Logger>().Debug("Get3DCompassUrl: " + result.Data);
            return Task.FromResult(result);
        }

        /// <summary>
        /// Function allowing to return the 3DX Platform tenant depending on the platform connection.
        /// Called by DSPlatformconnectionModule
        /// </summary>
        public override Task<SimpleStringResponse> GetPlatformTenant(Empty empty, ServerCallContext context)
        {
            var result = new SimpleStringResponse
            {
                Data = AddinContainer.Get<PassportGlobalAuthenticationManager>().CurrentPlatformConnectionInfo?.PlatformTenant ?? ""
            };

            AddinContainer.Get<Logger>().Debug("GetPlatformTenant: " + result.Data);
            return Task.FromResult(result);
        }

        public override Task<SimpleStringResponse> GetTransientTokenForPassport(Empty empty, ServerCallContext context)
        {
            // On the first call, GetPassportApiClient may block while it connects from environment
            // variables or waits for the user to finish the login window; an empty string means no
            // token was obtained.
            var result = new SimpleStringResponse
            {
                Data = AddinContainer.Get<PassportGlobalAuthenticationManager>().GetPassportApiClient()?.GetTransientToken(AbstractWebServiceClient.PlatformService.EnoviaServices)?.AccessToken ?? ""
            };

            if (result.Data == "")
            {
                // The error code returned by the string lookup is discarded; only the localized
                // message is logged.
                var message = AddinContainer.Get<EwAPIX>()?.loadUiCommonString(EwUiCommonResourceText.k_EW_STR_ESD_CANNOT_CONNECT_TO_PLATFORM, out EwErrorCode unused);
                AddinContainer.Get<Logger>().Error(message);
            }

            AddinContainer.Get<Logger>().Debug("Generated transient token for passport: " + (result.Data == "" ? "none" : "***"));
            return Task.FromResult(result);
        }

        public override Task<SimpleStringResponse> GetEcpServiceTicket(GetEcpServiceTicketRequest getEcpServiceTicketRequest, ServerCallContext context)
        {
            // For a production public cloud connection or an unknown type, the manager reuses the
            // main client; otherwise it may open a separate login window before it asks for a
            // ticket for EcpUrl.
            var result = new SimpleStringResponse
            {
                Data = AddinContainer.Get<PassportGlobalAuthenticationManager>().GetProdPublicCloudPassportApiClient()?.GetServiceTicketNotDefinedService(getEcpServiceTicketRequest.EcpUrl) ?? ""
            };

            AddinContainer.Get<Logger>().Debug("Generated ECP service ticket: " + (result.Data == "" ? "none" : "***"));
            return Task.FromResult(result);
        }

        public override Task<GetCurrentConnectionTypeResponse> GetCurrentConnectionType(Empty empty, ServerCallContext context)
        {
            // Reports Unknown until a connection has completed with a non-empty tenant.
            var result = new GetCurrentConnectionTypeResponse
            {
                ConnectionType = AddinContainer.Get<PassportGlobalAuthenticationManager>().GetCurrentConnectionType()
            };
            
            AddinContainer.Get<Logger>().Debug($"Current connection: {result.ConnectionType}");
            return Task.FromResult(result);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first one.
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (grpcServer != null)
                    {
                        // Wait blocks the disposing thread until the shutdown finishes.
                        grpcServer.ShutdownAsync().Wait();
                    }
                }

                disposedValue = true;
            }
        }
    }
}
