/*
 * Serves version information on two routes. The v1 route returns only a fixed API version string.
 * The v2 route fills the API, engine and service versions from library constants and logs the
 * result at debug level.
 */
using System.Web.Http;
using System.Web.Http.Description;
using log4net;
using WindwardModels;

namespace RESTfulEngine.Controllers {
    public class VersionController : ControllerBase {

        static readonly ILog Log = LogManager.GetLogger(typeof(VersionController));

        /// <summary>
        /// Returns the versions of the engine and service.
        /// </summary>
        /// <returns></returns>
        [Route("v1/version")]
        [HttpGet]
        [ApiExplorerSettings(IgnoreApi = true)]
        public VersionInfo VersionV1() {
            // The v1 reply leaves the engine and service versions unset, so clients of this route
            // see only the API version.
            return new VersionInfo() {
                ServerApiVersion = "1.2.0"
            };
        }

        /// <summary>
        /// Returns the versions of the engine and service.
        /// </summary>
        /// <returns></returns>
        [Route("v2/version")]
        [HttpGet]
        public VersionInfo VersionV2()
        {
            var versionInfo = new VersionInfo()
            {
                ServerApiVersion = net.obteren.VersionNumbers.REST_API_VERSION,
                EngineVersion = net.obteren.api.csharp.Report.Version,
                ServiceVersion = net.obteren.VersionNumbers.VERSION_STR
            };
            // The guard skips building the formatted message when debug logging is off.
            if (Log.IsDebugEnabled)
            {
                Log.Debug(string.Format("Version Get() = {0}", versionInfo));
            }
            return versionInfo;
        }

    }
}
