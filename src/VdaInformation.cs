/*
 * Holds the agent version and this computer's SID for each log upload, using empty strings when
 * either is unavailable. The SID is looked up through an AD support provider on first read and
 * cached; CompareExchange keeps the first stored value when reads race, and a null provider leaves
 * it null so the next read tries again.
 */
using System.Security.Principal;
using System.Threading;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Xaxd.CdfCapture.ADSupport;

namespace Obrotro.Xaxd.CdfCapture.LoggerService.Client
{
    internal sealed class VdaInformation
    {
        readonly TraceModule Log;

        public VdaInformation(string vdaVersion, TraceModule logger)
        {
            Log = logger;
            // A missing registry value, like a missing SID, is sent as an empty string.
            VdaVersion = vdaVersion ?? string.Empty;
            // Evaluated once here, so VdaSid stays empty for this instance even if a later
            // ComputerSid read succeeds.
            VdaSid = ComputerSid ?? string.Empty;
        }

        public string VdaSid { get; }
        public string VdaVersion { get; }

        string _computerSid;
        public string ComputerSid
        {
            get
            {
                if (_computerSid == null)
                {
                    using var adSupportProvider = ADSupport.ADSupport.CreateProvider(Log);

                    if (adSupportProvider != null)
                    {
                        Interlocked.CompareExchange(ref _computerSid, adSupportProvider.FindThisComputerSid().ToString(), null);
                        Log.TraceInformation("Computer SID from AD: {0}", _computerSid);
                    }
                }

                Log.TraceInformation("Returning computer sid in vdainformation {0}", _computerSid);
                return _computerSid;
            }
            private set => Interlocked.Exchange(ref _computerSid, value);
        }
    }
}
