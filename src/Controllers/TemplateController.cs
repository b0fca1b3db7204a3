/*
 * Exposes HTTP endpoints under v2/templates that add, fetch and delete cached templates by their
 * ResourceID. Each action checks its input, converts between the REST CachedResource model and the
 * model ResourceCache works with through FileSystemUtils, and maps the outcome to a status code.
 * Every exception is caught and returned to the caller as a ServiceError body instead of
 * propagating out of the controller.
 */
using log4net;
using RESTfulEngine.DocumentRepository;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using WindwardModels;


namespace RESTfulEngine.Controllers
{
    /// <summary>
    /// Add and Delete Templates from/to the cache repository
    /// </summary>
    public class TemplateController : ControllerBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (ReportsController));

        public TemplateController()
        {
        }

        /// <summary>
        /// This will Add a template to the cache.
        /// </summary>
        [Route("v2/templates")]
        [HttpPost]
        public IHttpActionResult AddTemplateToCache([FromBody] CachedResource template)
        {
            try
            {
                //There should always be an ID to ensure we can reference the cached template
                if (template.ResourceID == null)
                {
                    return Content(HttpStatusCode.InternalServerError, new ServiceError(new Exception("No ResourceID provided. Please make sure to assign an ResourceID when adding a template to the template cache.")));
                }
                // A template needs at least one source, its data or a connection string; supplying
                // both also passes this check.
                if (template.Data == null && template.ConnectionString == null)
                {
                    return Content(HttpStatusCode.InternalServerError, new ServiceError(new Exception("No data or connection string provided. Please make sure to add either the template data or the connection string to the template when adding a template to the template cache.")));
                }

                Log.Debug("Adding template {" + template.ResourceID + "} to cache repository.");
                // The request body is converted to the model ResourceCache accepts before storing.
                // Any exception thrown while converting or storing lands in the catch below and is
                // returned as a 500.
                ResourceCache.AddTemplate(FileSystemUtils.convertResourceToJavaModel(template));
                // Success answers 202 with an empty CachedResource rather than the stored
                // template, so the caller must already know the ResourceID it sent.
                return Content(HttpStatusCode.Accepted, new CachedResource());
            }
            catch (Exception ex)
            {
                return Content(HttpStatusCode.InternalServerError, new ServiceError(ex));
            }
        }

        /// <summary>
        /// This will return the template in the cache with the given ID
        /// </summary>
        [Route("v2/templates/{template_ID}")]
        [HttpGet]
        public IHttpActionResult GetTemplateFromCache(String template_ID)
        {
            try
            {
                // template_ID comes from the route segment; a null value gets the same 500 error
                // as a missing ID on add.
                if (template_ID == null)
                {
                    return Content(HttpStatusCode.InternalServerError, new ServiceError(new Exception("No ResourceID provided. Please make sure to assign an ResourceID when adding a template to the template cache.")));
                }

                Log.Debug("Getting template {" + template_ID + "} from cache repository.");
                // The false argument is passed through to getResourceFromCache unchanged, and the
                // result is converted back to the REST model. The check below treats a null result
                // as an unknown ID.
                CachedResource template = FileSystemUtils.convertResourceFromJavaModel(ResourceCache.getResourceFromCache(template_ID, false));
                //Return the template if it exists, otherwise return an error
                if (template != null)
                {
                    return Ok(template);
                }
                else
                {
                    // An unknown ID is answered with 404 and a FileNotFoundException wrapped in a
                    // ServiceError.
                    return Content(HttpStatusCode.NotFound, new ServiceError(new FileNotFoundException("Could not find cached template in cache repository. Please make sure you are using the right ResourceID and that you have added the template to the cache.")));
                }
            }
            catch (Exception ex)
            {
                return Content(HttpStatusCode.InternalServerError, new ServiceError(ex));
            }
        }

        /// <summary>
        /// This will delete the template with the given id
        /// </summary>
        [Route("v2/templates/{template_ID}")]
        [HttpDelete]
        public IHttpActionResult DeleteTemplateFromCache(String template_ID)
        {
            try
            {
                Log.Debug("Deleting template {" + template_ID + "} to cache repository.");

                // Unlike the other actions, any exception raised while deleting, including one for
                // an ID that is not cached, is answered with 404 instead of 500.
                ResourceCache.DeleteResource(template_ID);
                return Content(HttpStatusCode.Accepted, new CachedResource());
            }
            catch (Exception ex)
            {
                return Content(HttpStatusCode.NotFound, new ServiceError(ex));
            }
        }
    }
}
