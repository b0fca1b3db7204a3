using System.IO;
using System.Web.Hosting;
using System.Runtime.Serialization;
using System.Xml;
using System.Text;
using java = global::java;
using models = WindwardModels;
using access = global::net.obteren.util.AccessProviders.models;
using WindwardModels;
using System.Configuration;

namespace RESTfulEngine.DocumentRepository
{
    /// <summary>
    /// File locations and XML serialization helpers for stored requests and cached resources.
    /// </summary>
    public class FileSystemUtils
    {
        // If hosted in IIS, then application files directory is under /App_Data/requests.
        // Otherwise default to using system temp directory.
        public static string ReportsDir = SetReportsDir();
        /// <summary>
        /// These static fields are initialized once, when the type is first used. Under IIS they
        /// resolve beneath App_Data, so HostingEnvironment must already be active at that point.
        /// </summary>
        public static string CacheDir = SetCacheDir();

        /// <summary>
        /// Gets a fully qualified path based on the given filename.
        /// </summary>
        public static string GetFullFilename(string filename)
        {
            // If filename is an absolute path, Path.Combine returns it unchanged, so the result
            // can point outside ReportsDir.
            return Path.GetFullPath(Path.Combine(ReportsDir, filename));
        }

        public static string GetFullFilenameCache(string filename)
        {
            return Path.GetFullPath(Path.Combine(CacheDir, filename));
        }

        /// <summary>
        /// Serializes an object to an XML file.
        /// </summary>
        /// <param name="data">Object to be serialized.</param>
        /// <param name="filename">Destination filename.</param>
        public static void WriteDataContractToFile(object data, string filename)
        {
            // The object is written beside the file and then moved into place whole, so that a job's
            // status never shows a file that a reader would find half written.
            string temporary = filename + ".tmp";
            using ( Stream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write) )
            {
                using ( XmlDictionaryWriter xdw = XmlDictionaryWriter.CreateTextWriter(stream, Encoding.UTF8) )
                {
                    System.Runtime.Serialization.DataContractSerializer dcs =
                        new System.Runtime.Serialization.DataContractSerializer(data.GetType());

                    // Any existing file is replaced. The document is written as UTF-8 with an XML
                    // declaration, and disposing the writer flushes it before the stream closes.
                    xdw.WriteStartDocument();
                    dcs.WriteObject(xdw, data);
                }
            }
            if ( File.Exists(filename) )
                File.Replace(temporary, filename, null);
            else
                File.Move(temporary, filename);
        }

        public static void WriteDataToFile(byte[] data, string fileName)
        {
            // The name is joined with a backslash rather than Path.Combine. The result also
            // depends on the ReportsDir format, because GetTempPath already ends with a separator.
            File.WriteAllBytes(ReportsDir + @"\" + fileName, data);
        }

        /// <summary>
        /// Deserializes an XML file to an object.
        /// </summary>
        /// <param name="filename">Source filename.</param>
        /// <param name="type">Object data type.</param>
        /// <returns>Deserialized object.</returns>
        public static object ReadDataContractFromFile(string filename, System.Type type)
        {
            using ( FileStream stream = File.OpenRead(filename) )
            {
                // Fragment conformance lets the reader accept content with or without the XML
                // declaration that WriteDataContractToFile emits.
                XmlReaderSettings settings = new XmlReaderSettings{ 
                    ConformanceLevel = ConformanceLevel.Fragment };
                // The reader is not disposed here. Closing the stream when the using block ends is
                // what releases the file.
                XmlReader reader = XmlReader.Create(stream, settings);
                DataContractSerializer ser = new DataContractSerializer(type);
                return ser.ReadObject(reader);
            }
        }

        public static string SetReportsDir()
        {
            string result;
            if ( HostingEnvironment.IsHosted ) 
            {
                result = HostingEnvironment.MapPath("~/App_Data/requests");
            }
            else 
            {
                result = Path.GetTempPath();
            }
            return result;
        }

        public static string SetCacheDir()
        {
            string result;
            if ( HostingEnvironment.IsHosted ) 
            {
                result = HostingEnvironment.MapPath("~/App_Data/cache");
            }
            else 
            {
                // The result mixes separators. GetTempPath already ends with a backslash, so this
                // yields something like C:\Temp\/cache.
                result = Path.GetTempPath() + "/cache";
            }
            return result;
        }

        public static CachedResource convertResourceFromJavaModel(access.CachedResource resource)
        {
            // Copies the four fields across unchanged. Data is assigned by reference, so both
            // models share the same buffer. A missing resource stays missing.
            if (resource == null)
                return null;
            return new CachedResource()
            {
                 Data = resource.Data
                ,ConnectionString = resource.ConnectionString
                ,ResourceID = resource.ResourceID
                ,FileType = resource.FileType
            };
        }

        public static access.CachedResource convertResourceToJavaModel(CachedResource resource)
        {
            return new access.CachedResource()
            {
                Data = resource.Data
               , ConnectionString = resource.ConnectionString
               , ResourceID = resource.ResourceID
               , FileType = resource.FileType
            };
        }

        /// <summary>
        /// This value is read once at type initialization, so changing the app setting takes effect
        /// only after a restart.
        /// </summary>
        public static bool PerfLogging = IsPerfLoggingOn();

        /// <summary>
        /// returns whether performance logging is turned on in the app settings
        /// </summary>
        private static bool IsPerfLoggingOn()
        {
            string perfLoggingOn = System.Configuration.ConfigurationManager.AppSettings["performanceLogging"];
            // The match is case-insensitive, so "ON" and "On" also enable it. A missing key or any
            // other value disables it.
            if (perfLoggingOn != null && perfLoggingOn.ToLower().Equals("on"))
                return true;
            return false;
        }
    }
}
