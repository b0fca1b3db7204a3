using System.Web.Http;

namespace RESTfulEngine
{
    /// <summary>
    /// Configures the Web API for first release.
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        /// Register the Web API.
        /// </summary>
        /// <param name="config"></param>
        public static void Register(HttpConfiguration config)
        {
            // Allow xml output in the web services. The default behavior
            // is to always return JSON format.
            GlobalConfiguration.Configuration.Formatters.XmlFormatter.UseXmlSerializer = true;

            // Enable Tracing on the Web Server
            config.EnableSystemDiagnosticsTracing();

            // Web API routes
            config.MapHttpAttributeRoutes();
        }
    }
}
