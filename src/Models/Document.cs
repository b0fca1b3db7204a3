using System;
using System.Collections.Generic;
using System.Linq;

namespace WindwardModels
{
    /// <summary>A generated document: its data, or its pages for an image format.</summary>
    public class Document
    {
        public string Guid { get; set; }

        public byte[] Data { get; set; }

        public byte[][] Pages { get; set; }

        public int NumberOfPages { get; set; }

        public string OutputFormat { get; set; }

        public string Tag { get; set; }

        public Issue[] Errors { get; set; }

        public ImportMetrics[] ImportInfo { get; set; }
    }

    /// <summary>A document's description without its content; Uri points at the content.</summary>
    public class DocumentMeta
    {
        public string Guid { get; set; }

        public int NumberOfPages { get; set; }

        public string Tag { get; set; }

        public Issue[] Errors { get; set; }

        public ImportMetrics[] ImportInfo { get; set; }

        public string Uri { get; set; }
    }

    /// <summary>When a job was created, started generating and completed.</summary>
    public class DocumentPerformance
    {
        public DocumentPerformance()
        {
        }

        public DocumentPerformance(string guid)
        {
            Guid = guid;
            CreationTime = DateTime.Now;
        }

        public string Guid { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime GenerationStartTime { get; set; }

        public DateTime CompletionTime { get; set; }
    }

    /// <summary>An error that a request or a job ended in.</summary>
    public class ServiceError
    {
        public ServiceError()
        {
        }

        public ServiceError(Exception ex)
        {
            Type = ex.GetType().FullName;
            Message = ex.Message;
        }

        /// <summary>The exception's full type name.</summary>
        public string Type { get; set; }

        public string Message { get; set; }
    }

    /// <summary>An error that the engine found in the template.</summary>
    public class Issue
    {
        public Issue()
        {
        }

        public Issue(net.obteren.api.csharp.errorhandling.Issue issue)
        {
            Message = issue.Message;
        }

        public string Message { get; set; }
    }

    /// <summary>A file that the template imported.</summary>
    public class ImportMetrics
    {
        public string Uri { get; set; }

        public static ImportMetrics[] Factory(IEnumerable<string> imports)
        {
            return imports.Select(uri => new ImportMetrics { Uri = uri }).ToArray();
        }
    }
}
