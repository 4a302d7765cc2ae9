/*
 * Starts the add-in the way its host would, then calls the add-in's gRPC server over a local
 * channel and prints what each platform connection call returns. The host API is registered before
 * Load. The server port is read from an environment variable only after Load returns.
 */
using ElectricalAddinSDK.General;
using ESX3DExperience.grpc;
using EwAPI;
using Grpc.Core;
using NLog;
using System;
using TorreVan;
using static ESX3DExperience.grpc.ESX3DExperienceConnectionAddinService;

namespace TorreVan.Example
{
    /// <summary>
    /// Plays the host, which loads the add-in, and the host's platform connection module, which calls its gRPC server.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteToConsole());
            AddinContainer.Register(new EwAPIX());

            using var addin = new ConnectionAddin();
            addin.Load();

            // int.Parse throws if GrpcConnectionApiPortNumber is unset, so Load must have run
            // first; the channel is plain-text localhost.
            var channel = new Channel("localhost", int.Parse(Environment.GetEnvironmentVariable("GrpcConnectionApiPortNumber")), ChannelCredentials.Insecure);
            var client = new ESX3DExperienceConnectionAddinServiceClient(channel);
            // The type is printed before and after the token request, since the tests show Unknown
            // until that request connects.
            Console.WriteLine("Connection type: " + client.GetCurrentConnectionType(new Empty()).ConnectionType);
            Console.WriteLine("Transient token: " + client.GetTransientTokenForPassport(new Empty()).Data);
            Console.WriteLine("Compass URL: " + client.Get3DCompassUrl(new Empty()).Data);
            Console.WriteLine("Tenant: " + client.GetPlatformTenant(new Empty()).Data);
            Console.WriteLine("Connection type: " + client.GetCurrentConnectionType(new Empty()).ConnectionType);
            // The first argument, when given, is the ECP URL to ask a service ticket for.
            if (args.Length > 0)
            {
                Console.WriteLine("ECP service ticket: " + client.GetEcpServiceTicket(new GetEcpServiceTicketRequest { EcpUrl = args[0] }).Data);
            }
            // The channel is shut down here, before the using declaration disposes the add-in and
            // its server at the end of Main.
            channel.ShutdownAsync().Wait();
        }
    }
}
