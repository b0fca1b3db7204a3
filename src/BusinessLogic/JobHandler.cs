/*
 * Runs queued repository jobs on one background thread, one at a time. Signal and ShutDown wake
 * the thread through a shared event. On each wake-up, the thread takes requests from the
 * repository until none is left and hands each one to the generator for its request type.
 */
using System;
using System.Threading;
using log4net;
using WindwardRepository;

namespace RESTfulEngine.BusinessLogic
{
    /// <summary>
    /// One background worker that runs the queued jobs. A signal wakes it; it then takes jobs until none
    /// is left. It looks once when it starts, so that jobs put back to pending by the last shutdown run.
    /// </summary>
    public class JobHandler : IJobHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JobHandler));

        private readonly IRepository repository;
        /// <summary>
        /// The event starts signalled, so the first WaitOne returns at once and drains any jobs
        /// already pending. Several Set calls before a wait fold into one wake-up, which is enough
        /// because each wake-up drains the whole queue.
        /// </summary>
        private readonly AutoResetEvent eventSignal = new AutoResetEvent(true);
        /// <summary>
        /// The flag is volatile so the worker thread sees ShutDown's write without a lock.
        /// </summary>
        private volatile bool shutDown;

        public JobHandler(IRepository repository)
        {
            this.repository = repository;
            new Thread(ManageJobs) { IsBackground = true, Name = "JobHandler" }.Start();
        }

        public void Signal()
        {
            eventSignal.Set();
        }

        public void ShutDown()
        {
            // The flag is set before Set so that the woken worker sees it. A job already running
            // still finishes, because the flag is checked only between jobs.
            shutDown = true;
            eventSignal.Set();
        }

        private void ManageJobs()
        {
            while (true)
            {
                eventSignal.WaitOne();
                if (shutDown)
                    break;
                try
                {
                    RepositoryRequest request;
                    while (!shutDown && (request = repository.TakeRequest()) != null)
                        RunJob(request);
                }
                catch (Exception ex)
                {
                    Log.Error("Running the queued jobs failed", ex);
                }
            }
            if (Log.IsDebugEnabled) Log.Debug("JobHandler worker stopped");
        }

        private void RunJob(RepositoryRequest request)
        {
            if (Log.IsDebugEnabled) Log.Debug(string.Format("RunJob({0}, {1})", request.Template.Guid, request.Type));
            switch (request.Type)
            {
                case RepositoryStatus.REQUEST_TYPE.Document:
                    // Wait blocks the worker until the document is done, so jobs never overlap.
                    // Request types with no case, such as unknown, are taken and then skipped.
                    new ReportGenerator().Generate(request.Template, repository).Wait();
                    break;
                case RepositoryStatus.REQUEST_TYPE.TagTree:
                    new TagTreeGenerator().TagTree(request.Template);
                    break;
                case RepositoryStatus.REQUEST_TYPE.Metrics:
                    new MetricsGenerator().Metrics(request.Template);
                    break;
            }
        }
    }
}
