/*
 * Drives the service end to end over its HTTP routes: it posts jobs, waits for their status, and
 * reads back documents, meta, errors and callbacks. The report engine writes its template back
 * unchanged, so the finished documents checked here are expected to equal the posted Hello bytes.
 * Several tests change process-wide state (WebApiApplication.startupException,
 * FileSystemUtils.PerfLogging, the postProcessor app setting and HttpContext.Current) and set it
 * back afterwards, so later tests see the defaults. Callback tests open an HttpListener on a free
 * loopback port and read the POSTs that the worker sends to it.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using net.obteren.util;
using Newtonsoft.Json.Linq;
using RESTfulEngine.Controllers;
using RESTfulEngine.DocumentRepository;
using WindwardCustomProcessing;
using WindwardModels;
using WindwardRepository;
using Xunit;

namespace RESTfulEngine.Tests
{
    /// <summary>Each job of the service, through its routes and its queued jobs.</summary>
    public class JobTests : Service
    {
        /// <summary>
        /// The v1 and v2 routes report different API versions. Only v2 also reports EngineVersion,
        /// which must equal Report.Version, the report assembly's own version.
        /// </summary>
        [Fact]
        public void VersionAnswersOnBothRoutes()
        {
            Assert.Equal("1.2.0", (string)Json(Send(HttpMethod.Get, "v1/version"))["ServerApiVersion"]);
            var v2 = Json(Send(HttpMethod.Get, "v2/version"));
            Assert.Equal("2.0.0.0", (string)v2["ServerApiVersion"]);
            Assert.Equal(net.obteren.api.csharp.Report.Version, (string)v2["EngineVersion"]);
        }

        [Fact]
        public void DocumentIsQueuedGeneratedServedAndDeleted()
        {
            // OutputFormat is sent as "TXT" and read back below as "txt", so the format is stored
            // in lower case. Tag comes back unchanged.
            string guid = PostDocument(new { Data = Hello, OutputFormat = "TXT", Tag = "mine" });
            string url = "v2/document/" + guid;
            // A finished v2 job answers its status route with 302 Found.
            Assert.Equal(HttpStatusCode.Found, StatusOf(url + "/status", HttpStatusCode.Found));

            var document = Json(Send(HttpMethod.Get, url));
            // Report.ProcessComplete writes the template's bytes unchanged, so both the document's
            // Data and the /file body equal Hello.
            Assert.Equal(Hello, Bytes(document["Data"]));
            Assert.Equal("txt", (string)document["OutputFormat"]);
            Assert.Equal("mine", (string)document["Tag"]);
            Assert.Equal(Hello, Send(HttpMethod.Get, url + "/file").Content.ReadAsByteArrayAsync().Result);

            // The meta's Uri is made from HttpContext.Current, which Mono's configuration reads beside the app's path.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // The fake request's URL is the meta route itself. The Uri is built from that URL, so
            // the expected Uri is the same base with /file at the end.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/" + url + "/meta", ""), new HttpResponse(TextWriter.Null));
            var meta = Json(Send(HttpMethod.Get, url + "/meta"));
            HttpContext.Current = null;
            Assert.Equal("http://localhost/" + url + "/file", (string)meta["Uri"]);
            // Report.NumPages returns 1, hence one page.
            Assert.Equal(1, (int)meta["NumberOfPages"]);

            // After deletion the job is gone: its status and its file both answer 404.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, url).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, StatusOf(url + "/status", HttpStatusCode.NotFound));
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, url + "/file").StatusCode);
        }

        [Fact]
        public void RequestsThatNameNoJobAreRefused()
        {
            // A v2 post with neither Data nor ConnectionString names no template and fails with
            // 500. A malformed guid gives 400, and an unknown but well-formed guid gives 404 on
            // both v2 GET and v1 DELETE.
            Assert.Equal(HttpStatusCode.InternalServerError, Send(HttpMethod.Post, "v2/document", new { OutputFormat = "txt" }).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "v2/document/not-a-guid/status").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "v2/document/" + Guid.NewGuid()).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, "v1/reports/" + Guid.NewGuid()).StatusCode);
        }

        [Fact]
        public void ReportV1IsAnsweredAtOnceOrQueued()
        {
            // With async false, the v1 route answers with the finished report in the same
            // response.
            var now = Json(Send(HttpMethod.Post, "v1/reports", new { data = Hello, outType = "txt", async = false }));
            Assert.Equal(Hello, Bytes(now["Data"]));

            // With async true it returns only a Guid. Because outType is omitted here, the v2 view
            // of the same job shows the format defaulted to docx.
            string guid = (string)Json(Send(HttpMethod.Post, "v1/reports", new { data = Hello, async = true }))["Guid"];
            // Unlike v2, the v1 status route answers 200 OK for a finished job.
            Assert.Equal(HttpStatusCode.OK, StatusOf("v1/reports/" + guid + "/status", HttpStatusCode.OK));
            Assert.Equal(Hello, Bytes(Json(Send(HttpMethod.Get, "v1/reports/" + guid))["Data"]));
            Assert.Equal("docx", (string)Json(Send(HttpMethod.Get, "v2/document/" + guid))["OutputFormat"]);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "v1/reports/" + guid).StatusCode);
        }

        [Fact]
        public void DataSourcesAndParametersAreApplied()
        {
            // Two sources are accepted: an XML source with one dataset query, and a JSON source
            // whose Type is given in upper case.
            var sources = new object[]
            {
                new { Name = "xml", Type = "xml", Data = Encoding.UTF8.GetBytes("<a><b>1</b></a>"), Datasets = new[] { new { Name = "bs", Query = "/a/b" } } },
                new { Name = "json", Type = "JSON", Data = Encoding.UTF8.GetBytes("{\"name\":\"World\"}") }
            };
            // A parameter carries its value wrapped in WrappedValue.Value.
            var parameters = new[] { new { Name = "name", WrappedValue = new { Value = "World" } } };
            string guid = PostDocument(new { Data = Hello, OutputFormat = "txt", Datasources = sources, Parameters = parameters });
            Assert.Equal(HttpStatusCode.Found, StatusOf("v2/document/" + guid + "/status", HttpStatusCode.Found));

            // csv is not a recognized source type. The job ends in error, both its status and its
            // GET answer 500, and the message names the type.
            guid = PostDocument(new { Data = Hello, OutputFormat = "txt", Datasources = new[] { new { Name = "x", Type = "csv", Data = Hello } } });
            Assert.Equal(HttpStatusCode.InternalServerError, StatusOf("v2/document/" + guid + "/status", HttpStatusCode.InternalServerError));
            var error = Send(HttpMethod.Get, "v2/document/" + guid);
            Assert.Equal(HttpStatusCode.InternalServerError, error.StatusCode);
            Assert.Contains("unrecognized datasource.Type=csv", (string)Json(error)["Message"]);
        }

        [Fact]
        public void CachedTemplateIsStoredUsedAndDeleted()
        {
            // The id is made unique with a fresh guid because saving a resource whose id already
            // exists throws, as RepositoryTests shows.
            string id = "letter-" + Guid.NewGuid().ToString("N");
            // Storing a template answers 202 Accepted, and reading it back returns the same bytes.
            Assert.Equal(HttpStatusCode.Accepted, Send(HttpMethod.Post, "v2/templates", new { ResourceID = id, Data = Hello, FileType = "txt" }).StatusCode);
            var found = Send(HttpMethod.Get, "v2/templates/" + id);
            Assert.Equal(HttpStatusCode.OK, found.StatusCode);
            Assert.Equal(Hello, Bytes(Json(found)["Data"]));

            string guid = PostDocument(new { ConnectionString = "file://templates/" + id, OutputFormat = "txt" });
            Assert.Equal(HttpStatusCode.Found, StatusOf("v2/document/" + guid + "/status", HttpStatusCode.Found));
            Assert.Equal(Hello, Send(HttpMethod.Get, "v2/document/" + guid + "/file").Content.ReadAsByteArrayAsync().Result);

            Assert.Equal(HttpStatusCode.Accepted, Send(HttpMethod.Delete, "v2/templates/" + id).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "v2/templates/" + id).StatusCode);
            // Once deleted, the template is unknown everywhere: a GET, a document that names it,
            // and a second DELETE all answer 404.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Post, "v2/document", new { ConnectionString = "file://templates/" + id }).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, "v2/templates/" + id).StatusCode);
        }

        [Fact]
        public void LicenceIsRefused()
        {
            // A stored startup exception makes the post fail with 500 and the exception's type
            // name. The finally block clears it so other tests are not refused.
            WebApiApplication.startupException = new LicenseException("no licence");
            try
            {
                var refused = Send(HttpMethod.Post, "v2/document", new { Data = Hello, OutputFormat = "txt" });
                Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
                Assert.Equal("net.obteren.util.LicenseException", (string)Json(refused)["Type"]);
            }
            finally
            {
                WebApiApplication.startupException = null;
            }

            // The extra argument supplies a licence. Report.ProcessSetup throws LicenseException
            // for any non-null License, and the job's stored error shows that type.
            string guid = PostDocument(new { Data = Hello, OutputFormat = "txt" }, "0000-1111");
            Assert.Equal(HttpStatusCode.InternalServerError, StatusOf("v2/document/" + guid + "/status", HttpStatusCode.InternalServerError));
            Assert.Equal("net.obteren.util.LicenseException", (string)Json(Send(HttpMethod.Get, "v2/document/" + guid))["Type"]);
        }

        [Fact]
        public void ImageFormatGivesPagesAndPrinterNeedsOne()
        {
            // ReportImage.WriteOutput adds the document to Pages rather than writing to the output
            // stream. The result therefore has one page equal to Hello and a null Data.
            string guid = PostDocument(new { Data = Hello, OutputFormat = "png" });
            Assert.Equal(HttpStatusCode.Found, StatusOf("v2/document/" + guid + "/status", HttpStatusCode.Found));
            var document = Json(Send(HttpMethod.Get, "v2/document/" + guid));
            Assert.Equal(Hello, Bytes(document["Pages"][0]));
            Assert.Equal(1, document["Pages"].Count());
            Assert.Equal(JTokenType.Null, document["Data"].Type);

            // A prn job is expected to fail with a message that names MainPrinter.
            guid = PostDocument(new { Data = Hello, OutputFormat = "prn" });
            Assert.Equal(HttpStatusCode.InternalServerError, StatusOf("v2/document/" + guid + "/status", HttpStatusCode.InternalServerError));
            Assert.Contains("MainPrinter", (string)Json(Send(HttpMethod.Get, "v2/document/" + guid))["Message"]);
        }

        [Fact]
        public void HyphenateAndCopyMetadataMustBeKnownValues()
        {
            // " On", with its leading space, and "NoDataSource" are both accepted. An unknown
            // Hyphenate value fails the job with the exact message asserted below.
            string guid = PostDocument(new { Data = Hello, OutputFormat = "txt", Hyphenate = " On", CopyMetadata = "NoDataSource" });
            Assert.Equal(HttpStatusCode.Found, StatusOf("v2/document/" + guid + "/status", HttpStatusCode.Found));

            guid = PostDocument(new { Data = Hello, OutputFormat = "txt", Hyphenate = "sometimes" });
            Assert.Equal(HttpStatusCode.InternalServerError, StatusOf("v2/document/" + guid + "/status", HttpStatusCode.InternalServerError));
            Assert.Equal("Invalid Hyphenate value: [sometimes]", (string)Json(Send(HttpMethod.Get, "v2/document/" + guid))["Message"]);
        }

        /// <summary>Listens on a free port of this machine for the jobs' callbacks.</summary>
        private static HttpListener Listen(out string prefix)
        {
            // Binding to port 0 lets the system pick a free port. The TcpListener is stopped at
            // once so that HttpListener can take the same port under an http prefix.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            prefix = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            return listener;
        }

        /// <summary>Waits for the next callback and returns the path that it was posted to.</summary>
        private static string NextCallback(HttpListener listener, out HttpListenerContext call)
        {
            // The wait is bounded, so a callback that never comes fails the test after 20 seconds
            // instead of hanging it.
            Task<HttpListenerContext> next = listener.GetContextAsync();
            Assert.True(next.Wait(TimeSpan.FromSeconds(20)));
            call = next.Result;
            // Callbacks must arrive as POSTs. Only the path is returned, so tests can compare it
            // with the job's guid.
            Assert.Equal("POST", call.Request.HttpMethod);
            return call.Request.Url.AbsolutePath;
        }

        [Fact]
        public void CallbackIsPostedWhenTheJobCompletes()
        {
            using (var listener = Listen(out string prefix))
            {
                // The {guid} in the callback URL is replaced by the job's guid, which the path
                // check proves.
                string guid = PostDocument(new { Data = Hello, OutputFormat = "txt", Callback = prefix + "done/{guid}" });
                Assert.Equal("/done/" + guid, NextCallback(listener, out HttpListenerContext call));
                // Closing the response answers the worker's POST so that its request completes.
                call.Response.Close();
            }
        }

        /// <summary>Runs a test with the postProcessor setting naming the class.</summary>
        private static void WithPostProcessor(Type postProcessor, Action test)
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            // AppSettings is read-only at run time. Clearing the non-public IsReadOnly flag of
            // NameObjectCollectionBase lets the test write into it.
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
            // The setting names an assembly file and a type as path!FullName. A nested class's
            // FullName includes the + separator.
            settings["postProcessor"] = postProcessor.Assembly.Location + "!" + postProcessor.FullName;
            try
            {
                test();
            }
            finally
            {
                // The setting is removed in finally so no later test runs with this
                // post-processor.
                settings.Remove("postProcessor");
            }
        }

        /// <summary>Reverses a document's bytes.</summary>
        public class ReversingPostProcessor : IDocumentPostProcessor
        {
            public Task<CustomDocument> Process(CustomDocument document)
            {
                // Reversing makes the change visible: the served file must then equal Hello
                // reversed.
                document.Data = document.Data.Reverse().ToArray();
                return Task.FromResult(document);
            }
        }

        [Fact]
        public void PostProcessorChangesTheDocument()
        {
            WithPostProcessor(typeof(ReversingPostProcessor), () =>
            {
                string guid = PostDocument(new { Data = Hello, OutputFormat = "txt" });
                Assert.Equal(HttpStatusCode.Found, StatusOf("v2/document/" + guid + "/status", HttpStatusCode.Found));
                Assert.Equal(Hello.Reverse(), Send(HttpMethod.Get, "v2/document/" + guid + "/file").Content.ReadAsByteArrayAsync().Result);
            });
        }

        /// <summary>Fails on every document.</summary>
        public class FailingPostProcessor : IDocumentPostProcessor
        {
            public Task<CustomDocument> Process(CustomDocument document)
            {
                throw new InvalidOperationException("post-processing failed");
            }
        }

        [Fact]
        public void PostProcessorThatFailsEndsTheJobInItsErrorWithOneCallback()
        {
            WithPostProcessor(typeof(FailingPostProcessor), () =>
            {
                using (var listener = Listen(out string prefix))
                {
                    string failed = PostDocument(new { Data = Hello, OutputFormat = "txt", Callback = prefix + "{guid}" });
                    // The first callback belongs to the failed job, even though its post-processor
                    // threw.
                    Assert.Equal("/" + failed, NextCallback(listener, out HttpListenerContext call));
                    // The one worker runs the next job only after every callback of this one.
                    string next = PostDocument(new { Data = Hello, OutputFormat = "txt", Callback = prefix + "{guid}" });
                    // The failed job's callback is answered only now. If that job sent a second
                    // callback, it would arrive before the next job's and fail the path check
                    // below.
                    call.Response.Close();
                    Assert.Equal("/" + next, NextCallback(listener, out call));
                    call.Response.Close();

                    var error = Send(HttpMethod.Get, "v2/document/" + failed);
                    Assert.Equal(HttpStatusCode.InternalServerError, error.StatusCode);
                    // The stored error carries the post-processor's own exception message.
                    Assert.Equal("post-processing failed", (string)Json(error)["Message"]);
                }
            });
        }

        [Fact]
        public void TagTreeAndMetricsJobsRun()
        {
            // The tag-tree and metrics jobs are queued directly on ControllerBase.Repository
            // rather than through a route.
            IRepository repository = ControllerBase.Repository;
            string tree = repository.CreateRequest(new Template { Data = Hello }, RepositoryStatus.REQUEST_TYPE.TagTree);
            string metrics = repository.CreateRequest(new Template { Data = Hello }, RepositoryStatus.REQUEST_TYPE.Metrics);
            Assert.True(Eventually(() => repository.GetReportStatus(metrics)?.JobStatus == RepositoryStatus.JOB_STATUS.completed));
            Assert.True(Eventually(() => repository.GetReportStatus(tree)?.JobStatus == RepositoryStatus.JOB_STATUS.completed));
            // GetTagTree copies the template to its output, and GetMetrics sets TemplateSize to
            // the template's length. So the tree equals Hello and the size equals Hello.Length.
            Assert.Equal(Hello, repository.GetTagTree(tree).Data);
            Assert.Equal(Hello.Length, repository.GetMetrics(metrics).TemplateSize);
        }

        [Fact]
        public void JobCompletesWithPerformanceLogging()
        {
            // Performance logging is a global switch. Both the v2 and the v1 job paths must still
            // complete with it on, and finally turns it off for the other tests.
            FileSystemUtils.PerfLogging = true;
            try
            {
                string guid = PostDocument(new { Data = Hello, OutputFormat = "txt" });
                Assert.Equal(HttpStatusCode.Found, StatusOf("v2/document/" + guid + "/status", HttpStatusCode.Found));
                Assert.Equal(Hello, Send(HttpMethod.Get, "v2/document/" + guid + "/file").Content.ReadAsByteArrayAsync().Result);

                guid = (string)Json(Send(HttpMethod.Post, "v1/reports", new { data = Hello, outType = "txt", async = true }))["Guid"];
                Assert.Equal(HttpStatusCode.OK, StatusOf("v1/reports/" + guid + "/status", HttpStatusCode.OK));
                Assert.Equal(Hello, Bytes(Json(Send(HttpMethod.Get, "v1/reports/" + guid))["Data"]));
            }
            finally
            {
                FileSystemUtils.PerfLogging = false;
            }
        }
    }
}
