using log4net;
using System;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;

using WindwardModels;
using WindwardModels.version1;

using RESTfulEngine.BusinessLogic;

namespace RESTfulEngine.Controllers {
    /// <summary>
    /// <para>
    ///     The ReportsController will generate reports.
    /// </para>
    /// base route: v1/reports
    /// </summary>
    public class ReportsController : ControllerBase
    {
        /// <summary>
        /// The reportGenerator to generate reports
        /// </summary>
        private ReportGenerator reportGen = new ReportGenerator();

        static readonly ILog Log = LogManager.GetLogger(typeof(ReportsController));

        /// <summary>
        /// the path used to write cached templates as data into the connectionstring
        /// </summary>
        private static readonly string cachePath = "file://templates/";
        /// <summary>
        ///     This method takes the supplied template, combines it with supplied xml or database
        ///     and returns the finished document. <para/>
        /// <code>
        /// PublishEntry response = null;
        /// try {
        ///     const int BUFFER_SIZE = 2048;
        ///     const int CP1252 = 1252; //code page for ANSI
        ///     Encoding ansi = Encoding.GetEncoding(CP1252);
        ///     byte[] fileData = File.ReadAllBytes("hello-world.docx");
        ///     String base64 = Convert.ToBase64String(fileData);
        ///     String jsonTemplate = Newtonsoft.Json.JsonConvert.SerializeObject(new {
        ///            data = base64,
        ///            outType = "pdf",
        ///            reserveCap = "AllCaps",
        ///            async = false
        ///     });
        ///     String outputPath = "PDF/HelloWorldByPost.pdf";
        ///     String webUrl = DocGeneratorUrl + "/v1/reports";
        ///     HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(webUrl);
        ///     webReq.Method = "POST";
        ///     webReq.ContentType = "application/json";
        ///     webReq.Accept = "application/json";
        ///     using (var streamWriter = new StreamWriter(webReq.GetRequestStream())) {
        ///         streamWriter.Write(jsonTemplate);
        ///         streamWriter.Flush();
        ///         streamWriter.Close();
        ///     }
        ///     HttpWebResponse httpResp = (HttpWebResponse)webReq.GetResponse();
        ///     using (StreamReader reader = new StreamReader(httpResp.GetResponseStream())) {
        ///         response = Newtonsoft.Json.JsonConvert.DeserializeObject(reader.ReadToEnd(), typeof(DocumentV1));
        ///     }
        /// } catch (WebException ex) {
        ///     using (var reader = new StreamReader(ex.Response.GetResponseStream())) {
        ///         String text = reader.ReadToEnd();
        ///         Console.WriteLine(text);
        ///     }
        /// }
        /// if (response != null){
        ///     byte[] docData = response.data;
        ///     File.WriteAllBytes(outputPath, docData);
        ///     Console.WriteLine("Document " + outputPath + " written successfully!");
        /// } else{
        ///     Console.WriteLine("Document " + outputPath + " failed!");
        /// }
        /// </code>
        /// </summary>
        /// <param name="v1template">The JSON post data for the template.<para/>This contains the following:
        ///  * <param name="inType">One of the following: "docx", "pptx", "xlsx", "zip". If no type is specified, it is assumed to be docx.</param><para/>
        ///  * <param name="outType">One of the following: "html", "htm", "rtf", "doc", "pdf", "png", "tif", "tiff", "jpg", "svg", "xps", "docx", "pptx", "xlsx", "wpd", "csv", "xml", "fods", "ods", "txt", or "report-part".  Default is the same as inType. For video, outType be one of the following: "avi", "mp4", "wmv", "mov", "webm", "ogg", "swf", "mpeg", "mpg", "mpe", "m4v", "mkv", "xaml" </param><para/>
        ///  * <param name="includeDrafts">True to include any draft comments in the output.</param><para/>
        ///  * <param name="parameters">Optional parameters for output. CSV = "Delimiter"; RTF and XAML = "RemoveMargins", "EmbedImages"; SVG = "true" to export as one image; strings = string overrides (useful if you want to keep picture link text)</param><para/>
        ///  * <param name="locales">Optional LCID locales used to evaluate input. Each query name and ID is a LCID string,'s value is the matching report name.</param><para/>
        ///  * <param name="colorScheme">A hex value to use as the main color in generating default color schemes for color-based output types.</param><para/>
        ///  * <param name="reserveCap">force elements to the reserve capitalization method: 'AllCaps', 'Capitalize'</param><para/>
        ///  * <param name="rules">A collection of key/value pairs use when transforming the document.</param><para/>
        ///  * <param name="customPrinterName">A hot folder printer for your custom code to send report to.</param><para/>
        ///  * <param name="data">Base64 encoded binary report template</param><para/>
        ///  * <param name="uri">URL to your report </param><para/>
        ///  * <param name="line">Mail merge parameter, add table attribute "splitter" to split mail merge on table boundary. </param><para/>
        /// </param>
        /// <returns>The generated document file(s) in the base64 format.</returns>
        [Route("v1/reports")] 
        [HttpPost]
        [Obsolete("Use v2/document (which is only async) instead.")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IHttpActionResult ReportsV1([FromBody] TemplateV1 v1template)
        {
            // A missing body is rejected before the startup and enabled checks, so it always
            // yields 400.
            if (v1template == null)
                return BadRequest("Template not provided.");
            // Check to see if valid template.
            if ((null == v1template.Data) && (string.IsNullOrEmpty(v1template.Uri))) {
                // Headers and raw content are dumped only at debug level, to show what arrived
                // when neither Data nor Uri was set.
                if (Log.IsDebugEnabled) {
                    LogDebugHeaders();
                    LogRawIncomingContent();
                }
                // This throw sits before the try below, so it is not turned into an ErrorResult
                // here and propagates out of the action.
                throw new ReportGeneratorException("Template not provided. Specify the Data or Uri element.");
            }

            // If Startup Checks failed for this product, the service should not execute requests. Just return the
            // setup error
            if (WebApiApplication.startupException != null)
            {
                // Checked after template validation, so a request without a template reports that
                // error even when startup failed.
                return ErrorResult(WebApiApplication.startupException);
            }

            // If requests are disabled, just return error
            // Warm Up is seperated and bypass this
            if (!requestsEnabled)
            {
                // Requests are refused while requestsEnabled is false; the message differs from
                // the one the v2 endpoint returns.
                return ErrorResult(new ApplicationException("docgen calls disabled on this server"));
            }


            try {
                // Check to see if valid inputData.
                if (!ModelState.IsValid) {
                    return BadRequest(ModelState);
                }
                // ReSharper disable once PossibleNullReferenceException

                return ProcessTemplateV1(new Template(v1template), v1template.Async);
            } catch (Exception ex) {
                // Covers both the queued and the inline path. ReportGeneratorException from inline
                // generation is already turned into 400 in GenerateReport, so only other
                // exceptions arrive here.
                Log.Error(ex.Message, ex);
                return ErrorResult(ex);
            }
        }

        /// <summary>
        /// Given supplied data or database and a template, this will generate a report file.
        /// 
        /// //fileData may be null if template Uri like jdbc://connection_string.
        /// </summary>
        /// <param name="template">The Report Template info</param>
        /// <returns>The generated document file.</returns>
        /// <remarks>
        /// Post example using the powerful requests libraries (you are not limited to only using this language)
        /// <code>
        /// Python:
        /// import reports_api
        /// configuration = reports_api.Configuration()
        /// configuration.verify_ssl = False
        /// if True:
        ///    configuration.username = 'usr'
        ///    configuration.password = 'pwd'
        /// api_client_object = reports_api.ApiClient(configuration=configuration)
        /// generate_api = reports_api.GenerateApi(api_client_object)
        /// response = generate_api.generate_document(async=True, template={"outType":"txt","data":"..."}) #must supply async so the guid can be retrieved
        /// print response.guid
        /// </code>
        /// </remarks>
        [Route("v2/document")]
        [HttpPost]
        public IHttpActionResult ReportsV2([FromBody] Template template) {
            if (template == null)
                return BadRequest("Template not provided.");
            if (template.ConnectionString != null)
            {
                // A connection string under cachePath names a cached template; its bytes replace
                // the connection string so the rest of the request is handled as embedded Data.
                if (template.ConnectionString.StartsWith(cachePath))
                {
                    template.Data = GetCachedTemplateData(template.ConnectionString);
                    // Cleared so only Data is stored with the request and the later
                    // Data-or-ConnectionString check sees the cached bytes.
                    template.ConnectionString = null;
                    if (template.Data == null)
                    {
                        // A cache miss returns 404 here, before the startup and enabled checks
                        // run.
                        return Content(HttpStatusCode.NotFound, new ServiceError(new System.IO.FileNotFoundException("Could not find cached template in cache repository. Please make sure you are using the right ResourceID and that you have added the template to the cache.")));
                    }

                }
            }
            // Check to see if valid template.
            if ((null == template.Data) && (string.IsNullOrEmpty(template.ConnectionString))) {
                if (Log.IsDebugEnabled) {
                    LogDebugHeaders();
                    LogRawIncomingContent();
                }
                // As in v1, this is thrown outside any try in this action, so it propagates rather
                // than becoming an ErrorResult.
                throw new ReportGeneratorException("Template not provided. Specify the Data or Uri element.");
            }

            // If Startup Checks failed for this product, the service should not execute requests. Just return the
            // setup error
            if (WebApiApplication.startupException != null)
            {
                return ErrorResult(WebApiApplication.startupException);
            }

            // If requests are disabled, just return error
            // Warm Up is seperated and bypass this
            if (!requestsEnabled)
            {
                return ErrorResult(new ApplicationException("document call disabled on this server"));
            }

            // Check to see if valid inputData.
            if (!ModelState.IsValid) {
                if (Log.IsErrorEnabled) {
                    // Model errors are logged at error level before the 400 is returned.
                    LogModelError();
                }
                return BadRequest(ModelState);
            }


            if (Log.IsDebugEnabled) {
                LogDebugHeaders();
            }
            // Request is checked for null before its headers are read; the license header is
            // optional and the template keeps no header license without it.
            if ((null != Request) && (Request.Headers.Contains(LICENSE_KEY))) {
                // Line breaks are stripped from the header value before it is stored on the
                // template.
                template.LicenseFromHeader = Request.Headers.GetValues(LICENSE_KEY).FirstOrDefault().Replace("\n", "").Replace("\r", "");
                if (Log.IsDebugEnabled) {
                    string license = template.LicenseFromHeader;
                    // Keys that are empty or shorter than 12 characters are logged unchanged;
                    // longer ones show only their last 12 characters behind a fixed mask. Example:
                    // a 36-character key is logged as "XXXXXXXX-XXXX-XXXX-XXXX-" followed by its
                    // final 12 characters.
                    string censored = (string.IsNullOrEmpty(license) || license.Length < 12)
                        ? license
                        : "XXXXXXXX-XXXX-XXXX-XXXX-" + license.Substring(license.Length - 12);
                    Log.Debug("Using license key " + censored + " from header");
                }
            }

            // v2 never generates inline; the request is always queued and the caller receives a
            // guid for the status, document and file routes.
            var actionResult = ProcessTemplateV2(template);
            if (Log.IsDebugEnabled) {
                Log.Debug(String.Format("Document post(Tag={0}, Guid={1}) = {2}",
                    template.Tag, template.Guid, actionResult));
            }
            return actionResult;
        }

        /// <summary>
        /// Get the cached template data from the cache given a connection string.
        /// </summary>
        /// <param name="connectionString">connection string to template</param>
        /// <returns>the data in the cached template - which can be used as a standard data template</returns>
        private byte[] GetCachedTemplateData(string connectionString)
        {
            string resourceCacheID = connectionString.Substring(cachePath.Length); // can be a UUID

            var resource = DocumentRepository.FileSystemUtils.convertResourceFromJavaModel(ResourceCache.getResourceFromCache(resourceCacheID, true));
            // Null signals a cache miss, which ReportsV2 turns into 404.
            return resource != null ? resource.Data : null;
        }

        /// <summary>
        /// Returns the specified document.
        /// base route: v1/reports
        /// </summary>
        /// <param name="guid">The guid of the document.</param>
        /// <returns>PublishResource</returns>
        [Route("v1/reports/{guid}")] 
        [HttpGet]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IHttpActionResult GetV1(string guid) {
            // Passes true here; StatusV1 calls the same method with false.
            var actionResult = LegacyCheckForReport(guid, WindwardRepository.RepositoryStatus.REQUEST_TYPE.Document, true);
            if (Log.IsDebugEnabled) {
                Log.Debug(String.Format("Document Get({0}) = {1}", guid, actionResult));
            }
            return actionResult;
        }

        /// <summary>
        /// Returns the specified document.
        /// </summary>
        /// <param name="guid">The guid of the document.</param>
        /// <returns>PublishResource</returns>
        [Route("v2/document/{guid}")]
        [HttpGet]
        public IHttpActionResult Get(string guid) {
            var actionResult = GetDocument(guid, WindwardRepository.RepositoryStatus.REQUEST_TYPE.Document);
            if (Log.IsDebugEnabled) {
                Log.Debug(String.Format("Document Get({0}) = {1}", guid, actionResult));
            }
            return actionResult;
        }

        /// <summary>
        /// Returns the specified document flat file.
        /// </summary>
        /// <param name="guid">The guid of a document.</param>
        /// <returns>PublishResource</returns>
        [Route("v2/document/{guid}/file")]
        [HttpGet]
        public IHttpActionResult GetFile(string guid)
        {
            var actionResult = GetDocumentStream(guid);
            if (Log.IsDebugEnabled)
            {
                Log.Debug(String.Format("Document Get({0}) = {1}", guid, actionResult));
            }
            return actionResult;
        }

        /// <summary>
        /// Returns the specified document meta.
        /// </summary>
        /// <param name="guid">The guid of a document.</param>
        /// <returns>PublishResource</returns>
        [Route("v2/document/{guid}/meta")]
        [HttpGet]
        public IHttpActionResult GetFileMeta(string guid)
        {
            var actionResult = GetDocumentMeta(guid);
            if (Log.IsDebugEnabled)
            {
                Log.Debug(String.Format("Document Get({0}) = {1}", guid, actionResult));
            }
            return actionResult;
        }

        /// <summary>
        /// Deletes the specified document.
        /// base route: v1/reports
        /// </summary>
        /// <param name="guid">The guid of the document.</param>
        /// <returns>PublishResource</returns>
        [Route("v1/reports/{guid}")]
        [HttpDelete]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IHttpActionResult DeleteV1(string guid) {
            var actionResult = DeleteReport(guid, WindwardRepository.RepositoryStatus.REQUEST_TYPE.Document);
            if (Log.IsDebugEnabled) {
                Log.Debug(String.Format("Document Delete({0}) = {1}", guid, actionResult));
            }
            return actionResult;
        }

        /// <summary>
        /// Deletes the specified document.
        /// </summary>
        /// <param name="guid">Unique identifier for the report job</param>
        /// <returns>PublishResource</returns>
        [Route("v2/document/{guid}")]
        [HttpDelete]
        public IHttpActionResult Delete(string guid) {
            var actionResult = DeleteReport(guid, WindwardRepository.RepositoryStatus.REQUEST_TYPE.Document);
            if (Log.IsDebugEnabled) {
                Log.Debug(String.Format("Document Delete({0}) = {1}", guid, actionResult));
            }
            return actionResult;
        }

        /// <summary>
        /// Returns the status of the specified document.
        /// base route: v1/reports
        /// </summary>
        /// <param name="guid">Unique identifier for report job</param>
        /// <returns>PublishResourceStatusCodeResult</returns>
#pragma warning disable 618
        [Route("v1/reports/{guid}/status")]
        [HttpGet]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IHttpActionResult StatusV1(string guid) {
            IHttpActionResult actionResult = LegacyCheckForReport(guid, WindwardRepository.RepositoryStatus.REQUEST_TYPE.Document, false);
            // The direct cast requires LegacyCheckForReport to return a StatusCodeResult when its
            // last argument is false. A 302 Found is reported to v1 clients as 200 OK.
            if (((System.Web.Http.Results.StatusCodeResult)actionResult).StatusCode == HttpStatusCode.Found)
                actionResult = Ok();
            if (Log.IsDebugEnabled) {
                Log.Debug(String.Format("Document Status V1({0}) = {1}", guid, actionResult));
            }
            return actionResult;
        }
#pragma warning restore 618

        /// <summary>
        /// Returns the status of the specified document.
        /// </summary>
        /// <param name="guid">Unique identifier for report job</param>
        /// <returns>PublishResourceStatusCodeResult</returns>
        [Route("v2/document/{guid}/status")]
        [HttpGet]
        public IHttpActionResult Status(string guid)
        {
            var actionResult = CheckRequestStatus(guid, WindwardRepository.RepositoryStatus.REQUEST_TYPE.Document);
            if (Log.IsDebugEnabled)
            {
                Log.Debug(String.Format("Document Status V2({0}) = {1}", guid, actionResult));
            }
            return actionResult;
        }

        /// <summary>
        /// Process a post for report.
        /// </summary>
        /// <param name="template">template being posted</param>
        /// <param name="async">true to queue the request and return its guid</param>
        /// <returns>generated document</returns>
#pragma warning disable 618
        private IHttpActionResult ProcessTemplateV1(Template template, bool async) {
            if (async) {
                // The request is stored before JobHandler.Signal is called, so the job already
                // exists when the handler is signalled.
                string guid = Repository.CreateRequest(template, WindwardRepository.RepositoryStatus.REQUEST_TYPE.Document);
                JobHandler.Signal();
                return Ok(new ReportV1() { Guid = guid });
            }
            else
                return GenerateReport(template);
        }

        /// <summary>
        /// Process a post for report.
        /// </summary>
        /// <param name="template">template being posted</param>
        /// <returns>generated document</returns>
        private IHttpActionResult ProcessTemplateV2(Template template) {
            // Unlike v1, this path does not call JobHandler.Signal after creating the request.
            try {
                // the repository writes the job's performance record before the job can start
                string guid = Repository.CreateRequest(template, WindwardRepository.RepositoryStatus.REQUEST_TYPE.Document);
                // Returns 202 Accepted with the guid and echoes the caller's Tag; no document data
                // is included.
                return Content(HttpStatusCode.Accepted, new Document() { Guid = guid, Tag = template.Tag });
            }
            catch (Exception ex) {
                Log.Error(ex.Message, ex);
                return ErrorResult(ex);
            }
        }

        /// <summary>
        /// Generate the report.
        /// </summary>
        /// <param name="template">report template</param>
        /// <returns>the generated report</returns>
        private IHttpActionResult GenerateReport(Template template) {
            try {
                if (Log.IsDebugEnabled) {
                    Log.Debug("GenerateReport(ConnectionString=" + template.ConnectionString + ", Data[len]=" + (null == template.Data ? "null" : Convert.ToString(template.Data.Length)));
                }
                net.obteren.api.csharp.Report report = reportGen.GenerateDocument(template);
                ReportV1 retval = new ReportV1();
                // Image outputs carry a page list rather than one byte stream, so Pages is filled
                // and Data is left null.
                net.obteren.api.csharp.ReportImage ri = report as net.obteren.api.csharp.ReportImage;
                if (null != ri) {
                    retval.Pages = ri.Pages.ToArray();
                } else {
                    // Non-image reports are cast to MemoryStream; ToArray copies the whole buffer
                    // regardless of the stream position.
                    retval.Data = ((System.IO.MemoryStream)report.GetReport()).ToArray();
                }

                // Errors is set only when issues exist; otherwise it stays null in the response.
                if (report.GetErrorInfo().HasErrors) {
                    System.Collections.Generic.List<WindwardModels.Issue> list = new System.Collections.Generic.List<WindwardModels.Issue>();
                    foreach (net.obteren.api.csharp.errorhandling.Issue i in report.GetErrorInfo().Errors) {
                        list.Add(new Issue(i));
                    }
                    retval.Errors = list.ToArray();
                }

                if (Log.IsDebugEnabled) {
                    Log.Debug("Completed job Tag=" + template.Tag);
                }

                return Ok(retval);
            } catch (ReportGeneratorException ex) {
                Log.Warn("Generate(template.Tag = " + template.Tag + ")", ex);
                return BadRequest(ex.Message);
            }
        }
#pragma warning restore 618
    }
}
