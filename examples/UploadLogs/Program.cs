// Does the capture service's part, and no more: stores the token and the agent version where the library reads
// them (on a real agent its setup does that), then validates the token and uploads the log folder's files.
// Usage: mono UploadLogs.exe <log folder> <file spec> <token> <agent version>
using System;
using Microsoft.Win32;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Xaxd.CdfCapture.LoggerService.Client;

namespace UploadLogs
{
    static class Program
    {
        static int Main(string[] args)
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\CdfCaptureService\Vda", "LoggerServiceToken", args[2]);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Versions\Obrotro Virtual Desktop Agent", "Obrotro Virtual Desktop Agent - x64", args[3]);

            var client = new LoggerServiceClient(args[0], args[1], new TraceModule("UploadLogs"));
            var authorized = client.IsAuthorized();
            Console.WriteLine("IsAuthorized: {0}", authorized ?? "null (not authorized)");
            if (authorized == null)
            {
                return 1;
            }

            Console.WriteLine("NotifyNewFileForUpload: {0}", client.NotifyNewFileForUpload());
            return 0;
        }
    }
}
