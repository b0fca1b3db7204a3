/*
 * Opens a report template as a readable stream. It uses the embedded byte array when one is
 * present, and otherwise fetches the template from an external location through an access
 * provider. LoadTemplate requires at least one of the two sources and hands off to
 * LoadEmbeddedOrExternal, which prefers the bytes. External content is copied fully into memory,
 * so the returned stream stays usable after the provider response is disposed.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using WindwardModels;
using net.obteren.util.AccessProviders;
using net.obteren.util;
using WindwardReportsDrivers.net.windward.AccessProviders;

namespace RESTfulEngine.BusinessLogic {
    public class BaseGenerator {
        private readonly ILog Log = LogManager.GetLogger(typeof(BaseGenerator));

        internal Stream LoadTemplate(Template template) {
            if (template.Data == null && template.ConnectionString == null) {
                throw new ReportGeneratorException("Template not provided. Use a Data or ConnectionString element.");
            }
            return LoadEmbeddedOrExternal(template.Data, template.ConnectionString);
        }

        /// <summary>
        /// Returns null when both arguments are null. LoadTemplate rules that case out before
        /// calling.
        /// </summary>
        internal Stream LoadEmbeddedOrExternal(byte[] embeddedData, string externalUri) {
            if (embeddedData != null) {
                if (Log.IsDebugEnabled) {
                    Log.Debug(String.Format("Reading template from a byte array: length={0}", embeddedData.Length));
                }
                return new MemoryStream(embeddedData);
            }
            if (externalUri != null) {
                // A bare location that has no Url property and no AccessProvider text is wrapped
                // as a connection string, so "templates/t.docx" becomes "Url=templates/t.docx".
                if (string.IsNullOrEmpty(StringUtils.getConnectionStringProperty(externalUri, "Url")) && !externalUri.Contains("AccessProvider"))
                    externalUri = ("Url=" + externalUri);
                if (Log.IsDebugEnabled) {
                    Log.Debug("Reading template from URL: " + externalUri);
                }
                /* Note: this is a bit more complex than the java version, since in .NET we want to read the data outside the using statement.
                   This means we have to read into a memory stream, then return the memory stream. */
                using (var resp = (BaseFullAccessProvider.ResponseFull)((BaseAccessProvider)FullAccessProviderFactory.GetAccessProvider(externalUri)).readImport(externalUri, null)) {
                    MemoryStream ms = new MemoryStream();
                    resp.GetResponseStream().CopyTo(ms);
                    // The stream is rewound after the copy so the caller reads from the first
                    // byte.
                    ms.Position = 0;
                    return ms;
                }
            }
            return null;
        }
    }



}
