using WindwardModels.version1;

namespace WindwardModels
{
    /// <summary>
    /// A request to generate a document: the template, its data sources and the output wanted. It is
    /// saved with the queued job and read back when the job runs.
    /// </summary>
    public class Template
    {
        public Template()
        {
        }

        /// <summary>
        /// Takes a v1 request: data, uri as the connection string, inType as the format and outType as the
        /// output format (inType when absent, and docx when both are).
        /// </summary>
        public Template(TemplateV1 v1template)
        {
            Data = v1template.Data;
            ConnectionString = v1template.Uri;
            Format = v1template.InType;
            OutputFormat = v1template.OutType ?? v1template.InType ?? "docx";
        }

        /// <summary>The template itself.</summary>
        public byte[] Data { get; set; }

        /// <summary>Where to read the template from, when Data is not given.</summary>
        public string ConnectionString { get; set; }

        public string OutputFormat { get; set; }

        /// <summary>The template's format (docx, xlsx, pptx); any other is found from the template.</summary>
        public string Format { get; set; }

        public Property[] Properties { get; set; }

        public Parameter[] Parameters { get; set; }

        public Datasource[] Datasources { get; set; }

        public int Timeout { get; set; }

        public bool TrackImports { get; set; }

        public int TrackErrors { get; set; }

        public string Version { get; set; }

        /// <summary>off, template or on.</summary>
        public string Hyphenate { get; set; }

        /// <summary>never, always or nodatasource: when to copy the template's metadata to the document.</summary>
        public string CopyMetadata { get; set; }

        /// <summary>The licence that the request's header carried.</summary>
        public string LicenseFromHeader { get; set; }

        /// <summary>The job's ID, set when the job is created.</summary>
        public string Guid { get; set; }

        /// <summary>The caller's own tag, handed back with the document.</summary>
        public string Tag { get; set; }

        /// <summary>A URL to POST to when the job ends; {guid} stands for the job's ID.</summary>
        public string Callback { get; set; }

        public string MainPrinter { get; set; }

        public string FirstPagePrinter { get; set; }

        public string PrinterJobName { get; set; }

        public int PrintCopies { get; set; }

        /// <summary>simplex, horizontal or vertical.</summary>
        public string PrintDuplex { get; set; }
    }

    /// <summary>A report property, set on the report before it runs.</summary>
    public class Property
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    /// <summary>A parameter that the template's tags may read.</summary>
    public class Parameter
    {
        public string Name { get; set; }

        public ParameterValue WrappedValue { get; set; }
    }

    public class ParameterValue
    {
        public object Value { get; set; }
    }

    /// <summary>A data source: its type (xml, json, sql, ...) with its data or its connection string.</summary>
    public class Datasource
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public byte[] Data { get; set; }

        public string ConnectionString { get; set; }

        public byte[] SchemaData { get; set; }

        public string SchemaConnectionString { get; set; }

        /// <summary>The class name of the ADO.NET provider, for sql sources.</summary>
        public string ClassName { get; set; }

        public Dataset[] Datasets { get; set; }

        /// <summary>True when the source is read from its connection string rather than its data.</summary>
        public bool IsConnectionString
        {
            get { return Data == null; }
        }
    }

    /// <summary>A named query over a data source.</summary>
    public class Dataset
    {
        public string Name { get; set; }

        public string Query { get; set; }
    }
}
