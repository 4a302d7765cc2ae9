/*
 * Tests that drive the add-in through its gRPC interface. LoadedAddin writes the platform
 * connection into environment variables, loads the add-in, and opens a client channel on the port
 * read afterwards. Disposing it closes the channel, then the add-in. The environment, the
 * AddinContainer and the in-memory log are process-wide, so parallel runs are turned off for the
 * assembly. The tests cover the server's lifetime, transient tokens, concurrent first requests,
 * the connection values, the connection type and ECP tickets.
 */
using DSPlatformClient.Controllers;
using ElectricalAddinSDK.General;
using ESX3DExperience.grpc;
using EwAPI;
using Grpc.Core;
using NLog;
using NLog.Targets;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using TorreVan;
using TorreVan.Controllers;
using Xunit;
using static ESX3DExperience.grpc.ESX3DExperienceConnectionAddinService;
using static ESX3DExperience.grpc.GetCurrentConnectionTypeResponse.Types;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorreVan.Tests
{
    /// <summary>
    /// The add-in loaded as the host loads it, with the platform connection in the environment variables, and a gRPC client to it.
    /// </summary>
    internal sealed class LoadedAddin : IDisposable
    {
        /// <summary>
        /// Shared by every test, so a test that checks log lines clears it first.
        /// </summary>
        public static readonly MemoryTarget Log = new MemoryTarget();

        private readonly ConnectionAddin addin = new ConnectionAddin();
        private readonly Channel channel;

        /// <summary>
        /// Runs once before the first LoadedAddin, so every load finds the log target and the host
        /// API in place.
        /// </summary>
        static LoadedAddin()
        {
            LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteTo(Log));
            AddinContainer.Register(new EwAPIX());
        }

        public LoadedAddin(string compassUrl, string tenant, string cookie)
        {
            // The variables are set before Load, and these are the names
            // PlatformConnectionInfo.CreateFromEnvironmentVariables reads.
            Environment.SetEnvironmentVariable("PlatformCompassServiceUrl", compassUrl);
            Environment.SetEnvironmentVariable("PlatformTenant", tenant);
            Environment.SetEnvironmentVariable("PlatformCasTgcCookie", cookie);
            Assert.True(addin.Load());
            channel = new Channel("localhost", int.Parse(Environment.GetEnvironmentVariable("GrpcConnectionApiPortNumber")), ChannelCredentials.Insecure);
            Client = new ESX3DExperienceConnectionAddinServiceClient(channel);
        }

        public ESX3DExperienceConnectionAddinServiceClient Client { get; }

        /// <summary>
        /// The channel closes before the add-in's server is disposed.
        /// </summary>
        public void Dispose()
        {
            channel.ShutdownAsync().Wait();
            addin.Dispose();
        }
    }

    public class AddinTests
    {
        /// <summary>
        /// Reads the manager's private constant by reflection, so the public-cloud test case uses
        /// the same URL the add-in classifies.
        /// </summary>
        private static readonly string PublicCloudUrl = (string)typeof(PassportGlobalAuthenticationManager).GetField("PASSPORT_PUBLIC_CLOUD_URL", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void LoadServesOnThePublishedPortUntilDisposed()
        {
            int port;
            using (var loaded = new LoadedAddin("https://compass.test/enovia", "tenant", "TGC-1"))
            {
                port = int.Parse(Environment.GetEnvironmentVariable("GrpcConnectionApiPortNumber"));
                // Before any token request the connection type is Unknown.
                Assert.Equal(ConnectionType.Unknown, loaded.Client.GetCurrentConnectionType(new Empty()).ConnectionType);
            }

            var channel = new Channel("localhost", port, ChannelCredentials.Insecure);
            var client = new ESX3DExperienceConnectionAddinServiceClient(channel);
            // Once disposed, nothing answers on the old port; the 5-second deadline bounds the
            // failing call so it cannot hang the test.
            Assert.Throws<RpcException>(() => client.GetCurrentConnectionType(new Empty(), deadline: DateTime.UtcNow.AddSeconds(5)));
            channel.ShutdownAsync().Wait();
        }

        [Theory]
        [InlineData("TGC-accepted", true)]
        [InlineData("refused", false)]
        public void TransientTokenOnlyForAnAcceptedCookie(string cookie, bool accepted)
        {
            // Earlier tests leave lines in the shared log, and they would make the refused case
            // look logged.
            LoadedAddin.Log.Logs.Clear();
            using var loaded = new LoadedAddin("https://compass.test/enovia", "tenant", cookie);

            var token = loaded.Client.GetTransientTokenForPassport(new Empty()).Data;

            // An accepted cookie starts with "TGC-". "refused" does not, so the token comes back
            // empty and the host's cannot-connect text is logged.
            Assert.Equal(accepted, token != "");
            var cannotConnect = new EwAPIX().loadUiCommonString(EwUiCommonResourceText.k_EW_STR_ESD_CANNOT_CONNECT_TO_PLATFORM, out _);
            Assert.Equal(!accepted, LoadedAddin.Log.Logs.Any(line => line.Contains(cannotConnect)));
        }

        [Fact]
        public void ConcurrentFirstRequestsShareOneConnection()
        {
            using var loaded = new LoadedAddin("https://compass.test/enovia", "tenant", "TGC-1");
            // 300 rounds with a fresh manager each give the first-request race many chances. The
            // barrier releases all four threads together. A single distinct result means they got
            // one client.
            for (int round = 0; round < 300; round++)
            {
                var manager = new PassportGlobalAuthenticationManager();
                var clients = new PassportApiClient?[4];
                var start = new Barrier(clients.Length);
                var requests = Enumerable.Range(0, clients.Length).Select(i => new Thread(() => { start.SignalAndWait(); clients[i] = manager.GetPassportApiClient(); })).ToList();
                requests.ForEach(request => request.Start());
                requests.ForEach(request => request.Join());

                Assert.Single(clients.Distinct());
            }
        }

        [Fact]
        public void CompassUrlAndTenantAreTheConnectionsOnceConnected()
        {
            using var loaded = new LoadedAddin("https://compass.test/enovia", "tenant", "TGC-1");
            // Compass URL and tenant answer empty strings until a connection is made.
            Assert.Equal("", loaded.Client.Get3DCompassUrl(new Empty()).Data);
            Assert.Equal("", loaded.Client.GetPlatformTenant(new Empty()).Data);

            // The transient token request is what connects.
            loaded.Client.GetTransientTokenForPassport(new Empty());

            Assert.Equal("https://compass.test/enovia", loaded.Client.Get3DCompassUrl(new Empty()).Data);
            Assert.Equal("tenant", loaded.Client.GetPlatformTenant(new Empty()).Data);
        }

        [Theory]
        [InlineData("https://compass.test/enovia", "tenant", false, ConnectionType.Unknown)]
        [InlineData("https://compass.test/enovia", " OnPremise ", true, ConnectionType.EnoviaOnpremise)]
        [InlineData("PUBLIC_CLOUD/enovia", "tenant", true, ConnectionType.PublicCloudProduction)]
        [InlineData("https://compass.test/enovia", "tenant", true, ConnectionType.Saas)]
        public void ConnectionTypeFollowsTheConnection(string compassUrl, string tenant, bool connect, ConnectionType expected)
        {
            // InlineData needs constants, so the placeholder is swapped for the reflected URL
            // here.
            using var loaded = new LoadedAddin(compassUrl.Replace("PUBLIC_CLOUD", PublicCloudUrl), tenant, "TGC-1");
            if (connect)
            {
                loaded.Client.GetTransientTokenForPassport(new Empty());
            }

            Assert.Equal(expected, loaded.Client.GetCurrentConnectionType(new Empty()).ConnectionType);
        }

        [Fact]
        public void EcpServiceTicketOnPublicCloudProduction()
        {
            using var loaded = new LoadedAddin(PublicCloudUrl + "/enovia", "tenant", "TGC-1");

            var ticket = loaded.Client.GetEcpServiceTicket(new GetEcpServiceTicketRequest { EcpUrl = "https://ecp.test/service" }).Data;

            // An accepted cookie yields a ticket prefixed "ST-".
            Assert.StartsWith("ST-", ticket);
        }
    }
}
