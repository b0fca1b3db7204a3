/*
 * Loads a template, has the report engine write its tag tree into memory and returns those bytes.
 * TagTree runs this as a job: it logs at debug level, saves the bytes as a TagTree in the shared
 * repository, and on any exception logs a warning and saves a ServiceError for the template
 * instead of rethrowing.
 */
using log4net;
using RESTfulEngine.Controllers;
using System;
using System.IO;
using System.Web;
using net.obteren.api.csharp;
using WindwardModels;

namespace RESTfulEngine.BusinessLogic
{
	public class TagTreeGenerator : BaseGenerator
	{
        private static readonly ILog Log = LogManager.GetLogger(typeof(TagTreeGenerator));

        public byte[] GetTagTree(Template template)
        {
            var stream = LoadTemplate(template);
            using (MemoryStream msOut = new MemoryStream())
            {
                Report.GetTagTree(stream, msOut, template.LicenseFromHeader);
                // ToArray copies the stream contents, so the returned buffer stays valid after the
                // using block disposes the stream.
                return msOut.ToArray();
            }
        }

	    public void TagTree(Template template)
	    {
	        try
	        {
	            if (Log.IsDebugEnabled)
	                Log.Debug(String.Format("TagTree({0}, {1})", template, template.Guid));

	            var buffer = GetTagTree(template);

	            if (Log.IsDebugEnabled)
	                Log.Debug("Completed tagtree job " + template.Guid);

	            ControllerBase.Repository.SaveTagTree(template, new TagTree(template, buffer));
	        }
	        catch (Exception ex)
	        {
	            Log.Warn("TagTree(template, " + template.Guid + ")", ex);
	            ControllerBase.Repository.SaveError(template, new ServiceError(ex));
	        }
	    }
	}
}
