using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Obrotro.Diagnostics.Tracing;
using Xunit;

// The client reads and writes process-wide registry values, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.Xaxd.CdfCapture.LoggerService.Client.Tests
{
    public class LoggerServiceClientTests
    {
        /// <summary>
        /// CreateClient writes the token under this key's Vda subkey and the service address as
        /// loggerServiceUri on the key itself.
        /// </summary>
        const string ServiceKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\CdfCaptureService";
        /// <summary>
        /// The vdaSid that every upload in the upload test must carry, so the client has to report
        /// exactly this computer SID.
        /// </summary>
        const string AppConfigSid = "S-1-5-21-1004336348-1177238915-682003330-1105";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with empty folders of its
        /// own.
        /// </summary>
        readonly string _logFolder = NewFolder();
        readonly string _receivedFolder = NewFolder();

        static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        // An address on this machine where nothing listens until a test starts the stand-in there.
        static string FreeLocalUri()
        {
            // Port 0 makes the OS pick an unused port. The listener is stopped right away, so the
            // port is free again when a test uses it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        // Stores what the agent's setup stores, or no agent version when it is null, and points the client at the
        // given address.
        LoggerServiceClient CreateClient(string token, string serviceUri, string vdaVersion = "7.15.0")
        {
            // Registry.SetValue creates the key path if it is missing.
            Registry.SetValue(ServiceKey + @"\Vda", "LoggerServiceToken", token);
            Registry.SetValue(ServiceKey, "loggerServiceUri", serviceUri);
            using (var versions = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\Versions\Obrotro Virtual Desktop Agent"))
            {
                if (vdaVersion == null)
                {
                    // The false argument makes deleting an absent value a no-op, so a null version
                    // works whether or not a value was stored before.
                    versions.DeleteValue("Obrotro Virtual Desktop Agent - x64", false);
                }
                else
                {
                    versions.SetValue("Obrotro Virtual Desktop Agent - x64", vdaVersion);
                }
            }
            // Only *.etl files are in scope, which is why other.txt must survive the upload test.
            return new LoggerServiceClient(_logFolder, "*.etl", new TraceModule("Tests"));
        }

        Stubs.LoggerService StartService(out string serviceUri)
        {
            serviceUri = FreeLocalUri();
            // HttpListener prefixes must end in "/", while the returned serviceUri has no trailing
            // slash.
            return new Stubs.LoggerService(serviceUri + "/", _receivedFolder, new[] { "accepted-token" });
        }

        string NewLogFile(string name)
        {
            var path = Path.Combine(_logFolder, name);
            File.WriteAllText(path, "trace " + name);
            return path;
        }

        [Fact]
        public void IsAuthorized_WithoutService_ReturnsLocalTokenAsIsAndNullWithoutToken()
        {
            var closedUri = FreeLocalUri();

            // "LOCAL" is expected back unchanged even though no service answers. An empty token is
            // expected to give null.
            Assert.Equal("LOCAL", CreateClient("LOCAL", closedUri).IsAuthorized());
            Assert.Null(CreateClient("", closedUri).IsAuthorized());
        }

        [Fact]
        public void NotifyNewFileForUpload_WithoutFilesOrToken_ReturnsTrueAndKeepsFiles()
        {
            var closedUri = FreeLocalUri();
            // With an empty folder there is nothing to send, and the result is still true.
            Assert.True(CreateClient("LOCAL", closedUri).NotifyNewFileForUpload());

            var first = NewLogFile("a.etl");
            var second = NewLogFile("b.etl");
            // With an empty token both files must stay, yet the call is expected to report true.
            Assert.True(CreateClient("", closedUri).NotifyNewFileForUpload());
            Assert.True(File.Exists(first));
            Assert.True(File.Exists(second));
        }

        [Fact]
        public void IsAuthorized_ThroughService_ReturnsBodyForAcceptedTokenAndBlanksUnknownToken()
        {
            using var service = StartService(out var serviceUri);

            Assert.Equal("accepted-token", CreateClient("accepted-token", serviceUri).IsAuthorized());
            Assert.Null(CreateClient("unknown-token", serviceUri).IsAuthorized());
            // After the unknown token is refused, the stored token is expected to be blanked.
            Assert.Equal("", LoggerServiceClient.ReadToken());
        }

        [Fact]
        public void NotifyNewFileForUpload_UploadsMatchingFilesOldestFirstAndDeletesThem()
        {
            using var service = StartService(out var serviceUri);
            var older = NewLogFile("older.etl");
            // "a-newer.etl" sorts before "older.etl" by name. Setting older's write time an hour
            // back therefore proves the order at 337 follows write time, not name.
            File.SetLastWriteTime(older, DateTime.Now.AddHours(-1));
            var newer = NewLogFile("a-newer.etl");
            var other = NewLogFile("other.txt");

            Assert.True(CreateClient("accepted-token", serviceUri).NotifyNewFileForUpload());

            Assert.Equal(new[] { ("older.etl", "7.15.0", AppConfigSid), ("a-newer.etl", "7.15.0", AppConfigSid) },
                service.Uploads.Select(u => (u.FileName, u.VdaVersion, u.VdaSid)));
            // NewLogFile wrote "trace " plus the name, so this checks that the whole content
            // arrived.
            Assert.Equal("trace older.etl", File.ReadAllText(Path.Combine(_receivedFolder, "older.etl")));
            Assert.False(File.Exists(older));
            Assert.False(File.Exists(newer));
            Assert.True(File.Exists(other));

            // Without the agent version in the registry the file still goes up, with an empty version.
            var unversioned = NewLogFile("unversioned.etl");
            // A null version removes the registry value before the client is built.
            Assert.True(CreateClient("accepted-token", serviceUri, vdaVersion: null).NotifyNewFileForUpload());
            Assert.Equal(("unversioned.etl", ""), (service.Uploads.Last().FileName, service.Uploads.Last().VdaVersion));
            Assert.False(File.Exists(unversioned));
        }

        [Fact]
        public void NotifyNewFileForUpload_RefusedOnLastTry_BlanksTokenAndKeepsFile()
        {
            using var service = StartService(out var serviceUri);
            var file = NewLogFile("a.etl");

            Assert.False(CreateClient("refused-token", serviceUri).NotifyNewFileForUpload());
            Assert.Equal("", LoggerServiceClient.ReadToken());
            Assert.True(File.Exists(file));
            Assert.Empty(service.Uploads);
        }

        [Fact]
        public void NotifyNewFileForUpload_NoServiceOnLastTry_BlanksTokenAndKeepsFile()
        {
            var file = NewLogFile("a.etl");

            // Nothing listens at this fresh address, so every upload attempt fails to connect.
            Assert.False(CreateClient("accepted-token", FreeLocalUri()).NotifyNewFileForUpload());
            Assert.Equal("", LoggerServiceClient.ReadToken());
            Assert.True(File.Exists(file));
        }
    }
}
