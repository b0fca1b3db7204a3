using System;
using WindwardModels;

namespace WindwardRepository
{
    /// <summary>
    /// Stores the queued jobs, their results and errors, and the template cache.
    /// </summary>
    public interface IRepository
    {
        /// <summary>The job handler that is signalled when new jobs are stored.</summary>
        void SetJobHandler(IJobHandler handler);

        /// <summary>Saves what must be kept when the service stops.</summary>
        void ShutDown();

        /// <summary>Queues a job and returns its guid.</summary>
        string CreateRequest(Template template, RepositoryStatus.REQUEST_TYPE requestType);

        /// <summary>Takes the next pending job, or null when there is none.</summary>
        RepositoryRequest TakeRequest();

        void SaveReport(Template template, Document document);

        void SaveError(Template template, ServiceError error);

        void SaveTagTree(Template template, TagTree tree);

        void SaveMetrics(Template template, Metrics metrics);

        /// <summary>The status of a job, or null for an unknown job.</summary>
        RequestStatus GetReportStatus(string guid);

        Document GetReport(string guid);

        DocumentMeta GetReportMeta(string guid);

        ServiceError GetError(string guid);

        TagTree GetTagTree(string guid);

        Metrics GetMetrics(string guid);

        void DeleteReport(string guid);

        void SaveDocumentPerformanceObject(DocumentPerformance data, string guid);

        DocumentPerformance GetDocumentPerformance(string guid);

        /// <summary>Stores a template in the template cache.</summary>
        void SaveTemplate(CachedResource template);

        /// <summary>A template from the template cache, or null.</summary>
        CachedResource GetResource(String resourceID);

        void DeleteResource(String resourceID);
    }

    /// <summary>Runs the queued jobs.</summary>
    public interface IJobHandler
    {
        /// <summary>New jobs are waiting.</summary>
        void Signal();

        void ShutDown();
    }
}
