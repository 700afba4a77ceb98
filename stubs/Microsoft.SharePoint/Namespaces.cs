// Stand-in for the rest of the SharePoint server object model that the files import: trace log, timing scope, control and page.
using System;
using System.Diagnostics;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Administration
{
    public enum TraceSeverity
    {
        Monitorable,
        Unexpected
    }

    public enum EventSeverity
    {
        None,
        Error
    }

    public class SPDiagnosticsCategory
    {
        public SPDiagnosticsCategory(string name, TraceSeverity traceSeverity, EventSeverity eventSeverity)
        {
            // Both severities are dropped; the real category keeps them in its TraceSeverity and
            // EventSeverity properties.
            Name = name;
        }

        public string Name { get; }
    }

    // The trace log is standard error.
    public class SPDiagnosticsService
    {
        public static SPDiagnosticsService Local { get; } = new SPDiagnosticsService();

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            Console.Error.WriteLine("{0} {1} {2}: {3} {4}", id, category.Name, severity, output, string.Join(" ", data));
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public class SPMonitoredScope : IDisposable
    {
        private readonly string name;
        private readonly TraceSeverity traceLevel;
        private readonly Stopwatch watch = Stopwatch.StartNew();

        public SPMonitoredScope(string name, TraceSeverity traceLevel)
        {
            this.name = name;
            this.traceLevel = traceLevel;
        }

        public bool IsDeveloperDashboardEnabled => false;

        public void Dispose()
        {
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Monitoring", traceLevel, EventSeverity.None),
                traceLevel, name + ": " + watch.ElapsedMilliseconds + " ms");
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class SPControl
    {
        public static SPWeb GetContextWeb(HttpContext context)
        {
            return SPContext.For(context).Web;
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPartPage : System.Web.UI.Page
    {
    }
}
