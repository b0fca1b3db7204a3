using WindwardModels;

namespace WindwardRepository
{
    /// <summary>
    /// The kinds of job and their states, read from the dotted parts of a job file's name
    /// (guid.type.status).
    /// </summary>
    public static class RepositoryStatus
    {
        public enum REQUEST_TYPE { Document, TagTree, Metrics, unknown }

        public enum JOB_STATUS { completed, error, generating, pending, unknown }

        /// <param name="type">The type part of a job file's name, with its dot.</param>
        public static REQUEST_TYPE StringToRequestType(string type)
        {
            switch (type)
            {
                case ".document":
                case ".docgen":
                    return REQUEST_TYPE.Document;
                case ".tagtree":
                    return REQUEST_TYPE.TagTree;
                case ".metrics":
                    return REQUEST_TYPE.Metrics;
                default:
                    return REQUEST_TYPE.unknown;
            }
        }

        /// <param name="status">The status part of a job file's name, with its dot.</param>
        public static JOB_STATUS StringToJobStatus(string status)
        {
            switch (status)
            {
                case ".pending":
                    return JOB_STATUS.pending;
                case ".generating":
                    return JOB_STATUS.generating;
                case ".complete":
                    return JOB_STATUS.completed;
                case ".error":
                case ".licenceError":
                    return JOB_STATUS.error;
                default:
                    return JOB_STATUS.unknown;
            }
        }
    }

    /// <summary>A job taken from the repository to run.</summary>
    public class RepositoryRequest
    {
        public RepositoryRequest(Template template, RepositoryStatus.REQUEST_TYPE type)
        {
            Template = template;
            Type = type;
        }

        public Template Template { get; private set; }

        public RepositoryStatus.REQUEST_TYPE Type { get; private set; }
    }

    public class RequestStatus
    {
        public RequestStatus(RepositoryStatus.JOB_STATUS jobStatus, RepositoryStatus.REQUEST_TYPE requestType)
        {
            JobStatus = jobStatus;
            RequestType = requestType;
        }

        public RepositoryStatus.JOB_STATUS JobStatus { get; private set; }

        public RepositoryStatus.REQUEST_TYPE RequestType { get; private set; }
    }

    /// <summary>The file extensions of the documents that the service writes.</summary>
    public static class FileExtension
    {
        /// <summary>Every output format, dotted.</summary>
        public static readonly string[] fileExtension =
        {
            ".csv", ".docx", ".html", ".pdf", ".ps", ".pptx", ".rtf", ".txt", ".xlsx", ".prn",
            ".eps", ".svg", ".bmp", ".gif", ".jpg", ".jpeg", ".png", ".tif", ".tiff"
        };

        /// <summary>The image formats, whose documents carry pages and no data.</summary>
        public static readonly string[] bitMapExtension =
        {
            ".eps", ".svg", ".bmp", ".gif", ".jpg", ".jpeg", ".png", ".tif", ".tiff"
        };
    }
}
