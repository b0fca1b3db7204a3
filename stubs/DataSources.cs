// Stand-in for the report engine's data sources, part of a renderer that can't be had here. A data
// source keeps what it was given, and Close() closes its streams; the stand-in report reads no data.
using System.IO;
using WindwardInterfaces.net.windward.api.csharp;

namespace WindwardInterfaces.net.windward.api.csharp
{
    public interface IReportDataSource
    {
        void Close();
    }
}

namespace net.obteren.api.csharp
{
    /// <summary>What a data source was given: a connection string, or data and schema streams.</summary>
    public abstract class DataSourceImpl : IReportDataSource
    {
        public string ConnectionString { get; protected set; }

        public string SchemaConnectionString { get; protected set; }

        public Stream Data { get; protected set; }

        public Stream Schema { get; protected set; }

        public void Close()
        {
            Data?.Dispose();
            Schema?.Dispose();
        }
    }

    public class AdoDataSourceImpl : DataSourceImpl
    {
        public AdoDataSourceImpl(string className, string connectionString)
        {
            ClassName = className;
            ConnectionString = connectionString;
        }

        public string ClassName { get; private set; }
    }

    public class XmlDataSourceImpl : DataSourceImpl
    {
        public XmlDataSourceImpl(string connectionString, string schemaConnectionString)
        {
            ConnectionString = connectionString;
            SchemaConnectionString = schemaConnectionString;
        }

        public XmlDataSourceImpl(Stream data, bool option) : this(data, null, option) { }

        public XmlDataSourceImpl(Stream data, Stream schema, bool option)
        {
            Data = data;
            Schema = schema;
        }
    }

    public class SaxonDataSourceImpl : DataSourceImpl
    {
        public SaxonDataSourceImpl(string connectionString, string schemaConnectionString)
        {
            ConnectionString = connectionString;
            SchemaConnectionString = schemaConnectionString;
        }

        public SaxonDataSourceImpl(Stream data) : this(data, null) { }

        public SaxonDataSourceImpl(Stream data, Stream schema)
        {
            Data = data;
            Schema = schema;
        }
    }

    public class JsonDataSourceImpl : DataSourceImpl
    {
        public enum MODE { JSONDATASOURCE_CONNECTION }

        public JsonDataSourceImpl(string connectionString, MODE mode)
        {
            ConnectionString = connectionString;
        }

        public JsonDataSourceImpl(Stream data)
        {
            Data = data;
        }
    }

    public class JsonXpathDataSourceImpl : JsonDataSourceImpl
    {
        public JsonXpathDataSourceImpl(string connectionString, MODE mode) : base(connectionString, mode) { }

        public JsonXpathDataSourceImpl(Stream data) : base(data) { }
    }

    public class ODataDataSourceImpl : DataSourceImpl
    {
        public ODataDataSourceImpl(string connectionString)
        {
            ConnectionString = connectionString;
        }
    }

    /// <summary>A Salesforce source, given a user's credentials or an endpoint and an access token.</summary>
    public class SFDataSourceImpl : DataSourceImpl
    {
        public SFDataSourceImpl(string username, string password, string token, bool option)
        {
            Username = username;
            Password = password;
            Token = token;
        }

        public SFDataSourceImpl(string endpoint, string accessToken)
        {
            ConnectionString = endpoint;
            Token = accessToken;
        }

        public string Username { get; private set; }

        public string Password { get; private set; }

        public string Token { get; private set; }
    }

    /// <summary>A named query over another data source.</summary>
    public class DataSetImpl : IReportDataSource
    {
        public DataSetImpl(string name, string query, IReportDataSource source)
        {
            Name = name;
            Query = query;
            Source = source;
        }

        public string Name { get; private set; }

        public string Query { get; private set; }

        public IReportDataSource Source { get; private set; }

        /// <summary>The data set holds no stream of its own: its source is closed on its own.</summary>
        public void Close()
        {
        }
    }
}
