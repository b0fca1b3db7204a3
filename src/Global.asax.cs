using RESTfulEngine.Controllers;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Web;
using System.Web.Http;
using System.Web.Hosting;
using log4net;
using log4net.Config;
using Kailua.net.windward.utils;
using net.obteren.util;
using net.obteren.api.csharp;
using api = global::net.obteren.api.csharp;
using models = WindwardModels;
using RESTfulEngine.DocumentRepository;

namespace RESTfulEngine
{
    /// <summary>
    /// Web application host that configures routing and logging and starts the report engine, then
    /// shuts down shared services when the application ends.
    /// </summary>
    public class WebApiApplication : HttpApplication
    {
        /// <summary>
        /// Our logging object used for logging messages.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(WebApiApplication));
        
        /// <summary>
        /// Exception thrown at program startup (initializing license).
        /// </summary>
        public static LicenseException startupException;

        /// <summary>
        /// Logging is configured after the routes, so any log calls made during route registration
        /// happen before log4net has read its configuration. The engine starts last so that its
        /// failure is logged.
        /// </summary>
        protected void Application_Start()
        {
            System.Web.Mvc.AreaRegistration.RegisterAllAreas();
           
            GlobalConfiguration.Configure(WebApiConfig.Register);

            // Initialize the logger
            InitLogger();

            // Initialize the reports engine
            InitLicenseAndEngine();
        }

        /// <summary>
        /// The Application_End event is fired once for the lifetime of the application. 
        /// The event gives you an opportunity to safely clean up any application resources.
        /// </summary>
        /// <remarks>
        /// NOTE: this event isn't actually fired if IIS abruptly kills the AppDomain.
        /// </remarks>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Application_End(Object sender, EventArgs e)
        {
            // The IsInfoEnabled check skips building the formatted message when info logging is
            // off.
            if ( Log.IsInfoEnabled )
            {
                Log.Info(string.Format("Shutting down app server, reason = {0}", HostingEnvironment.ShutdownReason));
            }

            // Shut down the Job Handler...close database connections, etc
            if ( ControllerBase.JobHandler != null )
                ControllerBase.JobHandler.ShutDown();

            // Shut down the Repository. 
            if ( ControllerBase.Repository != null )
                ControllerBase.Repository.ShutDown();
            
            // Shut down our shared connections
            Report.Shutdown();
        }

        /// <summary>
        /// Initializes the Engine and the License at startup. 
        /// </summary>
        public static void InitLicenseAndEngine()
        {
            try
            {
                // Set up the system properties for the Reports Engine (starting up the JVM,
                // initializes our license, etc).
                java.util.Properties sysProperties = java.lang.System.getProperties();
                // This property is set on the JVM system properties before Report.Init, so the
                // engine can read it while it initializes.
                sysProperties.put("wr.application", "RESTfulEngine");
                java.lang.System.setProperties(sysProperties);

                Report.Init();
                // The field is cleared on success so that a later successful re-init discards an
                // earlier license failure.
                startupException = null;
            }
            catch ( System.Exception initialLicExc )
            {
                // The engine isn't usable without an initialized license. 
                Log.Error("Could not initialize engine. Exception = " + initialLicExc.Message, initialLicExc);
                // Only the first LicenseException in the inner-exception chain is recorded. If the
                // chain holds none, startupException stays at whatever value it had before this
                // call.
                for ( Exception ex = initialLicExc; ex != null; ex = ex.InnerException )
                {
                    LicenseException lex = ex as LicenseException;
                    if ( lex != null )
                    {
                        startupException = lex;
                        break;
                    }
                }
                // The exception is rethrown after the license exception is recorded, so
                // Application_Start fails while startupException still reflects the cause.
                throw;
            }
        }

        /// <summary>
        /// Initializes the logging system when the application starts. 
        /// </summary>
        public static void InitLogger()
        {
            try
            {
                ExceptionFormatter exceptionFormatter = new ExceptionFormatter();

                // The log4net configuration is read from the application config file. Failures go
                // to Trace because the logger itself may not be usable.
                XmlConfigurator.Configure();

                if ( Log.IsInfoEnabled )
                {
                    Log.Info("Starting RESTful engine. Version=" + WebApiApplication.AssmVersion +
                             ", User=" + System.Environment.UserName);
                }
            }
            catch(System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Error initializing log4net in RESTful engine. Error = " + e.Message);                
            }
        }

        /// <summary>
        /// Gets the version number of this engine.
        /// </summary>
        private static string AssmVersion
        {
            get
            {
                AssemblyName name = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
                return string.Format("{0}.{1}.{2}.{3}", name.Version.Major, name.Version.Minor,
                    name.Version.Build, name.Version.Revision);
            }
        }
    }
}
