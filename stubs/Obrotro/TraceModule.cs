// Stand-in for the maker's tracing library: a small working replacement that writes each message, with its
// level, to a System.Diagnostics TraceSource named after the module, so that any configured listener shows it.
using System.Diagnostics;

namespace Obrotro.Diagnostics.Tracing
{
    public sealed class TraceModule
    {
        readonly TraceSource _source;

        public TraceModule(string name)
        {
            _source = new TraceSource(name, SourceLevels.All);
        }

        public void TraceInformation(string format, params object[] args) => _source.TraceEvent(TraceEventType.Information, 0, format, args);

        public void TraceWarning(string format, params object[] args) => _source.TraceEvent(TraceEventType.Warning, 0, format, args);

        public void TraceError(string format, params object[] args) => _source.TraceEvent(TraceEventType.Error, 0, format, args);
    }
}
