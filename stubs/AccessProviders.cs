// Stand-in for the report engine's access providers, part of a renderer that can't be had here: one
// provider that opens the Url= of a connection string (a file or http URL, or a file path) and hands
// its stream back.
using System;
using System.IO;
using System.Net;
using net.obteren.util;
using net.obteren.util.AccessProviders;

namespace net.obteren.util.AccessProviders
{
    public abstract class BaseAccessProvider
    {
        /// <summary>Opens what the connection string's Url names.</summary>
        /// <param name="connectionString">"Url=..." with other key=value pairs beside it.</param>
        /// <param name="context">Not used by the stand-in.</param>
        public abstract IDisposable readImport(string connectionString, object context);
    }

    public class BaseFullAccessProvider : BaseAccessProvider
    {
        /// <summary>An opened resource; disposing it closes it.</summary>
        public class ResponseFull : IDisposable
        {
            private readonly WebResponse response;

            public ResponseFull(WebResponse response)
            {
                this.response = response;
            }

            public Stream GetResponseStream()
            {
                return response.GetResponseStream();
            }

            public void Dispose()
            {
                response.Close();
            }
        }

        public override IDisposable readImport(string connectionString, object context)
        {
            string url = StringUtils.getConnectionStringProperty(connectionString, "Url");
            if (string.IsNullOrEmpty(url))
                throw new ArgumentException("The connection string names no Url.", nameof(connectionString));
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                uri = new Uri(Path.GetFullPath(url));
            return new ResponseFull(WebRequest.Create(uri).GetResponse());
        }
    }

    namespace models
    {
        /// <summary>A template or other resource held in the cache.</summary>
        public class CachedResource
        {
            public byte[] Data { get; set; }

            public string ConnectionString { get; set; }

            public string ResourceID { get; set; }

            public string FileType { get; set; }
        }
    }
}

namespace WindwardReportsDrivers.net.windward.AccessProviders
{
    public static class FullAccessProviderFactory
    {
        /// <summary>The provider for a connection string: the stand-in has one for every URL.</summary>
        public static BaseAccessProvider GetAccessProvider(string connectionString)
        {
            return new BaseFullAccessProvider();
        }
    }
}
