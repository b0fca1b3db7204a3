/*
 * Stores document-generation jobs, their results and cached templates as files, encoding each
 * job's state in names of the form guid.requesttype.status inside ReportsDir. CreateRequest and
 * DeleteReport only queue work in memory; a background worker started by the constructor writes
 * queued jobs to .pending files, runs the deletions and periodically purges old jobs. It wakes on
 * eventSignal or after timeSpanCheckOldJobs. Job handlers claim work with TakeRequest, which
 * renames .pending to .generating under a .lock file, and finish through the Save methods, which
 * write a result file and call CompleteJob to clear the other files and fire the callback.
 * ShutDown stops the worker and renames unfinished .generating files back to .pending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RESTfulEngine.Utilities;
using WindwardModels;
using WindwardRepository;

namespace RESTfulEngine.DocumentRepository
{
    public class FileSystemRepository : IRepository
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(FileSystemRepository));

        /// <summary>
        /// True when hosted by ASP.NET; decides how the constructor starts the background worker.
        /// </summary>
        private readonly bool runningOnIIS = System.Web.Hosting.HostingEnvironment.IsHosted;
        /// <summary>
        /// Auto-reset event that wakes ManageRequests early when a job or delete is queued or
        /// shutdown begins. It is created signaled, so the worker's first wait returns at once.
        /// </summary>
        private System.Threading.AutoResetEvent eventSignal;
        /// <summary>
        /// Set by ShutDown; it ends the worker loop after a final flush and stops CompleteJob from
        /// firing callbacks.
        /// </summary>
        private bool shutDown;

        /// <summary>
        /// Minimum age, by last access time, that every file of a job must reach before
        /// DeleteOldJobs removes that job.
        /// </summary>
        private readonly TimeSpan timeSpanDeleteOldJobs;
        /// <summary>
        /// Interval between purge passes and also the longest the worker sleeps between passes; it
        /// is one twenty-fourth of the delete age.
        /// </summary>
        private readonly TimeSpan timeSpanCheckOldJobs;
        private DateTime datetimeLastCheckOldJobs;
        /// <summary>
        /// Jobs accepted by CreateRequest but not yet written to disk; GetReportStatus also looks
        /// here so a fresh guid is never reported as missing.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<Template, RepositoryStatus.REQUEST_TYPE>> queueRequests;
        /// <summary>
        /// Job guids queued by DeleteReport; the worker removes their files.
        /// </summary>
        private readonly ConcurrentQueue<string> queueDeletes;

        private string ReportsDir;
        private string TemplatesDir;
        /// <summary>
        /// Priority used by GetReportStatus when one job has files in several states: the first
        /// status present in this order wins, so completed beats error, error beats generating, and
        /// so on.
        /// </summary>
        private readonly RepositoryStatus.JOB_STATUS[] jobOrder = { RepositoryStatus.JOB_STATUS.completed, RepositoryStatus.JOB_STATUS.error,
            RepositoryStatus.JOB_STATUS.generating, RepositoryStatus.JOB_STATUS.pending, RepositoryStatus.JOB_STATUS.unknown};

        public FileSystemRepository()
        {
            // Only ReportsDir is created here; TemplatesDir is used as configured.
            this.ReportsDir = FileSystemUtils.ReportsDir;
            this.TemplatesDir = FileSystemUtils.CacheDir;
            if (!Directory.Exists(ReportsDir))
                Directory.CreateDirectory(ReportsDir);

            Int32 hours;
            // The hours-delete-jobs setting: missing or non-numeric gives 24, and any value below
            // 1 becomes 1. Example: 48 gives a 48-hour delete age and a 120-minute check interval;
            // 0 becomes 1 hour with a 2.5-minute interval.
            if (!Int32.TryParse(System.Configuration.ConfigurationManager.AppSettings["hours-delete-jobs"] ?? "", out hours))
                hours = 24;
            else
                hours = Math.Max(1, hours);
            this.timeSpanDeleteOldJobs = TimeSpan.FromHours(hours);
            this.timeSpanCheckOldJobs = TimeSpan.FromMinutes(this.timeSpanDeleteOldJobs.TotalMinutes / 24);
            // The first purge runs only after one full check interval has passed since
            // construction.
            this.datetimeLastCheckOldJobs = System.DateTime.Now;
            this.queueRequests = new ConcurrentQueue<Tuple<Template, RepositoryStatus.REQUEST_TYPE>>();
            this.queueDeletes = new ConcurrentQueue<string>();

            if (Log.IsInfoEnabled)
            {
                Log.Info("starting FileSystemRepository " + (this.runningOnIIS ? "on IIS" : "on .Net") + ", Delete jobs older than " + this.timeSpanDeleteOldJobs);
                Log.Info("File repository folder = " + this.ReportsDir);
            }
            this.eventSignal = new AutoResetEvent(true);
            // Under IIS the worker is registered with the hosting environment, which passes it a
            // token that is cancelled when the application shuts down. Otherwise it runs on the
            // thread pool with a token source that nothing here cancels, so only the shutDown flag
            // stops it.
            if (runningOnIIS)
            {
                System.Web.Hosting.HostingEnvironment.QueueBackgroundWorkItem(ct => ManageRequests(ct));
            }
            else
            {
                var cts = new CancellationTokenSource();
                var token = cts.Token;
                Task.Run(() => ManageRequests(token), token);
            }
        }

        /// <summary>
        /// Optional; when set, SaveNewRequests signals it after each pass so it can call
        /// TakeRequest and pick up the new .pending files.
        /// </summary>
        private IJobHandler JobHandler { get; set; }

        public void SetJobHandler(IJobHandler handler)
        {
            if (Log.IsDebugEnabled) Log.Debug(string.Format("SetJobHandler({0})", handler));
            JobHandler = handler;
        }

        /// <summary>
        /// When the Uri service is shutdown, this will be called to save any data, etc.
        /// </summary>
        public void ShutDown()
        {
            try
            {
                if (Log.IsDebugEnabled) Log.Debug("FileSystemRepositoryShutDown() starting...");
                this.eventSignal.Set();
                // Raising the flag and signaling the event wakes ManageRequests, which then leaves
                // its loop and writes out whatever is still queued.
                this.shutDown = true;
                this.eventSignal.Set();

                // reset all unfinished jobs in the .generating state back to pending
                int cnt = 0;
                int failed = 0;
                // Each guid.type.generating file is renamed to guid.type.pending so that a worker
                // picks it up again after a restart. Names whose prefix is not a valid guid, and
                // jobs whose pending name already exists, are left untouched.
                foreach (string s in Directory.EnumerateFiles(ReportsDir, "*.generating"))
                {
                    RepositoryStatus.JOB_STATUS jobStatus;
                    RepositoryStatus.REQUEST_TYPE requestType;
                    string guid = GetFilenameParams(s, out jobStatus, out requestType);
                    if (GuidUtils.IsValidGuid(guid))
                    {
                        string nfilename = FileSystemUtils.GetFullFilename(guid + "." + requestType.ToString().ToLower() + ".pending");
                        if (!File.Exists(nfilename))
                        {
                            try
                            {
                                string lock_filename = FileSystemUtils.GetFullFilename(guid + ".lock");
                                // Opening the guid's .lock file with FileShare.None keeps
                                // CheckForJobAvailabilityAndLock from claiming the same job during
                                // the rename; the lock file is removed afterward.
                                using (new FileStream(lock_filename, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None))
                                {
                                    File.Move(s, nfilename);
                                    cnt++;
                                    if (Log.IsDebugEnabled) Log.Debug("Move(" + s + ", " + nfilename + ") succeeded. " + guid + " reset to pending");
                                }
                                File.Delete(lock_filename);
                            }
                            catch (Exception ex)
                            {
                                Kailua.net.windward.utils.Trap.trap();
                                // A job that cannot be reverted is counted and logged, and the
                                // scan continues with the remaining files.
                                failed++;
                                if (Log.IsWarnEnabled) Log.Warn("Move(" + s + ", " + nfilename + ") failed due to " + ex.Message +
                                    ". Job will be lost.", ex);
                            }
                            if (Log.IsInfoEnabled) Log.Info(string.Format("Repository reverted {0} jobs back to pending.", cnt) +
                                (failed == 0 ? "" : string.Format(" Failed to revert {0} jobs.", failed)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Log.IsWarnEnabled) Log.Warn("ShutDown() failed", ex);
                throw;
            }
        }

        private void ManageRequests(CancellationToken ct)
        {
            // Each pass writes queued jobs to disk, runs queued deletes, and purges old jobs once
            // the check interval has elapsed. It then sleeps until eventSignal is set, the token
            // is cancelled, or the interval times out.
            while (!shutDown && !ct.IsCancellationRequested)
            {
                SaveNewRequests();
                ProcessDeleteRequests();
                if (this.datetimeLastCheckOldJobs + this.timeSpanCheckOldJobs < DateTime.Now)
                {
                    DeleteOldJobs();
                    this.datetimeLastCheckOldJobs = DateTime.Now;
                }
                WaitHandle.WaitAny(new[] { eventSignal, ct.WaitHandle }, this.timeSpanCheckOldJobs);
            }
            // keep the jobs and deletes that were accepted before the stop
            SaveNewRequests();
            ProcessDeleteRequests();

            if (Log.IsDebugEnabled) Log.Debug("FileSystemRepository management worker stopped");
        }

        private void SaveNewRequests()
        {
            // a job leaves the queue only once its file is written, so its status is always found
            Tuple<Template, RepositoryStatus.REQUEST_TYPE> jt;
            // Peeking and dequeuing only after the write keeps the job visible to
            // GetReportStatus's queue lookup until its .pending file exists. A failed write still
            // dequeues the job, which is logged as lost.
            while (this.queueRequests.TryPeek(out jt))
            {
                try
                {
                    // Example: a Document request produces guid.document.pending; the lowercased
                    // type name is what GetFilenameParams later parses back.
                    string fileName = jt.Item1.Guid + "." + jt.Item2.ToString().ToLower() + ".pending";
                    FileSystemUtils.WriteDataContractToFile(jt.Item1, FileSystemUtils.GetFullFilename(fileName));
                }
                catch (Exception ex)
                {
                    Log.Error("Error trying to save request " + jt.Item1.Guid + " to disk. Job lost.", ex);
                }
                this.queueRequests.TryDequeue(out jt);
            }

            // The handler is signaled after every pass, even when nothing new was written.
            if (JobHandler != null)
                JobHandler.Signal();
        }

        private void ProcessDeleteRequests()
        {
            string guid;
            // Every file in ReportsDir whose name starts with the guid and a dot is deleted. An
            // exception stops the work on that guid only, and the loop moves on to the next queued
            // guid.
            while (this.queueDeletes.TryDequeue(out guid))
            {
                try
                {
                    int cnt = 0;
                    foreach (string s in Directory.EnumerateFiles(ReportsDir, guid + ".*"))
                    {
                        File.Delete(s);
                        cnt++;
                    }
                    // One or two matching files is treated as the normal case, such as a result
                    // file plus a generated document; any other count, including zero, is only
                    // logged.
                    if ((cnt != 1) && (cnt != 2) && (Log.IsWarnEnabled))
                        Log.Warn(string.Format("DeleteReport({0}) found {1} matching file(s).", guid, cnt));
                }
                catch (Exception ex)
                {
                    Log.Error("Error trying to delete request " + guid + " from disk.", ex);
                }
            }
        }

        private void DeleteOldJobs()
        {
            // Cutoff moment: a file last accessed before dt is old. Example: with a 24-hour delete
            // age, anything untouched since this time yesterday.
            DateTime dt = DateTime.Now - this.timeSpanDeleteOldJobs;

            // Used as a set of candidate guids; the values are always null.
            Dictionary<string, string> guids = new Dictionary<string, string>();
            foreach (string s in Directory.GetFiles(ReportsDir))
            {
                var fi = new FileInfo(s);
                if (fi.LastAccessTime < dt)
                {
                    // Two extension strips reduce guid.docgen.complete to guid.docgen and then to
                    // guid. guid.pdf also reduces to guid, because a bare guid has no dot left to
                    // strip.
                    string guid = Path.GetFileNameWithoutExtension(fi.Name);
                    guid = Path.GetFileNameWithoutExtension(guid);
                    if (GuidUtils.IsValidGuid(guid) && !guids.ContainsKey(guid))
                        guids.Add(guid, null);
                }
            }

            if (guids.Count == 0)
                return;

            foreach (KeyValuePair<string, string> kv in guids)
            {
                var list = new List<string>();
                // A single file for the job accessed at or after the cutoff clears the list and
                // stops the scan, so the job is kept whole.
                foreach (string s in Directory.EnumerateFiles(ReportsDir, kv.Key + ".*"))
                {
                    var fi = new FileInfo(s);
                    if (fi.LastAccessTime >= dt)
                    {
                        list.Clear();
                        break;
                    }
                    list.Add(s);
                }
                if (list.Count != 0)
                {
                    // A failure stops deleting the rest of that job's files and is logged; the
                    // other jobs are still processed.
                    try
                    {
                        foreach (string s in list)
                        {
                            File.Delete(s);
                        }
                        if (Log.IsInfoEnabled) Log.Info("Deleted abandoned job " + kv.Key);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error trying to delete all files for " + kv.Key + " from disk.", ex);
                    }
                }
            }
        }

        #region IRepository
        /// <summary>
        /// Create a new job request and store it in the repository. 
        /// </summary>
        /// <param name="template">The template to be processed.</param>
        /// <param name="requestType">The type of reuest. Always REQUEST_TYPE.DOCGEN.</param>
        /// <returns>Any message (such as job Id) to be returned to the caller.</returns>
        public string CreateRequest(Template template, RepositoryStatus.REQUEST_TYPE requestType)
        {
            try
            {
                // Lowercases the output format and gives the template a new guid, replacing any it
                // carried. For Document requests with performance logging on, it writes a starting
                // .docPerformance record. It then queues the job and wakes the worker. The guid is
                // returned before any job file exists, which is why GetReportStatus checks the
                // queue first.
                if (template.OutputFormat != null)
                    template.OutputFormat = template.OutputFormat.ToLower();
                template.Guid = Guid.NewGuid().ToString();
                if (FileSystemUtils.PerfLogging && requestType == RepositoryStatus.REQUEST_TYPE.Document)
                    SaveDocumentPerformanceObject(new DocumentPerformance(template.Guid), template.Guid);
                // The job is queued before the event is set, so the worker it wakes already sees
                // it.
                this.queueRequests.Enqueue(new Tuple<Template, RepositoryStatus.REQUEST_TYPE>(template, requestType));
                this.eventSignal.Set();
                return template.Guid;
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("CreateRequest({0}, {1})", template.Guid, requestType), ex);
                throw;
            }
        }

        /// <summary>
        /// Take the next available job for processing.
        /// </summary>
        /// <returns>The job. If there are no jobs available, this will be null.</returns>
        public RepositoryRequest TakeRequest()
        {
            try
            {
                // Pending files are tried oldest first by creation time, and the first one this
                // caller manages to claim is returned. When none can be claimed the method returns
                // null.
                foreach (var filename in GetFilesByCreationDate(ReportsDir, "*.pending", SearchOption.TopDirectoryOnly))
                {
                    RepositoryStatus.JOB_STATUS jobStatus;
                    RepositoryStatus.REQUEST_TYPE jobType;
                    var guid = GetFilenameParams(filename, out jobStatus, out jobType);

                    // Target name after claiming, e.g. guid.document.pending becomes
                    // guid.document.generating.
                    var ngenFileName = FileSystemUtils.GetFullFilename(guid + "." + jobType.ToString().ToLower() + ".generating");

                    if (CheckForJobAvailabilityAndLock(filename, ngenFileName, guid))
                    {
                        try
                        {
                            // The template is read from the renamed .generating file, because the
                            // .pending file no longer exists after the claim.
                            return new RepositoryRequest((Template)FileSystemUtils.ReadDataContractFromFile(ngenFileName, typeof(Template)), jobType);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("There was an uknown error reading Job \"" + ngenFileName + "\" from the FileSystemRepository. " +
                                "If this job specified a callback, the callback will not be called. Continuing to other files. ", ex);

                            var serviceError = new ServiceError(ex);
                            var failedTemplate = new Template { Guid = guid };
                            SaveError(failedTemplate, serviceError);
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                if (Log.IsWarnEnabled) Log.Warn("TakeRequest() failed", ex);
                throw;
            }
        }

        private bool CheckForJobAvailabilityAndLock(string filename, string jobFilename, string guid)
        {
            // The unlocked existence test is a cheap early exit. It is repeated inside lock(this)
            // because another thread of this process may have claimed the job in between.
            if (!File.Exists(filename)) return false;

            lock (this)
            {
                if (!File.Exists(filename)) return false;

                try
                {
                    string lock_filename = FileSystemUtils.GetFullFilename(guid + ".lock");
                    // An exclusive open of the guid's .lock file makes a competing claimant fail
                    // with an IOException instead of also renaming. The lock file is not deleted
                    // here.
                    using (new FileStream(lock_filename, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None))
                    {
                        File.Move(filename, jobFilename);
                        if (Log.IsDebugEnabled) Log.Debug("Move(" + filename + ", " + jobFilename + ") succeeded. " + guid + " starting processing");
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    IOException ioex = ex as IOException;
                    if (Log.IsInfoEnabled)
                    {
                        // Sharing violations are the expected result of contention and are not
                        // logged; other failures are logged at info level. Either way the method
                        // returns false.
                        if ((ioex == null) || !ioex.Message.Contains("being used by another process"))
                            Log.Info("Move(" + filename + ", " + jobFilename + ") failed due to " + ex.Message, ex);
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Save a completed report to the repository.
        /// </summary>
        /// <param name="template">The original template for the completed report.</param>
        /// <param name="document">The generated report.</param>
        public void SaveReport(Template template, Document document)
        {
            // Example: OutputFormat pdf gives guid.pdf with extension .pdf. Formats listed in
            // FileExtension.bitMapExtension skip writing the raw data file, while the Document is
            // always serialized to guid.docgen.complete.
            string fileName = template.Guid + "." + template.OutputFormat;
            string fileExtension = Path.GetExtension(fileName);
            // do not save bitmpap if reported in pages.
            if (!FileExtension.bitMapExtension.Contains(fileExtension))
                FileSystemUtils.WriteDataToFile(document.Data, fileName);

            FileSystemUtils.WriteDataContractToFile(document, FileSystemUtils.GetFullFilename(template.Guid + ".docgen.complete"));
            // CompleteJob runs after the result is written, so its cleanup keeps the .complete
            // file and removes the job's working files.
            CompleteJob(template);
        }

        /// <summary>
        /// Save an error to the repository.
        /// </summary>
        /// <param name="template">The template that generated the error.</param>
        /// <param name="error">The error that occured.</param>
        public void SaveError(Template template, ServiceError error)
        {
            // License failures are stored as .licenceError and all other errors as .error.
            // GetError checks .error first, and CompleteJob keeps both extensions.
            if (error.Type == typeof(net.obteren.util.LicenseException).FullName)
            {
                FileSystemUtils.WriteDataContractToFile(error, FileSystemUtils.GetFullFilename(template.Guid + ".licenceError"));
            }
            else
            {
                FileSystemUtils.WriteDataContractToFile(error, FileSystemUtils.GetFullFilename(template.Guid + ".error"));
            }

            CompleteJob(template);
        }

        /// <summary>
        /// Save the report's tag tree to the repository.
        /// </summary>
        /// <param name="template">The original template.</param>
        /// <param name="tree">The tag tree of the completed report.</param>
        public void SaveTagTree(Template template, TagTree tree)
        {
            // Like the other Save methods, it writes the result under a .complete name and then
            // calls CompleteJob.
            FileSystemUtils.WriteDataContractToFile(tree, FileSystemUtils.GetFullFilename(template.Guid + ".tagtree.complete"));
            CompleteJob(template);
        }

        /// <summary>
        /// Save the metincs for the completed report to the repository.
        /// </summary>
        /// <param name="template">The original template.</param>
        /// <param name="metrics">The report metrics of the completed report.</param>
        public void SaveMetrics(Template template, Metrics metrics)
        {
            FileSystemUtils.WriteDataContractToFile(metrics, FileSystemUtils.GetFullFilename(template.Guid + ".metrics.complete"));
            CompleteJob(template);
        }

        private void CompleteJob(Template template)
        {
            // delete everything but the completed file, the licenceError file, the error file or the generated doc
            foreach (string s in Directory.EnumerateFiles(ReportsDir, template.Guid + ".*"))
            {
                string ext = Path.GetExtension(s);
                // Keeps .complete, .error and .licenceError files and any file whose extension is
                // in FileExtension.fileExtension. Every other file for the guid is deleted, such
                // as its .generating or .pending entry.
                if (!s.EndsWith(".complete") && !s.EndsWith(".error") && !s.EndsWith(".licenceError") &&
                        !FileExtension.fileExtension.Contains(ext))
                    File.Delete(s);
            }

            // No callback is made once shutdown has begun, or when the template has none.
            if (shutDown || string.IsNullOrEmpty(template.Callback))
                return;

            // Each {guid} in the callback is replaced with the job's guid, e.g. a callback ending
            // in /done/{guid} ends in /done/ followed by the guid. The POST has no body and blocks
            // until the response arrives.
            string url = template.Callback.Replace("{guid}", template.Guid);
            try
            {
                using (var client = new HttpClient())
                {
                    using (var response = client.PostAsync(url, null).Result)
                    {
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            Log.Info($"Callback to {url} failed for job {template.Guid}, returned status code {response.StatusCode}");
                        }
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            Log.Info($"Callback to {url} was successful for job {template.Guid}, returned status code {response.StatusCode}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Callback failures are only logged; the job's result files are already in place
                // and stay there.
                Log.Warn("Callback for job " + template.Guid + " to url " + template.Callback + " threw exception " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Get the status for the given job guid
        /// </summary>
        /// <param name="guid">the job guid</param>
        /// <returns>The status of the job.</returns>
        public RequestStatus GetReportStatus(string guid)
        {
            try
            {
                // Jobs still in the queue are reported as pending from memory. Otherwise every
                // file for the guid, except generated documents and the .docPerformance record, is
                // parsed into a status, and the highest by jobOrder is returned. Returns null when
                // no such file exists.
                guid = GuidUtils.ValidateGuid(guid, "guid");

                // a job that is still queued has no file yet
                var queued = this.queueRequests.FirstOrDefault(q => q.Item1.Guid == guid);
                if (queued != null)
                    return new RequestStatus(RepositoryStatus.JOB_STATUS.pending, queued.Item2);

                List<RequestStatus> statuses = new List<RequestStatus>();
                foreach (string s in Directory.EnumerateFiles(ReportsDir, guid + ".*"))
                {
                    string ext = Path.GetExtension(s);
                    if (!FileExtension.fileExtension.Contains(ext) && !(".docPerformance").Contains(ext))
                    {
                        RepositoryStatus.JOB_STATUS jobStatus;
                        RepositoryStatus.REQUEST_TYPE requestType;
                        GetFilenameParams(s, out jobStatus, out requestType);

                        statuses.Add(new RequestStatus(jobStatus, requestType));
                    }
                }

                if (statuses.Count == 0)
                {
                    if (Log.IsWarnEnabled) Log.Warn("Directory.EnumerateFiles(" + ReportsDir + ", \"" + guid + ".*\") found no files.");
                    return null;
                }

                // return the furthest part of the job. So if we have a .Complete and a .Gen, return .Complete.
                foreach (var jobStatus in jobOrder)
                {
                    // Example: with guid.docgen.generating and guid.docgen.complete both present,
                    // completed comes first in jobOrder and is returned.
                    RequestStatus rs = statuses.FirstOrDefault(s => s.JobStatus == jobStatus);
                    if (rs != null)
                        return rs;
                }

                if (Log.IsWarnEnabled) Log.Warn("GetReportStatus(" + ReportsDir + ", " + guid + ") found no matching files.");
                return null;
            }
            catch (Exception ex)
            {
                if (Log.IsWarnEnabled) Log.Warn("GetReportStatus(" + guid + ") failed", ex);
                throw;
            }
        }

        /// <summary>
        /// Get the report with the given guid from the repository.
        /// </summary>
        /// <param name="guid">The guid of the job</param>
        /// <returns>The completed report, or null if that report does not exist.</returns>
        public Document GetReport(string guid)
        {
            guid = GuidUtils.ValidateGuid(guid, "guid");

            // Only the first match is read and returned. Reaching the code after the loop means no
            // completed report file exists.
            foreach (string s in Directory.EnumerateFiles(ReportsDir, guid + ".docgen.complete"))
                return (Document)FileSystemUtils.ReadDataContractFromFile(s, typeof(Document));

            Kailua.net.windward.utils.Trap.trap();
            if (Log.IsWarnEnabled) Log.Warn("GetReport(" + guid + ") found no matching file.");
            return null;
        }

        /// <summary>
        /// Get the report's metadata with the given guid from the repository.
        /// </summary>
        /// <param name="guid">The guid of the job</param>
        /// <returns>The report's metadata, or null if that report does not exist.</returns>
        public DocumentMeta GetReportMeta(string guid)
        {
            guid = GuidUtils.ValidateGuid(guid, "guid");

            foreach (string s in Directory.EnumerateFiles(ReportsDir, guid + ".docgen.complete"))
            {
                Document genDoc = (Document)FileSystemUtils.ReadDataContractFromFile(s, typeof(Document));
                // The metadata is built from the full Document read from disk; see SetReportMeta.
                return SetReportMeta(genDoc);
            }

            Kailua.net.windward.utils.Trap.trap();
            if (Log.IsWarnEnabled) Log.Warn("GetReportMeta(" + guid + ") found no matching file.");
            return null;
        }

        /// <summary>
        /// Get the error with the given job guid from the repository
        /// </summary>
        /// <param name="guid">the job guid</param>
        /// <returns>The error that has occurred.</returns>
        public ServiceError GetError(string guid)
        {
            guid = GuidUtils.ValidateGuid(guid, "guid");

            // The .error file is checked before the .licenceError file. Null means neither exists.
            string path = (ReportsDir) + "\\" + guid + ".error";
            if (File.Exists(path))
                return (ServiceError)FileSystemUtils.ReadDataContractFromFile(path, typeof(ServiceError));

            path = (ReportsDir) + "\\" + guid + ".licenceError";
            if (File.Exists(path))
                return (ServiceError)FileSystemUtils.ReadDataContractFromFile(path, typeof(ServiceError));

            Kailua.net.windward.utils.Trap.trap();
            if (Log.IsWarnEnabled) Log.Warn("GetError(" + guid + ") found no matching file.");
            return null;
        }

        /// <summary>
        /// Get the tag tree with the given guid from the repository.
        /// </summary>
        /// <param name="guid">The guid of the job</param>
        /// <returns>The tag tree, or null if that tag tree does not exist.</returns>
        public TagTree GetTagTree(string guid)
        {
            guid = GuidUtils.ValidateGuid(guid, "guid");

            foreach (string s in Directory.EnumerateFiles(ReportsDir, guid + ".tagtree.complete"))
                return (TagTree)FileSystemUtils.ReadDataContractFromFile(s, typeof(TagTree));

            Kailua.net.windward.utils.Trap.trap();
            if (Log.IsWarnEnabled) Log.Warn("GetTagTree(" + guid + ") found no matching file.");
            return null;
        }

        /// <summary>
        /// Get the report metrics with the given guid from the repository.
        /// </summary>
        /// <param name="guid">The guid of the job</param>
        /// <returns>The report metrics, or null if those metrics do not exist.</returns>
        public Metrics GetMetrics(string guid)
        {
            guid = GuidUtils.ValidateGuid(guid, "guid");

            // Metrics are stored only by SaveMetrics, under guid.metrics.complete.
            foreach (string s in Directory.EnumerateFiles(ReportsDir, guid + ".metrics.complete"))
                return (Metrics)FileSystemUtils.ReadDataContractFromFile(s, typeof(Metrics));

            Kailua.net.windward.utils.Trap.trap();
            if (Log.IsWarnEnabled) Log.Warn("GetMetrics(" + guid + ") found no matching file.");
            return null;
        }

        /// <summary>
        /// Delete the report with the given guid from the repository.
        /// </summary>
        /// <param name="guid">The guid of the job.</param>
        public void DeleteReport(string guid)
        {
            guid = GuidUtils.ValidateGuid(guid, "guid");

            // Deletion is left to the worker, so the method returns before any file is removed. A
            // status query right after it can still find the job.
            this.queueDeletes.Enqueue(guid);
            this.eventSignal.Set();
        }

        /// <summary>
        /// Save/Store the record of performance while running a document
        /// </summary>
        /// <param name="data">the data to save</param>
        /// <param name="guid">The job guid</param>
        public void SaveDocumentPerformanceObject(DocumentPerformance data, string guid)
        {
            guid = GuidUtils.ValidateGuid(guid, "guid");

            // Stored beside the job's files. GetReportStatus skips this file, and CompleteJob
            // deletes it unless its extension is in FileExtension.fileExtension.
            string path = FileSystemUtils.GetFullFilename(guid + ".docPerformance");
            FileSystemUtils.WriteDataContractToFile(data, path);
        }

        /// <summary>
        /// Get the DocumentPerformance record for the specified job
        /// </summary>
        /// <param name="guid">the job guid</param>
        /// <returns>The performance record of the job.</returns>
        public DocumentPerformance GetDocumentPerformance(string guid)
        {
            guid = GuidUtils.ValidateGuid(guid, "guid");

            // a job queued while performance logging was off has no record: it starts one now
            string path = FileSystemUtils.GetFullFilename(guid + ".docPerformance");
            if (!File.Exists(path))
                return new DocumentPerformance(guid);
            return (DocumentPerformance)FileSystemUtils.ReadDataContractFromFile(path, typeof(DocumentPerformance));
        }
        #endregion

        #region CacheRepository
        /// <summary>
        /// This will store the given template in the cache repository
        /// </summary>
        /// <param name="template">the template to store</param>
        public void SaveTemplate(CachedResource template)
        {
            String filePath = GetResourceCachePath(template.ResourceID);

            // An existing entry is never overwritten; reusing a ResourceID throws until that
            // template is deleted.
            if (File.Exists(filePath))
            {
                throw new Exception("Template with ResourceID {" + template.ResourceID + "} already exists. Please use a different ResourceID or delete the existing template.");
            }

            FileSystemUtils.WriteDataContractToFile(template, filePath);
        }

        /// <summary>
        /// This will read and return the template with the resourceID provided from the cache repository
        /// </summary>
        /// <param name="resourceID">the template to return</param>
        /// <returns>The template with the given id</returns>
        public CachedResource GetResource(String resourceID)
        {
            String filePath = GetResourceCachePath(resourceID);

            if (File.Exists(filePath))
            {
                return (CachedResource)FileSystemUtils.ReadDataContractFromFile(filePath, typeof(CachedResource));
            }
            if (Log.IsWarnEnabled)
            {
                Log.Warn("Get Template (ID: " + resourceID + ") found no matching file.");
            }

            return null;
        }

        /// <summary>
        /// This will delete the template with the given resourceID
        /// </summary>
        /// <param name="resourceID">the template to delete</param>
        public void DeleteResource(String resourceID)
        {
            String filePath = GetResourceCachePath(resourceID);

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                return;
            }
            // Deleting an ID that has no cache file throws, which the controller reports as 404.
            throw new FileNotFoundException("Could not find file with ID " + resourceID + " to delete in the cache repository.");
        }
        #endregion

        #region Misc
        private string GetResourceCachePath(String resourceID)
        {
            // Builds the cache path cacheRoot plus ResourceID plus .resourceCache, and rejects IDs
            // whose resolved path falls outside the cache folder. Example: with root C:\cache\ the
            // ID a gives C:\cache\a.resourceCache, while ..\x resolves to C:\x.resourceCache and
            // fails the prefix check.
            if (string.IsNullOrWhiteSpace(resourceID))
            {
                throw new ArgumentException("ResourceID must not be empty.", nameof(resourceID));
            }

            string cacheRoot = Path.GetFullPath(this.TemplatesDir);
            // The trailing separator makes the prefix test match only paths inside the folder, so
            // a sibling such as C:\cacheX does not pass a check against C:\cache\.
            if (!cacheRoot.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
                !cacheRoot.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                cacheRoot += Path.DirectorySeparatorChar;
            }

            string filePath = Path.GetFullPath(Path.Combine(cacheRoot, resourceID + ".resourceCache"));
            if (!filePath.StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("ResourceID must resolve inside the cache repository.", nameof(resourceID));
            }

            return filePath;
        }

        private string GetIp()
        {
            // Returns the fifth address the DNS lookup gives for this host name; it throws when
            // fewer than five are listed.
            return System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList[4].ToString();
        }

        private List<string> GetFilesByCreationDate(string path, string searchPatterns, 
            SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            var dinfo = new DirectoryInfo(path);
            // Files are ordered oldest creation time first, and the returned names are full paths
            // under ReportsDir.
            var query = dinfo.EnumerateFiles(searchPatterns, searchOption).OrderBy(t => t.CreationTime).Select(t => t.Name).Distinct();

            var result = new List<string>();
            foreach (var s in query)
            {
                result.Add(Path.Combine(this.ReportsDir, s));
            }

            return result;
        }

        private string GetFilenameParams(string fileName, out RepositoryStatus.JOB_STATUS jobStatus, out RepositoryStatus.REQUEST_TYPE requestType)
        {
            fileName = Path.GetFileName(fileName);
            // Example: abc.document.pending gives the status parsed from .pending and the type
            // parsed from .document, and returns abc. A name with a single dot, such as
            // abc.pending, gets the unknown request type.
            jobStatus = RepositoryStatus.StringToJobStatus(Path.GetExtension(fileName));
            string name = Path.GetFileNameWithoutExtension(fileName);         // remove .pending
            name = Path.GetExtension (name);                        // grab .generate
            if (string.IsNullOrEmpty(name))
                requestType = RepositoryStatus.REQUEST_TYPE.unknown;
            else
                requestType = RepositoryStatus.StringToRequestType(name);

            // The guid is everything before the first dot of the file name.
            return fileName.Substring(0, fileName.IndexOf('.'));
        }

        //Sets the DocumentMeta object based on the Document object passed in
        internal DocumentMeta SetReportMeta(Document genDoc)
        {
            DocumentMeta docMeta = new DocumentMeta();
            docMeta.Guid = genDoc.Guid;
            docMeta.NumberOfPages = genDoc.NumberOfPages;
            docMeta.ImportInfo = genDoc.ImportInfo;
            docMeta.Tag = genDoc.Tag;
            docMeta.Errors = genDoc.Errors;

            if (genDoc.Pages == null)
            {
                // When the document has no Pages, the file Uri is derived from the current request
                // URL by dropping its last four characters and appending file, so a URL ending in
                // meta becomes one ending in file. This needs an active HTTP request context.
                String uri = System.Web.HttpContext.Current.Request.Url.AbsoluteUri;
                uri = uri.Substring(0, uri.Length - 4);
                docMeta.Uri = uri + "file";
            }
            return docMeta;
        }
        #endregion
    }
}
