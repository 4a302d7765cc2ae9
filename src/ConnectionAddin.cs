using ElectricalAddinSDK.General;
using NLog;
using System;
using TorreVan.API;
using TorreVan.Controllers;

namespace TorreVan
{
    /// <summary>
    /// Start class of the add-in, called by the host when it loads and unloads the add-in.
    /// </summary>
    public class ConnectionAddin : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private GrpcConnectionApi? grpcConnectionApi;

        /// <summary>
        /// Registers the add-in's logger and authentication manager in the host and starts the GRPC server.
        /// </summary>
        /// <returns>True if GRPC is started. False if not.</returns>
        public bool Load()
        {
            AddinContainer.Register(logger);
            AddinContainer.Register(new PassportGlobalAuthenticationManager());
            grpcConnectionApi = new GrpcConnectionApi();
            return grpcConnectionApi.StartGRPCServer();
        }

        public void Dispose()
        {
            grpcConnectionApi?.Dispose();
        }
    }
}
