using System;
using System.IO;
using System.Configuration;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using log4net;
using WindwardInterfaces.net.windward.api.csharp;
using WindwardModels;
using WindwardRepository;
using WindwardCustomProcessing;
using net.obteren.api.csharp;
using net.obteren.util;

namespace RESTfulEngine.BusinessLogic
{
    /// <summary>
    /// Handles takes a template and uses the WindwardIVY4 API to generate a
    /// document based upon the template. The result of the document generation is returned as a byte[].
    /// </summary>
    public class ReportGenerator : BaseGenerator
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ReportGenerator));

        private IDocumentPostProcessor customProcessor { get; set; }

        /// <summary>
        /// Mapping of DataSource types to the Returned Tuple of <DatasourceName, IReportDataSource>
        /// </summary>
        private Dictionary<string, Func<Datasource, Tuple<string, IReportDataSource>>> datasourceBuilderMap { get; set; }

        /// <summary>
        /// Mapping of parameter types to a type conversion function.
        /// </summary>
        private Dictionary<string, Func<Object, Object>> variableTypeMap = new Dictionary<string, Func<Object, Object>>()
        {
            {"text",v=>v},
            {"int",v=>Convert.ToInt64(v)},
            {"float",v=>Convert.ToDouble(v)},
            {"datetime",v=>Convert.ToDateTime(v)}
        };

        /// <summary>
        /// Mapping of Hyphenate types to its conversion value.
        /// </summary>
        private Dictionary<string, Report.HYPHENATION> hyphenationMap = new Dictionary<string, Report.HYPHENATION>()
        {
            {"off", Report.HYPHENATION.NONE },
            {"template", Report.HYPHENATION.TEMPLATE },
            {"on", Report.HYPHENATION.FORCE_ON }
        };

        /// <summary>
        /// Mapping of CopyMetadata types to its conversion value.
        /// </summary>
        private Dictionary<string, Report.COPY_METADATA> copyMetadataMap = new Dictionary<string, Report.COPY_METADATA>()
        {
            {"never", Report.COPY_METADATA.NEVER },
            {"always", Report.COPY_METADATA.ALWAYS },
            {"nodatasource", Report.COPY_METADATA.UNLESS_TEMPLATE_MISSING_DATA }
        };

        /// <summary>
        /// Mapping of template types to its conversion value.
        /// </summary>
        private Dictionary<string, Report.TEMPLATE_TYPE> templateTypeMap = new Dictionary<string, Report.TEMPLATE_TYPE>()
        {
            {"docx", Report.TEMPLATE_TYPE.DOCX },
            {"xlsx", Report.TEMPLATE_TYPE.XLSX },
            {"pptx", Report.TEMPLATE_TYPE.PPTX }
        };

        /// <summary>
        /// Mapping of output formats to its process type.
        /// </summary>
        private Dictionary<string, Func<Stream, Stream, Report>> processMap = new Dictionary<string, Func<Stream, Stream, Report>>()
        {
            {"csv", (input, output)=>new ReportCsv(input,output) },
            {"docx", (input, output)=>new ReportDocx(input,output) },
            {"html", (input, output)=>new ReportHtml(input,output) },
            {"pdf", (input, output)=>new ReportPdf(input,output) },
            {"ps", (input, output)=>new ReportPostScript(input,output) },
            {"pptx", (input, output)=>new ReportPptx(input,output) },
            {"rtf", (input, output)=>new ReportRtf(input,output) },
            {"txt", (input, output)=>new ReportText(input,output) },
            {"xlsx", (input, output)=>new ReportXlsx(input,output) }
        };

        /// <summary>
        /// Mapping of supported duplex types.
        /// </summary>
        private Dictionary<string, net.obteren.env.printer.PrinterConfiguration.Duplex> duplexMap = new Dictionary<string, net.obteren.env.printer.PrinterConfiguration.Duplex>()
        {
            {"simplex", net.obteren.env.printer.PrinterConfiguration.Duplex.Simplex },
            {"horizontal", net.obteren.env.printer.PrinterConfiguration.Duplex.Horizontal },
            {"vertical", net.obteren.env.printer.PrinterConfiguration.Duplex.Vertical }
        };

        /// <summary>
        /// Supported image formats by Windward.
        /// </summary>
        private readonly string[] imageFormats = new string[] { "eps", "svg", "bmp", "gif", "jpg", "jpeg", "png", "tif", "tiff" };

        /// <summary>
        /// Windward image formats that are Vector base. Meaning they do not use the image pixel density for rendering.
        /// </summary>
        private readonly string[] vectorFormats = new string[] { "eps", "svg" };

        /// <summary>
        /// Constructor for the Report Generator.
        /// </summary>
        public ReportGenerator()
        {
            // The post-processor is loaded once per generator from the "postProcessor" app
            // setting. When the setting is unset it stays null and post-processing is skipped.
            customProcessor = LoadCustomProcessor();
            // Keys are matched against the trimmed, lower-cased datasource Type, so they must stay
            // lower case. "xml2" builds a Saxon datasource, and "ado" and "sql" share one builder.
            datasourceBuilderMap = new Dictionary<string, Func<Datasource, Tuple<string, IReportDataSource>>>()
            {
                {"ado", BuildAdoDatasource },
                {"sql", BuildAdoDatasource },
                {"xml2", BuildSaxonDatasource },
                {"xml", BuildXmlDatasource },
                {"json", BuildJsonDatasource },
                {"odata", BuildODataDatasource },
                {"salesforce", BuildSalesforceDatasource },
                {"salesforceoauth", BuildSalesforceOauthDatasource },
                {"jsonxpath", BuildJsonXPathDatasource }

            };
        }

        private IDocumentPostProcessor LoadCustomProcessor()
        {
            var customProcessorPath = ConfigurationManager.AppSettings["postProcessor"];
            if (!string.IsNullOrEmpty(customProcessorPath)) {
                return AssemblyLoader.Load<IDocumentPostProcessor>(customProcessorPath);
            }
            return null;
        }

        /// <summary>
        /// Generates a report using the Windward API before it is packaged into a Document object for return to the User.
        /// </summary>
        /// <param name="template">Server-side copy of the template submitted by the user.</param>
        /// <returns></returns>
        public Report GenerateDocument(Template template)
        {
            // The template stream is disposed when this block exits, even on a successful return,
            // so the report must finish reading it before ProcessComplete returns. The caller only
            // receives output that has already been generated.
            using (Stream templateStream = LoadTemplate(template))
            {
                Report reportProcess;
                // A null format becomes "", which matches neither "prn" nor an image format, so it
                // reaches CreateProcess and is rejected there as an invalid output format.
                // Lower-casing here lets IsImageFormat compare exactly.
                string outputFormat = template.OutputFormat != null ? template.OutputFormat.Trim().ToLower() : "";
                if (outputFormat.Equals("prn"))
                {
                    reportProcess = CreatePrinterProcess(template, templateStream);
                }
                else if (IsImageFormat(outputFormat))
                {
                    reportProcess = CreateImageProcess(outputFormat, template, templateStream);
                }
                else
                {
                    // This MemoryStream becomes the report's output, and Generate reads it back
                    // after ProcessComplete.
                    reportProcess = CreateProcess(outputFormat, templateStream, new MemoryStream());
                }

                try
                {
                    if (template.Properties != null)
                    {
                        foreach (var prop in template.Properties)
                        {
                            reportProcess.Properties.Set(prop.Name, prop.Value);
                        }
                    }
                    reportProcess.Timeout = template.Timeout;
                    reportProcess.TrackImports = template.TrackImports;
                    // SetupProcess calls ProcessSetup and must run before ApplyDatasources calls
                    // ProcessData, and ProcessComplete comes last. Properties, Timeout and
                    // TrackImports are set first so that ProcessSetup sees them.
                    SetupProcess(reportProcess, template);
                    ApplyDatasources(reportProcess, template);

                    reportProcess.ProcessComplete();

                    return reportProcess;
                }
                catch
                {
                    // The report is only disposed on failure; on success ownership passes to the
                    // caller, which disposes it in a using block. A failure while creating the
                    // process happens before this try, so there is nothing to dispose then.
                    reportProcess.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Generates a report using the WindwardIVY4 API before it is packaged into a Document object for return to the Client.
        /// </summary>
        /// <param name="template">Server-side copy of the template submitted by the user.</param>
        /// <param name="repository">Factory for repository to access the repository.</param>
        /// <returns></returns>
        public async Task Generate(Template template, IRepository repository)
        {
            // Every exception is caught below and recorded with SaveError instead of being
            // rethrown. The awaiting caller therefore sees a completed task even when generation
            // failed, and the outcome has to be read from the repository.
            try
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(String.Format("Generate({0}, {1})", template, template.Guid));
                }

                // Performance data is read from the repository. A repository that throws
                // NotImplementedException falls back to a file named "<Guid>.docPerformance".
                if (DocumentRepository.FileSystemUtils.PerfLogging)
                {
                    try
                    {
                        //save job creation time
                        DocumentPerformance perfObject = repository.GetDocumentPerformance(template.Guid);
                        perfObject.GenerationStartTime = DateTime.Now;
                        repository.SaveDocumentPerformanceObject(perfObject, template.Guid);
                    }
                    catch (NotImplementedException ex)
                    {
                        Log.Debug("No implementation found for Repository.SaveDocumentPerformanceObject or Repository.GetDocumentPerformanceObject in repository implementation. Trying our implementation... \n" + ex);

                        string documentPerformanceFilename = DocumentRepository.FileSystemUtils.GetFullFilename(template.Guid + ".docPerformance");

                        var performanceObject = (DocumentPerformance)DocumentRepository.FileSystemUtils.ReadDataContractFromFile(documentPerformanceFilename, typeof(DocumentPerformance));
                        performanceObject.GenerationStartTime = DateTime.Now;
                        // The existing file is deleted and written again in full with the updated
                        // start time.
                        File.Delete(documentPerformanceFilename);
                        DocumentRepository.FileSystemUtils.WriteDataContractToFile(performanceObject, documentPerformanceFilename);
                    }
                }

                using (Report generatedReport = GenerateDocument(template))
                {
                    Document reportDocument = new Document(){Guid = template.Guid};
                    //Don't export the errors if there is no error. Some users noticed a slow down because they cannot add 
                    //the Document to the Repository because the Errors array is taking up the max size for a table value.
                    //To hopfully prevent this from happening again will only populate the Errors if there is an error.
                    if (generatedReport.GetErrorInfo().HasErrors)
                    {
                        Kailua.net.windward.utils.Trap.trap();
                        var issues = new List<WindwardModels.Issue>();
                        foreach (var issue in generatedReport.GetErrorInfo().Errors)
                        {
                            issues.Add(new WindwardModels.Issue(issue));
                        }
                        reportDocument.Errors = issues.ToArray();
                    }

                    // Import metrics are only attached when tracking was on and something was
                    // recorded.
                    if (generatedReport.TrackImports && generatedReport.ImportInfo != null && generatedReport.ImportInfo.Count>0)
                    {
                        Kailua.net.windward.utils.Trap.trap();
                        reportDocument.ImportInfo = WindwardModels.ImportMetrics.Factory(generatedReport.ImportInfo);
                    }
                    
                    reportDocument.NumberOfPages = generatedReport.NumPages;
                    reportDocument.Tag = template.Tag;

                    // Image output carries one entry per page in Pages and leaves Data unset.
                    // Every other format fills Data with a single byte array.
                    if (generatedReport is ReportImage)
                    {
                        reportDocument.Pages = (generatedReport as ReportImage).Pages.ToArray();
                    }
                    else
                    {
                        using (Stream result = generatedReport.GetReport())
                        {
                            // MemoryStream.ToArray copies the whole buffer regardless of Position,
                            // so no rewind is needed. Any other stream is rewound first and
                            // therefore must be seekable.
                            if (result is MemoryStream) {
                                reportDocument.Data = (result as MemoryStream).ToArray();
                            }
                            else {
                                using (var reportStream = new MemoryStream()) {
                                    result.Seek(0, SeekOrigin.Begin);
                                    result.CopyTo(reportStream);
                                    reportDocument.Data = reportStream.ToArray();
                                }
                            }
                        }
                    }
                    // Post-processing runs before the completion time is taken and before saving.
                    // Its time therefore counts toward generation time, and the saved document
                    // holds the processed Data and Pages.
                    if (customProcessor != null) {
                        reportDocument = await CustomProcessDocument(template, reportDocument);
                    }

                    if (DocumentRepository.FileSystemUtils.PerfLogging)
                    {
                        DocumentPerformance perfObject;
                        try
                        {
                            perfObject = repository.GetDocumentPerformance(template.Guid);
                        }
                        catch (NotImplementedException ex)
                        {
                            Log.Debug("No implementation found for Repository.GetDocumentPerformanceObject in repository implementation. Trying our implementation... \n" + ex);

                            string documentPerformanceFilename = DocumentRepository.FileSystemUtils.GetFullFilename(template.Guid + ".docPerformance");
                            perfObject = (DocumentPerformance)DocumentRepository.FileSystemUtils.ReadDataContractFromFile(documentPerformanceFilename, typeof(DocumentPerformance));
                        }

                        perfObject.CompletionTime = DateTime.Now;

                        // Idle time runs from creation to generation start, and generation time
                        // from start to completion; total is their sum. Created 10:00:00, started
                        // 10:00:02 and done 10:00:07 give idle 2s, generation 5s and total 7s.
                        var totalTime = perfObject.CompletionTime - perfObject.CreationTime;
                        var generationTime = perfObject.CompletionTime - perfObject.GenerationStartTime;
                        var idleTime = perfObject.GenerationStartTime - perfObject.CreationTime;

                        // TimeSpan.Hours is only the hour component, so whole days are dropped. A
                        // span of 1 day, 2 hours and 5 seconds prints as "02h:00m:05s:000ms". The
                        // two strings below have the same limit.
                        string totalTimeString = string.Format("{0:D2}h:{1:D2}m:{2:D2}s:{3:D3}ms",
                            totalTime.Hours, totalTime.Minutes, totalTime.Seconds, totalTime.Milliseconds);

                        string generationTimeString = string.Format("{0:D2}h:{1:D2}m:{2:D2}s:{3:D3}ms",
                            generationTime.Hours, generationTime.Minutes, generationTime.Seconds, generationTime.Milliseconds);

                        string idleTimeString = string.Format("{0:D2}h:{1:D2}m:{2:D2}s:{3:D3}ms",
                            idleTime.Hours, idleTime.Minutes, idleTime.Seconds, idleTime.Milliseconds);

                        Log.Debug("=======================================================================");
                        Log.Debug("=== PERFORMANCE DATA FOR JOB (" + template.Guid + ") ===");
                        Log.Debug("Total Idle Time = " + idleTimeString);
                        Log.Debug("Total Generation Time = " + generationTimeString);
                        Log.Debug("Total Time = " + totalTimeString);
                        Log.Debug("Total Pages = " + reportDocument.NumberOfPages);
                        Log.Debug("=======================================================================");
                    }

                    // The stored format is the raw template value, not the trimmed, lower-cased
                    // form used to pick the process. The report is saved through the shared
                    // ControllerBase.Repository, not the repository argument, which is only used
                    // for performance data.
                    reportDocument.OutputFormat = template.OutputFormat;
                    
                    //save report to repository
                    Controllers.ControllerBase.Repository.SaveReport(template, reportDocument);
                    
                    
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug("Completed document generation job " + template.Guid);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are stored under the template's Guid in the same shared repository that
                // receives finished reports.
                Controllers.ControllerBase.Repository.SaveError(template, new ServiceError(ex));
                Log.Warn("Generate(template, " + template.Guid + ")", ex);
            }
        }

        /// <summary>
        /// Builds up the Datasources for the Report generation based upon the Template and then runs the process.
        /// </summary>
        /// <param name="report">Report Generation process to use to run the evaluation process.</param>
        /// <param name="template">Template information used to help build the datasources</param>
        private void ApplyDatasources(Report report, Template template)
        {
            // With no datasources this returns before Parameters is set, so template parameters
            // are only applied when at least one datasource is present.
            if (template.Datasources == null || template.Datasources.Length == 0) {
                return;
            }

            Dictionary<string, IReportDataSource> datasources = null;
            try {
                var parameters = new Dictionary<string, Object>();
                if (template.Parameters != null && template.Parameters.Length > 0) {
                    //Custom converting the object to the proper type.
                    //If the parameter is invalid it will fallthrough to the default object types set in the template.
                    parameters = BuildParameters(template.Parameters);
                }
                report.Parameters = parameters;
                datasources = GetDatasources(template);
                report.ProcessData(datasources);
            }
            finally {
                // Closes every datasource and dataset whether ProcessData succeeded or threw. If
                // GetDatasources itself failed, datasources is still null here, and that method
                // has already closed what it built.
                if (datasources != null) {
                    foreach (var kvp in datasources) {
                        kvp.Value.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Grabs the REPORT_DATASOURCES for the report generator.
        /// </summary>
        /// <param name="template">model given to the controller.</param>
        /// <returns>REPORT_DATASOURCES object.</returns>
        private Dictionary<string, IReportDataSource> GetDatasources(Template template)
        {
            var datasources = new Dictionary<string, IReportDataSource>();
            if (template.Datasources == null || template.Datasources.Length == 0) {
                return datasources;
            }
            try {
                foreach (var ds in template.Datasources) {
                    var type = ds.Type != null ? ds.Type.Trim().ToLower() : "";
                    if (!datasourceBuilderMap.ContainsKey(type)) {
                        Log.Error("Using unrecognized datasource.Type=" + ds.Type);
                        throw new ReportGeneratorException("Using unrecognized datasource.Type=" + ds.Type);
                    }
                    // Builders throw ReportGeneratorException when required fields are missing;
                    // the catch below then closes what was already added.
                    Tuple<string, IReportDataSource> dsToProcess = datasourceBuilderMap[type](ds);

                    var namedDataSource = dsToProcess.Item1;
                    var builtDataSource = dsToProcess.Item2;

                    if (Log.IsDebugEnabled) {
                        Log.Debug(String.Format("Adding datasource [{0} ({1})].", namedDataSource, builtDataSource));
                    }

                    // Dictionary.Add throws on a duplicate key. Two datasources with the same Name
                    // abort generation, and so do two with no Name, since both are stored under
                    // "". Dataset names share this dictionary with datasource names and must not
                    // collide with them.
                    datasources.Add(namedDataSource, builtDataSource);

                    if (ds.Datasets != null) {
                        foreach (var set in ds.Datasets) {
                            var dataSet = new DataSetImpl(set.Name, set.Query, builtDataSource);

                            datasources.Add(set.Name, dataSet);
                        }
                    }
                }
                return datasources;
            }
            catch {
                // Datasources already built are closed before rethrowing, because the caller never
                // receives the partial dictionary and could not close them itself.
                foreach (var kvp in datasources) {
                    kvp.Value.Close();
                }
                throw;
            }
        }

        /// <summary>
        /// Parses the variables for the report generator.
        /// </summary>
        /// <param name="variables">Let the magic happen.</param>
        /// <returns></returns>
        private Dictionary<string, Object> BuildParameters(WindwardModels.Parameter[] variables)
        {
            // The first parameter with a given name wins, and later duplicates are only logged.
            // Parameters with a null Name are dropped. Values are passed unconverted, and the
            // value is null when WrappedValue is null.
            Dictionary<string, Object> parameters = new Dictionary<string, Object>();

            foreach (var p in variables) {
                if (p.Name != null) {
                    if (parameters.ContainsKey(p.Name)) {
                        if (Log.IsDebugEnabled) {
                            Log.Debug(String.Format("Failed to add variable [{0}={1}], it already exists.", p.Name, p.WrappedValue?.Value));
                        }
                        continue;
                    }
                    else {
                        parameters.Add(p.Name, p.WrappedValue?.Value);
                        if (Log.IsDebugEnabled) {
                            Log.Debug(String.Format("Added variable [{0}={1}].", p.Name, p.WrappedValue?.Value));
                        }
                    }
                }
            }

            return parameters;
        }

        /// <summary>
        /// Takes a datasource model and converts it to an AdoDataSourceImpl.
        /// </summary>
        /// <param name="ds">Datasource information to convert</param>
        /// <returns>REPORT_DATASOURCE based off the data given.</returns>
        private Tuple<string, IReportDataSource> BuildAdoDatasource(Datasource ds)
        {
            // Both ClassName and ConnectionString are required.
            if (string.IsNullOrEmpty(ds.ClassName) || string.IsNullOrEmpty(ds.ConnectionString)) {
                throw new ReportGeneratorException("SQL data source not provided. Specify a ClassName and ConnectionString element.");
            }
            var builtDataSource = new net.obteren.api.csharp.AdoDataSourceImpl(ds.ClassName, ds.ConnectionString);

            // A null Name is stored under the empty-string key.
            return new Tuple<string, IReportDataSource>((ds.Name ?? ""), builtDataSource);
        }

        /// <summary>
        /// Takes a datasource model and converts it to an XmlDataSourceImpl.
        /// </summary>
        /// <param name="ds">Datasource information to convert</param>
        /// <returns>IReportDataSource based off the data given.</returns>
        private Tuple<string, IReportDataSource> BuildXmlDatasource(Datasource ds)
        {
            if (ds.Data == null && string.IsNullOrEmpty(ds.ConnectionString)) {
                throw new ReportGeneratorException("XML 1.0 data source not provided. Specify a Data or ConnectionString element.");
            }
            // Which input is used depends on IsConnectionString alone; the check above only
            // requires that one of Data and ConnectionString is present.
            if (ds.IsConnectionString) {
                var builtDataSource = new XmlDataSourceImpl(ds.ConnectionString, ds.SchemaConnectionString);
                return new Tuple<string, IReportDataSource>((ds.Name ?? ""), builtDataSource);
            }
            else {
                var data = new MemoryStream(ds.Data);
                XmlDataSourceImpl builtDataSource;
                if (ds.SchemaData == null) {
                    builtDataSource = new XmlDataSourceImpl(data, false);
                }
                else {
                    var schemaData = new MemoryStream(ds.SchemaData);
                    builtDataSource = new XmlDataSourceImpl(data, schemaData, false);
                }

                return new Tuple<string, IReportDataSource>((ds.Name ?? ""), builtDataSource);
            }
        }

        /// <summary>
        /// Takes a datasource model and converts it to a SaxonDataSourceImpl.
        /// </summary>
        /// <param name="ds">Datasource information to convert</param>
        /// <returns>IReportDataSource based off the data given.</returns>
        private Tuple<string, IReportDataSource> BuildSaxonDatasource(Datasource ds) {
            if (ds.Data == null && string.IsNullOrEmpty(ds.ConnectionString)) {
                throw new ReportGeneratorException("XML 2.0 data source not provided. Specify a Data or ConnectionString element.");
            }
            // Same branching as the XML 1.0 builder: IsConnectionString alone picks the input.
            if (ds.IsConnectionString) {
                var builtDataSource = new SaxonDataSourceImpl(ds.ConnectionString, ds.SchemaConnectionString);
                return new Tuple<string, IReportDataSource>((ds.Name ?? ""), builtDataSource);
            } else {
                var data = new MemoryStream(ds.Data);
                SaxonDataSourceImpl builtDataSource;
                if (ds.SchemaData == null) {
                    builtDataSource = new SaxonDataSourceImpl(data);
                }
                else {
                    var schemaData = new MemoryStream(ds.SchemaData);
                    builtDataSource = new SaxonDataSourceImpl(data, schemaData);
                }

                return new Tuple<string, IReportDataSource>((ds.Name ?? ""), builtDataSource);
            }
        }

        /// <summary>
        /// Takes a datasource model and converts it to a JsonXpathDataSourceImpl.
        /// </summary>
        /// <param name="ds">Datasource information to convert.</param>
        /// <returns>IReportDataSource based off the data given.</returns>
        private Tuple<string, IReportDataSource> BuildJsonXPathDatasource(Datasource ds)
        {
            if (ds.Data == null && string.IsNullOrEmpty(ds.ConnectionString)) {
                throw new ReportGeneratorException("JSON data source not provided. Specify a Data or ConnectionString element.");
            }
            if (ds.IsConnectionString) {
                var builtDataSource = new JsonXpathDataSourceImpl(ds.ConnectionString, JsonXpathDataSourceImpl.MODE.JSONDATASOURCE_CONNECTION);
                return new Tuple<string, IReportDataSource>((ds.Name ?? ""), builtDataSource);
            }
            else {
                var data = new MemoryStream(ds.Data);
                var builtDataSource = new JsonXpathDataSourceImpl(data);

                return new Tuple<string, IReportDataSource>((ds.Name ?? ""), builtDataSource);
            }
        }

        /// <summary>
        /// Takes a datasource model and converts it to a JsonDataSourceImpl.
        /// </summary>
        /// <param name="ds">Datasource information to convert.</param>
        /// <returns>IReportDataSource based off the data given.</returns>
        private Tuple<string, IReportDataSource> BuildJsonDatasource(Datasource ds) {
            if (ds.Data == null && string.IsNullOrEmpty(ds.ConnectionString)) {
                throw new ReportGeneratorException("JSON data source not provided. Specify a Data or ConnectionString element.");
            }
            if (ds.IsConnectionString) {
                var builtDataSource = new JsonDataSourceImpl(ds.ConnectionString, JsonDataSourceImpl.MODE.JSONDATASOURCE_CONNECTION);
                return new Tuple<string, IReportDataSource>((ds.Name ?? ""), builtDataSource);
            }
            else {
                var data = new MemoryStream(ds.Data);
                var builtDataSource = new JsonDataSourceImpl(data);

                return new Tuple<string, IReportDataSource>((ds.Name ?? ""), builtDataSource);
            }
        }

        /// <summary>
        /// Takes a datasource model and converts it to a ODataDataSourceImpl.
        /// </summary>
        /// <param name="ds">Datasource information to convert</param>
        /// <returns>IReportDataSource based off the data given.</returns>
        private Tuple<string, IReportDataSource> BuildODataDatasource(Datasource ds)
        {
            if (string.IsNullOrEmpty(ds.ConnectionString)) {
                throw new ReportGeneratorException("OData data source not provided. Specify a ConnectionString element.");
            }
            ODataDataSourceImpl builtDataSource = new ODataDataSourceImpl(ds.ConnectionString);


            return new Tuple<string, IReportDataSource>((ds.Name ?? ""), builtDataSource);
        }

        /// <summary>
        /// Takes a datasource model and converts it to an IReportDataSource.
        /// </summary>
        /// <param name="ds">Datasource information to convert</param>
        /// <returns>IReportDataSource based off the data given.</returns>
        private Tuple<string, IReportDataSource> BuildSalesforceDatasource(Datasource ds)
        {
            //Settings in ConnectionString include Username, Password and Token.
            String username = StringUtils.getConnectionStringProperty(ds.ConnectionString, "Username");
            String password = StringUtils.getConnectionStringProperty(ds.ConnectionString, "Password");
            String token = StringUtils.getConnectionStringProperty(ds.ConnectionString, "Token");

            var builtDataSource = new SFDataSourceImpl(username, password, token, false);

            return new Tuple<string, IReportDataSource>((ds.Name ?? ""), builtDataSource);
        }

        /// <summary>
        /// Takes a datasource model and converts it to an IReportDataSource.
        /// </summary>
        /// <param name="ds">Datasource information to convert</param>
        /// <returns>IReportDataSource based off the data given.</returns>
        private Tuple<string, IReportDataSource> BuildSalesforceOauthDatasource(Datasource ds)
        {
            //Settings in ConnectionString include soap-endpoint and access-token.
            Kailua.net.windward.utils.Trap.trap();
            // This assignment is process-wide and replaces the whole protocol set. Every later
            // outbound connection in the application is limited to TLS 1.2, not just this
            // datasource.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            String endpoint = StringUtils.getConnectionStringProperty(ds.ConnectionString, "soap-endpoint");
            String accessToken = StringUtils.getConnectionStringProperty(ds.ConnectionString, "access-token");

            var builtDataSource = new SFDataSourceImpl(endpoint, accessToken);

            return new Tuple<string, IReportDataSource>((ds.Name ?? ""), builtDataSource);
        }

        /// <summary>
        /// Sets up the Process for output.
        /// </summary>
        /// <param name="report">Report to setup the output</param>
        /// <param name="template">Template model with the original data.</param>
        private void SetupProcess(Report report, Template template)
        {
            // The license from the request header replaces the report's license only when present.
            if (template.LicenseFromHeader != null)
                report.License = template.LicenseFromHeader;
            SetupTemplateVersion(report, template.Version);
            // The integer is cast straight to the enum with no range check, so any value reaches
            // the report.
            report.TrackErrors = (Report.ERROR_HANDLING)template.TrackErrors;
            report.TrackImports = template.TrackImports;

            //Should always return a value
            Report.TEMPLATE_TYPE templateType = GetTemplateFormat(template.Format);
            SetupHyphenate(report, template.Hyphenate);
            SetupCopyMetadata(report, template.CopyMetadata);
            
            report.ProcessSetup(templateType, Controllers.ControllerBase.ResourceCache);
        }

        /// <summary>
        /// Sets up the Hyphenation.
        /// </summary>
        /// <param name="report">Report to setup the Hyphenation</param>
        /// <param name="value">value passed in that needs to be converted.</param>
        private void SetupHyphenate(Report report, string value) {
            if (value != null) {
                value = value.Trim().ToLower();

                // A null value keeps the report's own default. Any other value must be one of the
                // map keys after trimming and lower-casing, or generation fails, and the message
                // shows the normalized value.
                if (hyphenationMap.ContainsKey(value)) {
                    report.Hyphenate = hyphenationMap[value];
                }
                else {
                    throw new ReportGeneratorException(string.Format("Invalid Hyphenate value: [{0}]", value));
                }
            }
        }

        /// <summary>
        /// Sets up the CopyMetadata.
        /// </summary>
        /// <param name="report">Report to setup the copyMetadata</param>
        /// <param name="value">value passed in that needs to be converted.</param>
        private void SetupCopyMetadata(Report report, string value)
        {
            if (value != null) {
                value = value.Trim().ToLower();
                // Same rule as hyphenation: null keeps the default, and an unrecognised value
                // throws.
                if (copyMetadataMap.ContainsKey(value)) {
                    report.CopyMetadata = copyMetadataMap[value];
                }
                else {
                    throw new ReportGeneratorException(string.Format("Invalid CopyMetadata value: [{0}]", value));
                }
            }
        }

        /// <summary>
        /// Sets up the Report Template version.
        /// </summary>
        /// <param name="report">Report to setup the TemplateVersion</param>
        /// <param name="version">value passed in that needs to be converted.</param>
        private void SetupTemplateVersion(Report report, string version) {
            if (version == null) {
                return;
            }

            // Only FormatException is wrapped. A number outside the Int32 range, such as
            // "3000000000", raises OverflowException, which passes through unwrapped.
            try {
                report.TemplateVersion = Convert.ToInt32(version);
            }
            catch (FormatException) {
                throw new ReportGeneratorException(string.Format("Invalid template Version: [{0}]", version));
            }
        }

        /// <summary>
        /// Gets the format Report.TEMPLATE_TYPE based off the string given.
        /// </summary>
        /// <param name="format">what to convert</param>
        /// <returns>The Report.TEMPLATE_TYPE if it exist and TEMPLATE_TYPE.AUTO if it doesn't</returns>
        private Report.TEMPLATE_TYPE GetTemplateFormat(string format)
        {
            // Unlike hyphenation and metadata, a missing or unknown template format is not an
            // error; it falls back to AUTO.
            format = format != null ? format.Trim().ToLower() : "";
            if (!templateTypeMap.ContainsKey(format))
            {
                return Report.TEMPLATE_TYPE.AUTO;
            } else
            {
                return templateTypeMap[format];
            }
        }

        /// <summary>
        /// Creates the Report object based off the outputFormat
        /// </summary>
        /// <param name="format">Output format to use for the report generation.</param>
        /// <param name="input">Input stream for the Report object.</param>
        /// <param name="output">Output stream for the Report object.</param>
        /// <returns>Report process to use.</returns>
        private Report CreateProcess(string format, Stream input, Stream output)
        {
            // Normalized again here, so a null format becomes "" and is rejected as invalid.
            format = format != null ? format.Trim().ToLower() : "";
            if (!processMap.ContainsKey(format))
            {
                throw new ReportGeneratorException(string.Format("Invalid OutputFormat: [{0}]", format));
            }

            Report process = processMap[format](input, output);

            // The result is stored as one byte array, so HTML is forced to inline its images and
            // produce a single document. The earlier settings are only logged when they differ.
            if (process is ReportHtml)
            {
                var htmlProcess = process as ReportHtml;
                if (!htmlProcess.EmbedImages)
                    Log.Warn("Changing HTML output to embed images. Distinct images mode not supported in RESTful engine.");
                htmlProcess.EmbedImages = true;

                if (htmlProcess.SplitPages)
                    Log.Warn("Changing HTML output to single output documents. Split pages mode not supported in RESTful engine.");
                htmlProcess.SplitPages = false;

            }
            return process;
        }

        private net.obteren.env.printer.PrinterConfiguration.Duplex GetPrinterDuplex(string duplex)
        {
            duplex = duplex != null ? duplex.Trim().ToLower() : "";
            if (!duplexMap.ContainsKey(duplex))
            {
                // A missing or unknown duplex value silently falls back to Simplex rather than
                // failing.
                return net.obteren.env.printer.PrinterConfiguration.Duplex.Simplex;
            }
            else
            {
                return duplexMap[duplex];
            }
        }

        /// <summary>
        /// Creates the ReportPrinter object based off the given Print details.
        /// </summary>
        /// <param name="template">Template object with all the information.</param>
        /// <param name="input">Input stream for the Report object.</param>
        /// <returns>ReportPrinter object.</returns>
        private Report CreatePrinterProcess(Template template, Stream input)
        {
            Kailua.net.windward.utils.Trap.trap();
            // MainPrinter is required, while FirstPagePrinter and JobName are only set when given.
            if (string.IsNullOrEmpty(template.MainPrinter))
            {
                throw new ReportGeneratorException("You must provide a 'MainPrinter' so we know where to print to.");
            }
            Kailua.net.windward.utils.Trap.trap();
            var process = new ReportPrinter(input, template.MainPrinter);

            if (!string.IsNullOrEmpty(template.FirstPagePrinter))
            {
                process.FirstPagePrinter = template.FirstPagePrinter;
            }
            if (!string.IsNullOrEmpty(template.PrinterJobName))
            {
                process.JobName = template.PrinterJobName;
            }
            // A zero or negative copy count prints one copy.
            process.Copies = template.PrintCopies>0?template.PrintCopies:1;
            process.Duplex = GetPrinterDuplex(template.PrintDuplex);

            return process;
        }

        /// <summary>
        /// Checks whether the file format is supported by the Image Process
        /// </summary>
        /// <param name="format">format as string</param>
        /// <returns>if this format is supported</returns>
        private bool IsImageFormat(string format)
        {
            // Exact, case-sensitive match; the caller passes an already lower-cased format.
            return format != null && imageFormats.Any<string>(fmt => fmt == format);
        }

        private async Task<Document> CustomProcessDocument(Template template, Document document)
        {
            try {
                // Only Data and Pages pass through the post-processor; every other Document field
                // is kept from the original.
                var preDoc = new CustomDocument()
                {
                    Data = document.Data,
                    Pages = document.Pages
                };
                //await the process method in custom processor
                preDoc = await customProcessor.Process(preDoc);

                Log.Info("Post processing is done for document " + template.Guid);

                document.Data = preDoc.Data;
                document.Pages = preDoc.Pages;
                return document;
            }
            catch (Exception ex) {
                // The exception is rethrown to Generate, which stores it with SaveError, so the
                // document is not saved.
                Log.Fatal("Error thrown during custom processing of document: " + template.Guid, ex);
                throw;
            }
        }

        /// <summary>
        /// Checks whether the image format is raster or vector
        /// </summary>
        /// <param name="format">format as string</param>
        /// <returns>if this image format is vector base</returns>
        private bool IsVectorImageFormat(string format)
        {
            return format != null && vectorFormats.Any<string>(fmt => fmt == format);
        }

        private Report CreateImageProcess(string format, Template template, Stream input)
        {
            ReportImage.FORMAT formatType;
            // Case-insensitive match on the enum member name. When no name matches, formatType is
            // left at the enum's default value.
            Enum.TryParse(format, true, out formatType);

            var dpi = 300;
            // Vector formats are built without a DPI because they do not render from pixel
            // density, while raster formats render at 300 DPI.
            if (IsVectorImageFormat(format))
            {
                return new ReportImage(input, formatType);
            }
            else
            {
                return new ReportImage(input, formatType, dpi);
            }
        }
    }
}
