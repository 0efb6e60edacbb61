// Stand-in for the capture service's ADSupport library and the Active Directory domain it asks. No domain runs
// here, so the directory knows one computer, this one: its account SID is the app setting ADSupport.ComputerSid.
// Without that setting no provider can be created, as on a computer outside a domain.
using System;
using System.Configuration;
using System.Security.Principal;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Xaxd.CdfCapture.ADSupport
{
    public static class ADSupport
    {
        public static ADSupportProvider CreateProvider(TraceModule log)
        {
            var computerSid = ConfigurationManager.AppSettings["ADSupport.ComputerSid"];
            if (string.IsNullOrEmpty(computerSid))
            {
                log.TraceWarning("No AD provider: this computer is not in a domain (ADSupport.ComputerSid is not set)");
                return null;
            }

            return new ADSupportProvider(new SecurityIdentifier(computerSid));
        }
    }

    public sealed class ADSupportProvider : IDisposable
    {
        readonly SecurityIdentifier _computerSid;

        internal ADSupportProvider(SecurityIdentifier computerSid)
        {
            _computerSid = computerSid;
        }

        public SecurityIdentifier FindThisComputerSid() => _computerSid;

        public void Dispose()
        {
        }
    }
}
