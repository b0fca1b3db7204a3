/*
 * Runs two template analysis jobs, metrics and tag tree. Each Get method loads the template stream
 * through ReportGenerator.LoadTemplate and passes it, with the license taken from the request
 * header, to the Report library, then returns the raw result. Metrics and TagTree wrap these
 * calls, log when they start and finish, and store either the result or a ServiceError in the
 * shared ControllerBase.Repository instead of rethrowing.
 */
using System.IO;
using log4net;
using net.obteren.api.csharp;
using RESTfulEngine.Controllers;

namespace RESTfulEngine.BusinessLogic
{
	public class ToolsGenerator
	{
		public static TemplateMetrics GetMetrics(WindwardModels.Template template)
		{
			var stream = ReportGenerator.LoadTemplate(template);

			return Report.GetMetrics(stream, false, template.LicenseFromHeader);
		}

		public static void Metrics(WindwardModels.Template template)
		{
			try
			{
				Log.Debug($"Metrics({template}, {template.Guid})");

				var report = GetMetrics(template);

				Log.Debug("Completed metrics job " + template.Guid);
				// The result is saved only after the analysis succeeds; if either step throws,
				// control goes to SaveError below.
				ControllerBase.Repository.SaveMetrics(template, new WindwardModels.Metrics(template, report));
			}
			catch (System.Exception ex)
			{
				Log.Warn("Metrics(template, " + template.Guid + ")", ex);
				// SaveError is not inside any try, so an exception it throws reaches the caller.
				ControllerBase.Repository.SaveError(template, new WindwardModels.ServiceError(ex));
			}
		}

		public static byte[] GetTagTree(WindwardModels.Template template)
		{
			var stream = ReportGenerator.LoadTemplate(template);

			using (var outStream = new MemoryStream())
			{
				// The tag tree goes into the in-memory buffer, and ToArray copies it out before
				// the using block disposes the buffer.
				Report.GetTagTree(stream, outStream, template.LicenseFromHeader);

				return outStream.ToArray();
			}
		}

		public static void TagTree(WindwardModels.Template template)
		{
			try
			{
				Log.Debug($"TagTree({template}, {template.Guid})");

				var report = GetTagTree(template);

				Log.Debug("Completed tagtree job " + template.Guid);
				ControllerBase.Repository.SaveTagTree(template, new WindwardModels.TagTree(template, report));
			}
			catch (System.Exception ex)
			{
				Log.Warn("TagTree(template, " + template.Guid + ")", ex);
				ControllerBase.Repository.SaveError(template, new WindwardModels.ServiceError(ex));
			}
		}
		#region Class data
		private static readonly ILog Log = LogManager.GetLogger(typeof(ToolsGenerator));
		#endregion
	}
}
