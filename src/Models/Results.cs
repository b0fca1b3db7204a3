/*
 * Holds the result objects for metrics and tag tree jobs, a cached template record and version
 * information. The result constructors copy Guid and Tag from the request's Template, so each
 * result answers under the job's guid and carries back the caller's tag.
 */
namespace WindwardModels
{
    /// <summary>The result of a metrics job.</summary>
    public class Metrics
    {
        public Metrics()
        {
        }

        /// <summary>
        /// From the engine's metrics, only TemplateSize is kept.
        /// </summary>
        public Metrics(Template template, net.obteren.api.csharp.TemplateMetrics metrics)
        {
            Guid = template.Guid;
            Tag = template.Tag;
            TemplateSize = metrics.TemplateSize;
        }

        public string Guid { get; set; }

        public string Tag { get; set; }

        public long TemplateSize { get; set; }
    }

    /// <summary>The result of a tag tree job.</summary>
    public class TagTree
    {
        public TagTree()
        {
        }

        /// <summary>
        /// The tree bytes are stored as given.
        /// </summary>
        public TagTree(Template template, byte[] tree)
        {
            Guid = template.Guid;
            Tag = template.Tag;
            Data = tree;
        }

        public string Guid { get; set; }

        public string Tag { get; set; }

        public byte[] Data { get; set; }
    }

    /// <summary>A template kept in the template cache under its ResourceID.</summary>
    public class CachedResource
    {
        public byte[] Data { get; set; }

        public string ConnectionString { get; set; }

        public string ResourceID { get; set; }

        public string FileType { get; set; }
    }

    public class VersionInfo
    {
        public string ServerApiVersion { get; set; }

        public string EngineVersion { get; set; }

        public string ServiceVersion { get; set; }

        /// <summary>
        /// With values a, b and c, this gives "ServerApiVersion=a, EngineVersion=b,
        /// ServiceVersion=c". A null value shows as empty text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("ServerApiVersion={0}, EngineVersion={1}, ServiceVersion={2}",
                ServerApiVersion, EngineVersion, ServiceVersion);
        }
    }
}
