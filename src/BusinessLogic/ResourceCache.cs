/*
 * Caches template and image resources in two tiers: an in-memory Hashtable keyed by normalized
 * resource ID, backed by an IRepository that stores them persistently. Lookups, additions,
 * deletions and extension queries first pass the ID through NormalizeResourceId, so a path ending
 * in a cache directory and a bare ID reach the same key. A lookup checks memory, then falls back
 * to the repository and can copy the result into memory. Additions go only to the repository,
 * while deletions remove from both tiers. Resources cross the interface as one model type and are
 * converted to or from the repository model on each call.
 */
using log4net;
using RESTfulEngine.DocumentRepository;
using System;
using System.Collections;
using System.Collections.Generic;
using java.util;
using net.obteren.util.AccessProviders.models;
using net.obteren.xmlreport;
using File = System.IO.File;
using WindwardModels;
using WindwardRepository;
using System.IO;
using Kailua;
using System.Net;

namespace RESTfulEngine.BusinessLogic
{
    /// <summary>
    /// Implements caching of resources (templates/images/etc) so that they are only loaded once.
    /// </summary>
    public class ResourceCache : ICacheHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ResourceCache));
        /// <summary>
        /// Values are cast to WindwardModels.CachedResource on a hit, so a table supplied through
        /// setResourceCache must hold only that type.
        /// </summary>
        public java.util.Hashtable tempCache;
        public string cacheDir;
        private IRepository repo;

        public ResourceCache(IRepository repository)
        {
            tempCache = new java.util.Hashtable();
            cacheDir = FileSystemUtils.CacheDir;
            repo = repository;

            // The directory is created here so it already exists before the cache is used.
            if (!Directory.Exists(cacheDir))
                Directory.CreateDirectory(cacheDir);
        }
        public net.obteren.util.AccessProviders.models.CachedResource getResourceFromCache(string id, bool load)
        {
            id = NormalizeResourceId(id);

            if (tempCache.containsKey(id))
            {
                Log.Debug($"Found template {{{id}}} in template cache.");
                return FileSystemUtils.convertResourceToJavaModel((WindwardModels.CachedResource)tempCache.get(id));
            }

            // On a memory miss the repository is asked; with load false the result is returned but
            // not kept, so the next call asks the repository again.
            var resource = repo.GetResource(id);

            if (resource != null)
            {
                if (load)
                {
                    // The resource is stored under the ID the repository reports, which
                    // AddTemplate normalized before saving.
                    tempCache.put(resource.ResourceID, resource);
                    Log.Debug($"Loaded template {{{resource.ResourceID}}} from cache repository into memory.");
                }
                return FileSystemUtils.convertResourceToJavaModel(resource);
            }
            Log.Debug($"Did not fine template {{{id}}}.");
            return null;
        }

        public void clearCache()
        {
            try
            {
                Log.Info("Clearing reasource cache...");
                tempCache.clear();
                Log.Info("Cache cleard.");
            }
            catch (Exception ee)
            {
                Log.Error("Exception thrown when attempting to clear cache: ", ee);
            }
        }

        public string getFileExtension(string filename)
        {
            // With stripExtension set, "report.docx" is looked up as "report"; a missing resource
            // yields null.
            string key = NormalizeResourceId(filename, true);
            return getResourceFromCache(key, false)?.FileType;
        }

        /// <summary>
        /// This returns the live table rather than a copy, so changes made by the caller alter the
        /// cache.
        /// </summary>
        java.util.Hashtable ICacheHandler.getResourceCache()
        {
            return tempCache;
        }

        public void setResourceCache(java.util.Hashtable h)
        {
            tempCache = h;
        }

        public string getCachDir()
        { return cacheDir; }

        public void setCachDir(string str)
        { cacheDir = str; }

        public void AddTemplate(net.obteren.util.AccessProviders.models.CachedResource resource)
        {
            if (resource.Data == null)
            {
                Uri sourceUri;
                // A resource without inline data is fetched from ConnectionString, and any scheme
                // other than absolute http or https is rejected before a download starts.
                if (!Uri.TryCreate(resource.ConnectionString, UriKind.Absolute, out sourceUri)
                    || (sourceUri.Scheme != Uri.UriSchemeHttp && sourceUri.Scheme != Uri.UriSchemeHttps))
                    throw new ArgumentException("Resource location must be an absolute http or https URL.", nameof(resource));
                using (WebClient webClient = new WebClient())
                    resource.Data = webClient.DownloadData(sourceUri);
                // After the download the bytes are inline, so the URL is not saved with the
                // resource.
                resource.ConnectionString = null;
            }
            var res = FileSystemUtils.convertResourceFromJavaModel(resource);
            // The ID is normalized before saving so that it matches the keys that lookups produce.
            res.ResourceID = NormalizeResourceId(res.ResourceID);
            repo.SaveTemplate(res);
            Log.Debug($"Added template {{{resource.ResourceID}}} to cache repository.");
        }

        public void DeleteResource(string id)
        {
            id = NormalizeResourceId(id);
            tempCache.remove(id);
            repo.DeleteResource(id);
            Log.Debug($"Deleted template {{{id}}} from cache repository.");
        }

        public java.util.List getResourceListFromCache()
        {
            throw new NotSupportedException("Listing cached resources is not supported.");
        }
        /// <summary>
        /// For example, on Windows "C:\data\cache\report.docx" contains the last "\cache\" marker,
        /// so the code keeps "report.docx" and forces the extension strip, which gives "report".
        /// Any ID that still holds a separator or an invalid file-name character throws.
        /// </summary>
        private string NormalizeResourceId(string id, bool stripExtension = false)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("ResourceID must not be empty.", nameof(id));

            var cacheMarker = Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar;
            var markerIndex = id.LastIndexOf(cacheMarker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex >= 0)
            {
                id = id.Substring(markerIndex + cacheMarker.Length);
                stripExtension = true;
            }

            if (string.IsNullOrWhiteSpace(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("ResourceID contains invalid path characters.", nameof(id));

            if (stripExtension)
                id = Path.GetFileNameWithoutExtension(id);

            // Stripping can empty the ID; ".docx" yields "", which this second check rejects.
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("ResourceID must not be empty.", nameof(id));

            return id;
        }
    }
}
