using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RESTfulEngine.DocumentRepository;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RESTfulEngine.Tests
{
    /// <summary>
    /// The service in process, behind the licence check: Web API set up by WebApiConfig.Register, with the
    /// jobs and the template cache in a folder of their own.
    /// </summary>
    public abstract class Service
    {
        protected static readonly HttpClient Client;

        protected static readonly byte[] Hello = Encoding.UTF8.GetBytes("Hello {name}");

        static Service()
        {
            NewFolders();
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            Client = new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/") };
        }

        /// <summary>Points the repository's folders at new, empty ones.</summary>
        protected static void NewFolders()
        {
            string dir = Path.Combine(Path.GetTempPath(), "restfulengine-tests", Guid.NewGuid().ToString("N"));
            FileSystemUtils.ReportsDir = Directory.CreateDirectory(Path.Combine(dir, "requests")).FullName;
            FileSystemUtils.CacheDir = Directory.CreateDirectory(Path.Combine(dir, "cache")).FullName;
        }

        /// <summary>Runs a test on a repository of its own, in new folders.</summary>
        protected static void OnOwnRepository(Action<FileSystemRepository> test)
        {
            string reports = FileSystemUtils.ReportsDir, cache = FileSystemUtils.CacheDir;
            NewFolders();
            var repository = new FileSystemRepository();
            try
            {
                test(repository);
            }
            finally
            {
                repository.ShutDown();
                FileSystemUtils.ReportsDir = reports;
                FileSystemUtils.CacheDir = cache;
            }
        }

        protected static HttpResponseMessage Send(HttpMethod method, string url, object body = null, string license = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            if (license != null)
                request.Headers.Add(Controllers.ControllerBase.LICENSE_KEY, license);
            return Client.SendAsync(request).Result;
        }

        protected static JObject Json(HttpResponseMessage response)
        {
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Posts a v2 document request and returns its guid.</summary>
        protected static string PostDocument(object template, string license = null)
        {
            var response = Send(HttpMethod.Post, "v2/document", template, license);
            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            return (string)Json(response)["Guid"];
        }

        /// <summary>Waits for a condition that a background job brings about.</summary>
        protected static bool Eventually(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(20))
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Waits until the url answers with the status, and returns the last answer.</summary>
        protected static HttpStatusCode StatusOf(string url, HttpStatusCode wanted)
        {
            HttpStatusCode status = 0;
            Eventually(() => (status = Send(HttpMethod.Get, url).StatusCode) == wanted);
            return status;
        }

        protected static byte[] Bytes(JToken token)
        {
            return token.ToObject<byte[]>();
        }
    }
}
