using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using log4net;
using RESTfulEngine.BusinessLogic;
using RESTfulEngine.DocumentRepository;
using RESTfulEngine.Utilities;
using WindwardModels;
using WindwardModels.version1;
using WindwardRepository;

namespace RESTfulEngine.Controllers
{
    /// <summary>
    /// The base of the service's controllers. It holds the parts that they share, created once on first
    /// use, and answers for a job by its guid.
    /// </summary>
    public class ControllerBase : ApiController
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ControllerBase));

        /// <summary>
        /// The name of the request header that carries a per-request licence.
        /// </summary>
        public const string LICENSE_KEY = "License";

        /// <summary>
        /// The store of the queued jobs, their results and the template cache.
        /// </summary>
        public static readonly IRepository Repository = new FileSystemRepository();

        /// <summary>
        /// Runs the queued jobs.
        /// </summary>
        public static readonly JobHandler JobHandler = new JobHandler(Repository);

        /// <summary>
        /// The template cache that the reports import from.
        /// </summary>
        public static readonly ResourceCache ResourceCache = new ResourceCache(Repository);

        /// <summary>
        /// False to refuse document requests.
        /// </summary>
        protected static bool requestsEnabled = true;

        static ControllerBase()
        {
            Repository.SetJobHandler(JobHandler);
        }

        protected IHttpActionResult ErrorResult(Exception ex)
        {
            return Content(HttpStatusCode.InternalServerError, new ServiceError(ex));
        }

        protected void LogDebugHeaders()
        {
            foreach (var header in Request.Headers)
            {
                if (header.Key != LICENSE_KEY)
                    Log.Debug("Header " + header.Key + ": " + string.Join(", ", header.Value));
            }
        }

        protected void LogRawIncomingContent()
        {
            Log.Debug("Content: " + Request.Content.ReadAsStringAsync().Result);
        }

        protected void LogModelError()
        {
            foreach (var state in ModelState)
            {
                foreach (var error in state.Value.Errors)
                {
                    Log.Error("Model error in " + state.Key + ": " +
                              (string.IsNullOrEmpty(error.ErrorMessage) ? error.Exception?.Message : error.ErrorMessage));
                }
            }
        }

        /// <summary>
        /// The status code that answers for a job: 302 completed, 202 pending or generating, 500 after an
        /// error, 404 for an unknown job and 400 for a guid that is not one.
        /// </summary>
        private static HttpStatusCode JobStatusCode(string guid)
        {
            if (!GuidUtils.IsValidGuid(guid))
                return HttpStatusCode.BadRequest;
            RequestStatus status = Repository.GetReportStatus(guid);
            switch (status?.JobStatus)
            {
                case RepositoryStatus.JOB_STATUS.completed:
                    return HttpStatusCode.Found;
                case RepositoryStatus.JOB_STATUS.pending:
                case RepositoryStatus.JOB_STATUS.generating:
                    return HttpStatusCode.Accepted;
                case RepositoryStatus.JOB_STATUS.error:
                    return HttpStatusCode.InternalServerError;
                default:
                    return HttpStatusCode.NotFound;
            }
        }

        /// <summary>
        /// The stored error after an error, else the bare status.
        /// </summary>
        private IHttpActionResult ErrorOrStatus(string guid, HttpStatusCode status)
        {
            if (status == HttpStatusCode.InternalServerError)
                return Content(status, Repository.GetError(guid));
            return StatusCode(status);
        }

        protected IHttpActionResult CheckRequestStatus(string guid, RepositoryStatus.REQUEST_TYPE type)
        {
            return StatusCode(JobStatusCode(guid));
        }

        protected IHttpActionResult GetDocument(string guid, RepositoryStatus.REQUEST_TYPE type)
        {
            HttpStatusCode status = JobStatusCode(guid);
            if (status == HttpStatusCode.Found)
                return Ok(Repository.GetReport(guid));
            return ErrorOrStatus(guid, status);
        }

        protected IHttpActionResult LegacyCheckForReport(string guid, RepositoryStatus.REQUEST_TYPE type, bool returnReport)
        {
            HttpStatusCode status = JobStatusCode(guid);
            if (!returnReport)
                return StatusCode(status);
            if (status != HttpStatusCode.Found)
                return ErrorOrStatus(guid, status);
            Document document = Repository.GetReport(guid);
            return Ok(new ReportV1
            {
                Guid = document.Guid,
                Data = document.Data,
                Pages = document.Pages,
                Errors = document.Errors
            });
        }

        protected IHttpActionResult GetDocumentStream(string guid)
        {
            HttpStatusCode status = JobStatusCode(guid);
            if (status != HttpStatusCode.Found)
                return StatusCode(status);
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(Repository.GetReport(guid).Data ?? new byte[0])
            };
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return ResponseMessage(response);
        }

        protected IHttpActionResult GetDocumentMeta(string guid)
        {
            HttpStatusCode status = JobStatusCode(guid);
            if (status != HttpStatusCode.Found)
                return StatusCode(status);
            return Ok(Repository.GetReportMeta(guid));
        }

        protected IHttpActionResult DeleteReport(string guid, RepositoryStatus.REQUEST_TYPE type)
        {
            HttpStatusCode status = JobStatusCode(guid);
            if (status == HttpStatusCode.NotFound || status == HttpStatusCode.BadRequest)
                return StatusCode(status);
            Repository.DeleteReport(guid);
            return Ok();
        }
    }
}
