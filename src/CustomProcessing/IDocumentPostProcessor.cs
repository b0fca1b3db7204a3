using System.Threading.Tasks;

namespace WindwardCustomProcessing
{
    /// <summary>
    /// Changes a finished document before it is stored. An implementation is a class in another dll,
    /// named by the postProcessor setting as "path!Class".
    /// </summary>
    public interface IDocumentPostProcessor
    {
        Task<CustomDocument> Process(CustomDocument document);
    }

    /// <summary>The document that a post-processor is handed and hands back.</summary>
    public class CustomDocument
    {
        public byte[] Data { get; set; }

        public byte[][] Pages { get; set; }
    }
}
