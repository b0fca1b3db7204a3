/*
 * Exercises the file-system job repository directly, without HTTP. Each test runs on the
 * repository that OnOwnRepository hands it and checks the files written under FileSystemUtils and
 * the job states reported. A job moves from pending through generating to completed or error, and
 * ShutDown puts a job that was taken but not finished back to pending. A custom IJobHandler holds
 * the worker in its Signal call so that a new job can be observed while it is still queued.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using net.obteren.util;
using Newtonsoft.Json;
using RESTfulEngine.DocumentRepository;
using WindwardModels;
using WindwardRepository;
using Xunit;

namespace RESTfulEngine.Tests
{
    /// <summary>The rules of the file-system job repository.</summary>
    public class RepositoryTests : Service
    {
        /// <summary>
        /// Null when the repository has no status for the guid.
        /// </summary>
        private static RepositoryStatus.JOB_STATUS? StatusOf(IRepository repository, string guid)
        {
            return repository.GetReportStatus(guid)?.JobStatus;
        }

        [Fact]
        public void RequestMovesPendingGeneratingCompleted()
        {
            OnOwnRepository(repository =>
            {
                // Every kind of field is filled, so the round trip through the repository can be
                // compared as JSON below.
                var template = new Template
                {
                    Data = Hello, OutputFormat = "PDF", LicenseFromHeader = "key", Tag = "t", Timeout = 5,
                    Properties = new[] { new Property { Name = "n", Value = "v" } },
                    Parameters = new[] { new Parameter { Name = "p", WrappedValue = new ParameterValue { Value = 3L } } },
                    Datasources = new[] { new Datasource { Name = "d", Type = "xml", Data = Hello, Datasets = new[] { new Dataset { Name = "s", Query = "q" } } } }
                };
                string guid = repository.CreateRequest(template, RepositoryStatus.REQUEST_TYPE.Document);
                RepositoryRequest request = null;
                // TakeRequest is retried until it hands out the job. Taking the job moves it to
                // generating, and with no other job queued a second take returns null.
                Assert.True(Eventually(() => (request = repository.TakeRequest()) != null));
                Assert.Equal(RepositoryStatus.REQUEST_TYPE.Document, request.Type);
                // Equal serialized JSON shows that the stored template kept every field.
                Assert.Equal(JsonConvert.SerializeObject(template), JsonConvert.SerializeObject(request.Template));
                Assert.Equal(RepositoryStatus.JOB_STATUS.generating, StatusOf(repository, guid));
                Assert.Null(repository.TakeRequest());

                repository.SaveReport(request.Template, new Document { Guid = guid, Data = Hello });
                Assert.Equal(RepositoryStatus.JOB_STATUS.completed, StatusOf(repository, guid));
                Assert.Equal(Hello, repository.GetReport(guid).Data);
                // The document is also written as a file named by the guid and the lower-cased
                // output format, here guid.pdf.
                Assert.Equal(Hello, File.ReadAllBytes(FileSystemUtils.GetFullFilename(guid + ".pdf")));
            });
        }

        [Fact]
        public void ShutDownPutsGeneratingJobBackToPending()
        {
            OnOwnRepository(repository =>
            {
                string guid = repository.CreateRequest(new Template { Data = Hello }, RepositoryStatus.REQUEST_TYPE.Metrics);
                RepositoryRequest request = null;
                Assert.True(Eventually(() => (request = repository.TakeRequest()) != null));
                Assert.Equal(guid, request.Template.Guid);

                // ShutDown puts the taken but unfinished job back to pending, so the next
                // TakeRequest hands out the same Metrics job again.
                repository.ShutDown();
                Assert.Equal(RepositoryStatus.JOB_STATUS.pending, StatusOf(repository, guid));
                Assert.Equal(RepositoryStatus.REQUEST_TYPE.Metrics, repository.TakeRequest().Type);
            });
        }

        /// <summary>Holds the repository's worker once it has written a job file, until the test lets it go.</summary>
        private class HoldingJobHandler : IJobHandler
        {
            public readonly ManualResetEventSlim Holding = new ManualResetEventSlim(), Go = new ManualResetEventSlim();

            public void Signal()
            {
                // The handler blocks only when a .pending job file exists in ReportsDir. Otherwise
                // Signal returns at once and the worker is not held.
                if (!Directory.EnumerateFiles(FileSystemUtils.ReportsDir, "*.pending").Any())
                    return;
                // Holding tells the test that the worker is parked, and Go.Wait keeps it there
                // until the test sets Go.
                Holding.Set();
                Go.Wait();
            }

            public void ShutDown()
            {
            }
        }

        [Fact]
        public void NewJobIsPendingAtOnceWithItsPerformanceRecordAndKeptThroughShutDown()
        {
            OnOwnRepository(repository =>
            {
                var handler = new HoldingJobHandler();
                repository.SetJobHandler(handler);
                repository.CreateRequest(new Template { Data = Hello }, RepositoryStatus.REQUEST_TYPE.Metrics);
                // While the handler holds the worker, no job is taken, so the next request's state
                // can be read before any processing.
                Assert.True(handler.Holding.Wait(TimeSpan.FromSeconds(20)));

                // While the worker is held, the new job stays queued.
                FileSystemUtils.PerfLogging = true;
                string guid;
                try
                {
                    guid = repository.CreateRequest(new Template { Data = Hello }, RepositoryStatus.REQUEST_TYPE.Document);
                    Assert.Equal(RepositoryStatus.JOB_STATUS.pending, StatusOf(repository, guid));
                    // With PerfLogging on, creating a request also writes a guid.docPerformance
                    // file.
                    Assert.True(File.Exists(FileSystemUtils.GetFullFilename(guid + ".docPerformance")));
                }
                finally
                {
                    FileSystemUtils.PerfLogging = false;
                }
                string unrecorded = Guid.NewGuid().ToString();
                // Asking for the performance of an unknown guid returns a record carrying that
                // guid, not null.
                Assert.Equal(unrecorded, repository.GetDocumentPerformance(unrecorded).Guid);

                // Accepted before the stop, it is written all the same.
                repository.ShutDown();
                // Releasing the worker after ShutDown lets the queued Document job be handed out.
                // The loop keeps taking requests until the one with this guid comes out.
                handler.Go.Set();
                RepositoryRequest request = null;
                Assert.True(Eventually(() => (request = repository.TakeRequest()) != null && request.Template.Guid == guid));
            });
        }

        [Fact]
        public void ErrorsAreStoredAndReportedAsError()
        {
            OnOwnRepository(repository =>
            {
                var licence = new Template { Guid = Guid.NewGuid().ToString() };
                // A LicenseException is stored in a .licenceError file and the other exception in
                // an .error file. Both give the error status.
                repository.SaveError(licence, new ServiceError(new LicenseException("refused")));
                var other = new Template { Guid = Guid.NewGuid().ToString() };
                repository.SaveError(other, new ServiceError(new InvalidOperationException("broken")));

                Assert.True(File.Exists(FileSystemUtils.GetFullFilename(licence.Guid + ".licenceError")));
                Assert.True(File.Exists(FileSystemUtils.GetFullFilename(other.Guid + ".error")));
                Assert.Equal(RepositoryStatus.JOB_STATUS.error, StatusOf(repository, licence.Guid));
                Assert.Equal(RepositoryStatus.JOB_STATUS.error, StatusOf(repository, other.Guid));
                Assert.Equal("refused", repository.GetError(licence.Guid).Message);
                // GetError returns the stored message and the exception's full type name.
                Assert.Equal(typeof(InvalidOperationException).FullName, repository.GetError(other.Guid).Type);
            });
        }

        [Fact]
        public void CachedTemplateSavesReadsBackAndDeletesOnce()
        {
            OnOwnRepository(repository =>
            {
                repository.SaveTemplate(new CachedResource { ResourceID = "letter", Data = Hello, FileType = "docx" });
                // Saving a second resource with the same ResourceID throws.
                Assert.ThrowsAny<Exception>(() => repository.SaveTemplate(new CachedResource { ResourceID = "letter", Data = Hello }));
                CachedResource read = repository.GetResource("letter");
                Assert.Equal(Hello, read.Data);
                Assert.Equal("docx", read.FileType);

                repository.DeleteResource("letter");
                Assert.Null(repository.GetResource("letter"));
                // A deleted resource reads back as null, and deleting it again throws
                // FileNotFoundException.
                Assert.Throws<FileNotFoundException>(() => repository.DeleteResource("letter"));
            });
        }
    }
}
