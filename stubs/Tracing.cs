// Stand-in for Web API's tracing package (EnableSystemDiagnosticsTracing), which no registry here
// serves: it registers a trace writer that hands Web API's trace records to System.Diagnostics.Trace.
using System.Net.Http;
using System.Web.Http.Tracing;

namespace System.Web.Http
{
    public static class HttpConfigurationTracingExtensions
    {
        public static void EnableSystemDiagnosticsTracing(this HttpConfiguration configuration)
        {
            configuration.Services.Replace(typeof(ITraceWriter), new DiagnosticsTraceWriter());
        }
    }
}

namespace System.Web.Http.Tracing
{
    /// <summary>Writes each Web API trace record as one line to System.Diagnostics.Trace.</summary>
    public class DiagnosticsTraceWriter : ITraceWriter
    {
        public void Trace(HttpRequestMessage request, string category, TraceLevel level, Action<TraceRecord> traceAction)
        {
            var record = new TraceRecord(request, category, level);
            traceAction?.Invoke(record);
            Diagnostics.Trace.WriteLine(string.Format("{0:o} {1} {2} {3} {4}.{5} {6} {7}", record.Timestamp, record.Level,
                record.Kind, record.RequestId, record.Operator, record.Operation, record.Message, record.Exception), record.Category);
        }
    }
}
