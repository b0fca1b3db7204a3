namespace WindwardModels.version1
{
    /// <summary>A v1 request, as the comment on ReportsController.ReportsV1 describes it.</summary>
    public class TemplateV1
    {
        /// <summary>The template itself.</summary>
        public byte[] Data { get; set; }

        /// <summary>Where to read the template from, when Data is not given.</summary>
        public string Uri { get; set; }

        public string InType { get; set; }

        public string OutType { get; set; }

        /// <summary>True to queue the request and answer with its guid.</summary>
        public bool Async { get; set; }
    }

    /// <summary>A v1 answer: the queued job's guid, or the document.</summary>
    public class ReportV1
    {
        public string Guid { get; set; }

        public byte[] Data { get; set; }

        public byte[][] Pages { get; set; }

        public Issue[] Errors { get; set; }
    }
}
