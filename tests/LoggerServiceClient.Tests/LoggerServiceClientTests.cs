using System.IO;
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
        const string ServiceKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\CdfCaptureService";
        readonly string _logFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Stores what the agent's setup stores and points the client at the given address.
        static LoggerServiceClient CreateClient(string logFolder, string token, string serviceUri)
        {
            Registry.SetValue(ServiceKey + @"\Vda", "LoggerServiceToken", token);
            Registry.SetValue(ServiceKey, "loggerServiceUri", serviceUri);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Versions\Obrotro Virtual Desktop Agent", "Obrotro Virtual Desktop Agent - x64", "7.15.0");
            return new LoggerServiceClient(logFolder, "*.etl", new TraceModule("Tests"));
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
            var closedUri = "http://127.0.0.1:" + FreePort();

            Assert.Equal("LOCAL", CreateClient(_logFolder, "LOCAL", closedUri).IsAuthorized());
            Assert.Null(CreateClient(_logFolder, "", closedUri).IsAuthorized());
        }

        [Fact]
        public void NotifyNewFileForUpload_WithoutFilesOrToken_ReturnsTrueAndKeepsFiles()
        {
            var closedUri = "http://127.0.0.1:" + FreePort();
            Assert.True(CreateClient(_logFolder, "LOCAL", closedUri).NotifyNewFileForUpload());

            var first = NewLogFile("a.etl");
            var second = NewLogFile("b.etl");
            Assert.True(CreateClient(_logFolder, "", closedUri).NotifyNewFileForUpload());
            Assert.True(File.Exists(first));
            Assert.True(File.Exists(second));
        }
    }
}
