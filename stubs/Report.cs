// Stand-in for the report engine, a renderer that can't be had here. It has only the members that the
// service calls. It validates no licence: Report.Init() and every report or call that is given a
// licence refuse with LicenseException. A report writes its template back unchanged as its output.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using net.obteren.api.csharp.errorhandling;
using net.obteren.util;
using net.obteren.xmlreport;
using WindwardInterfaces.net.windward.api.csharp;

namespace net.obteren.api.csharp
{
    /// <summary>
    /// A report: reads its template and writes the template's bytes unchanged to its output.
    /// </summary>
    public abstract class Report : IDisposable
    {
        public enum HYPHENATION { NONE, TEMPLATE, FORCE_ON }

        public enum COPY_METADATA { NEVER, ALWAYS, UNLESS_TEMPLATE_MISSING_DATA }

        public enum TEMPLATE_TYPE { AUTO, DOCX, XLSX, PPTX }

        /// <summary>How errors in the template are tracked; the service casts its number to it.</summary>
        public enum ERROR_HANDLING { }

        private readonly Stream template;
        private readonly Stream output;

        protected Report(Stream template, Stream output)
        {
            this.template = template;
            this.output = output;
        }

        /// <summary>Starts the engine: the stand-in can validate no licence, so it always refuses.</summary>
        public static void Init()
        {
            throw new LicenseException("The stand-in report engine has no licence to validate.");
        }

        public static void Shutdown()
        {
        }

        /// <summary>The stand-in's own assembly version.</summary>
        public static string Version
        {
            get { return typeof(Report).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>Metrics of a template, computed from its stream.</summary>
        /// <param name="template">The template.</param>
        /// <param name="firstOption">Not used by the stand-in.</param>
        /// <param name="license">A licence for this call; the stand-in refuses any.</param>
        /// <param name="secondOption">Not used by the stand-in.</param>
        public static TemplateMetrics GetMetrics(Stream template, bool firstOption, string license, bool secondOption)
        {
            RefuseLicense(license);
            return new TemplateMetrics { TemplateSize = ReadAll(template).Length };
        }

        /// <summary>Writes the template's tag tree to the output: the stand-in writes the template itself.</summary>
        public static void GetTagTree(Stream template, Stream output, string license)
        {
            RefuseLicense(license);
            template.CopyTo(output);
        }

        private static void RefuseLicense(string license)
        {
            if (license != null)
                throw new LicenseException("The stand-in report engine validates no licence.");
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        public NameValueCollection Properties { get; } = new NameValueCollection();

        public int Timeout { get; set; }

        public bool TrackImports { get; set; }

        public ERROR_HANDLING TrackErrors { get; set; }

        public int TemplateVersion { get; set; }

        public HYPHENATION Hyphenate { get; set; }

        public COPY_METADATA CopyMetadata { get; set; }

        public string License { get; set; }

        public Dictionary<string, object> Parameters { get; set; }

        /// <summary>The files that the template imported: the stand-in imports none.</summary>
        public IList<string> ImportInfo { get; } = new List<string>();

        public int NumPages
        {
            get { return 1; }
        }

        /// <summary>Sets the report up; a report whose licence is set refuses.</summary>
        public void ProcessSetup(TEMPLATE_TYPE templateType, ICacheHandler cache)
        {
            RefuseLicense(License);
        }

        public void ProcessData(Dictionary<string, IReportDataSource> dataSources)
        {
        }

        /// <summary>Writes the template's bytes unchanged to the output.</summary>
        public void ProcessComplete()
        {
            WriteOutput(ReadAll(template));
        }

        protected virtual void WriteOutput(byte[] document)
        {
            output.Write(document, 0, document.Length);
        }

        /// <summary>The output, from its start.</summary>
        public Stream GetReport()
        {
            output.Position = 0;
            return output;
        }

        public ErrorInfo GetErrorInfo()
        {
            return new ErrorInfo();
        }

        public void Dispose()
        {
            output.Dispose();
        }
    }

    public class ReportCsv : Report
    {
        public ReportCsv(Stream template, Stream output) : base(template, output) { }
    }

    public class ReportDocx : Report
    {
        public ReportDocx(Stream template, Stream output) : base(template, output) { }
    }

    public class ReportHtml : Report
    {
        public ReportHtml(Stream template, Stream output) : base(template, output) { }

        public bool EmbedImages { get; set; }

        public bool SplitPages { get; set; }
    }

    public class ReportPdf : Report
    {
        public ReportPdf(Stream template, Stream output) : base(template, output) { }
    }

    public class ReportPostScript : Report
    {
        public ReportPostScript(Stream template, Stream output) : base(template, output) { }
    }

    public class ReportPptx : Report
    {
        public ReportPptx(Stream template, Stream output) : base(template, output) { }
    }

    public class ReportRtf : Report
    {
        public ReportRtf(Stream template, Stream output) : base(template, output) { }
    }

    public class ReportText : Report
    {
        public ReportText(Stream template, Stream output) : base(template, output) { }
    }

    public class ReportXlsx : Report
    {
        public ReportXlsx(Stream template, Stream output) : base(template, output) { }
    }

    /// <summary>A report rendered as images, one a page: the stand-in's one page is the template's bytes.</summary>
    public class ReportImage : Report
    {
        public enum FORMAT { EPS, SVG, BMP, GIF, JPG, JPEG, PNG, TIF, TIFF }

        public ReportImage(Stream template, FORMAT format) : base(template, new MemoryStream()) { }

        public ReportImage(Stream template, FORMAT format, int dpi) : base(template, new MemoryStream()) { }

        public List<byte[]> Pages { get; } = new List<byte[]>();

        protected override void WriteOutput(byte[] document)
        {
            Pages.Add(document);
        }
    }

    /// <summary>A report sent to a printer, a device: its output is an empty stream.</summary>
    public class ReportPrinter : Report
    {
        public ReportPrinter(Stream template, string printer) : base(template, new MemoryStream()) { }

        public string FirstPagePrinter { get; set; }

        public string JobName { get; set; }

        public int Copies { get; set; }

        public env.printer.PrinterConfiguration.Duplex Duplex { get; set; }

        protected override void WriteOutput(byte[] document)
        {
        }
    }

    /// <summary>Metrics of a template.</summary>
    public class TemplateMetrics
    {
        /// <summary>The template's length in bytes.</summary>
        public long TemplateSize { get; set; }
    }
}

namespace net.obteren.api.csharp.errorhandling
{
    /// <summary>The errors that a report found in its template: the stand-in finds none.</summary>
    public class ErrorInfo
    {
        public IList<Issue> Errors { get; } = new List<Issue>();

        public bool HasErrors
        {
            get { return Errors.Count > 0; }
        }
    }

    public class Issue
    {
        public string Message { get; set; }
    }
}

namespace net.obteren.env.printer
{
    public class PrinterConfiguration
    {
        public enum Duplex { Simplex, Horizontal, Vertical }
    }
}

namespace net.obteren.xmlreport
{
    /// <summary>The cache of templates and other resources that a report may import.</summary>
    public interface ICacheHandler
    {
        util.AccessProviders.models.CachedResource getResourceFromCache(string id, bool load);
        void clearCache();
        string getFileExtension(string filename);
        java.util.Hashtable getResourceCache();
        void setResourceCache(java.util.Hashtable h);
        string getCachDir();
        void setCachDir(string str);
        void AddTemplate(util.AccessProviders.models.CachedResource resource);
        void DeleteResource(string id);
        java.util.List getResourceListFromCache();
    }
}

namespace net.obteren.util
{
    /// <summary>A licence that is missing, wrong or refused.</summary>
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message) { }
    }

    public static class StringUtils
    {
        /// <summary>
        /// The value of a key in a connection string of the form "key=value;key=value". Keys match
        /// without regard to case.
        /// </summary>
        /// <returns>The trimmed value, or null where the key is absent.</returns>
        public static string getConnectionStringProperty(string connectionString, string key)
        {
            if (connectionString == null)
                return null;
            foreach (string part in connectionString.Split(';'))
            {
                int equals = part.IndexOf('=');
                if (equals > 0 && string.Equals(part.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return part.Substring(equals + 1).Trim();
            }
            return null;
        }
    }
}

namespace Kailua.net.windward.utils
{
    /// <summary>Marks a rarely taken branch for a debugger; the stand-in does nothing.</summary>
    public static class Trap
    {
        public static void trap()
        {
        }
    }

    public class ExceptionFormatter
    {
    }
}
