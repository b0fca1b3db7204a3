/*
 * Loads a template through the inherited loader, asks the report engine for its metrics and stores
 * them in the shared repository. GetMetrics returns the result directly, while Metrics runs it as
 * a job: debug logging around the work, then saving either the metrics or, on any exception, a
 * ServiceError for the same template.
 */
using log4net;
using net.obteren.api.csharp;
using RESTfulEngine.Controllers;
using System;
using WindwardModels;

namespace RESTfulEngine.BusinessLogic
{
    public class MetricsGenerator : BaseGenerator
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MetricsGenerator));

        public TemplateMetrics GetMetrics(Template template)
        {
            var doc = LoadTemplate(template);
            return Report.GetMetrics(doc, false, template.LicenseFromHeader, false);
        }

        public void Metrics(Template template)
        {
            try
            {
                if (Log.IsDebugEnabled)
                    Log.Debug(String.Format("Metrics({0}, {1})", template, template.Guid));

                var metrics = GetMetrics(template);

                if (Log.IsDebugEnabled)
                    Log.Debug("Completed metrics job " + template.Guid);

                // Saving runs only after GetMetrics succeeds, so a failed load or engine call
                // never stores partial metrics.
                ControllerBase.Repository.SaveMetrics(template, new Metrics(template, metrics));
            }
            catch (Exception ex)
            {
                Log.Warn("Metrics(template, " + template.Guid + ")", ex);
                // The exception is swallowed here, so callers of Metrics see no failure; it is
                // recorded only as this template's error.
                ControllerBase.Repository.SaveError(template, new ServiceError(ex));
            }
        }
    }
}
