// Stand-in for the Java runtime for .NET that the report engine runs on, which no registry here
// serves: only the members that the service calls, each doing its plain work.
namespace java.util
{
    /// <summary>A synchronized key/value table.</summary>
    public class Hashtable
    {
        private readonly global::System.Collections.Hashtable table = new global::System.Collections.Hashtable();

        public bool containsKey(object key)
        {
            lock (table) return table.ContainsKey(key);
        }

        public object get(object key)
        {
            lock (table) return table[key];
        }

        /// <returns>The value that the key held before, or null.</returns>
        public object put(object key, object value)
        {
            lock (table)
            {
                object previous = table[key];
                table[key] = value;
                return previous;
            }
        }

        /// <returns>The value that the key held, or null.</returns>
        public object remove(object key)
        {
            lock (table)
            {
                object previous = table[key];
                table.Remove(key);
                return previous;
            }
        }

        public void clear()
        {
            lock (table) table.Clear();
        }
    }

    /// <summary>The system properties.</summary>
    public class Properties : Hashtable
    {
    }

    /// <summary>An ordered collection.</summary>
    public interface List
    {
    }
}

namespace java.lang
{
    public static class System
    {
        private static java.util.Properties properties = new java.util.Properties();

        public static java.util.Properties getProperties()
        {
            return properties;
        }

        public static void setProperties(java.util.Properties props)
        {
            properties = props ?? new java.util.Properties();
        }
    }
}
