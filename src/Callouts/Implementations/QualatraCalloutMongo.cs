using ILRewriteProfilerHelper.Callouts;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Net;                    // For DnsEndPoint or IPEndPoint
using System.Reflection;             // Reflection used for private fields or properties
using ILRewriteProfilerHelper.Native; // required for ProfilerHelper Class

namespace ILRewriteProfilerHelper.Callouts.Implementations
{
    /// <summary>
    /// Callout for document database commands; it labels the call from the first element of the
    /// command document and builds the backend from the connection endpoint.
    /// </summary>
    public class QualatraCalloutMongo : QualatraCallouts
    {
        // Use AsyncLocal<T> to define thread-local(or async context local) values.
        // Inside each instance, set your own asynclocal values and your values won't be impacted by other instances.

        private static readonly AsyncLocal<QualatraCalloutMongo> _asyncInstance = new AsyncLocal<QualatraCalloutMongo>();

        // Public static property to get the per async context instance
        public static QualatraCalloutMongo Instance
        {
            get
            {
                if (_asyncInstance.Value == null)
                    _asyncInstance.Value = new QualatraCalloutMongo();

                return _asyncInstance.Value;
            }
        }

        // Private constructor to prevent instantiation from outside
        private QualatraCalloutMongo() { }

        /// <summary>
        /// Beginning of callout
        /// </summary>
        /// <param name="args0">this parameter</param>
        /// <param name="args1">first parameter</param>
        /// <param name="args2">second parameter</param>
        /// <param name="args3">third parameter</param>
        /// <param name="args4">fourth parameter</param>
        /// <param name="methodName">method name</param>
        public override bool beginCalloutImp(object args0, object args1, object args2, object args3, object args4, string methodName, ref string backendName, ref string query)
        {
            try
            {
                // The first key of the command is the operation and its value the collection, for
                // example {find: "users"} gives ("find", "users").
                var (opType, collection) = ExtractOperationAndCollection(args0);

                // Skip internal/health/ping commands, and commands whose operation can't be read
                if (string.IsNullOrEmpty(opType) || opType == "isMaster" || opType == "hello")
                {
                    ProfilerHelper.Log((int)LogLevel.INFO, "[Mongo] Skipping internal operation: " + opType);
                    return false;
                }
                
                // Construct query as collectionName_operationType(in uppercase)
                query = collection + "_" + opType?.ToUpper();

                // Build backend name only if all values are valid
                string dbName = ExtractDatabaseName(args0);
                // args1 holds the connection; its endpoint is tried as a property first and as the
                // "_endPoint" field after that.
                var (host, port) = ExtractServerInfo(args1);

                if (!string.IsNullOrEmpty(host) && port.HasValue && !string.IsNullOrEmpty(dbName))
                {
                    backendName = $"NA|{host}|{port}|NA|{dbName}|MongoDB|NA|NA|NA|NA|NA";
                }

                this.query = query;
                // Object hash that lets the end callout find this begin.
                hashCode = args0.GetHashCode();
                ProfilerHelper.Log((int)LogLevel.INFO, "[Mongo] Query: " + query + ", Backend Name: " + backendName);
            }
            catch (Exception ex)
            {
                ProfilerHelper.Log((int)LogLevel.ERROR, "[Mongo] Unexpected error in beginCalloutImp: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// End of callout
        /// </summary>
        /// <param name="args0">this parameter</param>
        /// <param name="args1">first parameter</param>
        /// <param name="args2">second parameter</param>
        /// <param name="args3">third parameter</param>
        /// <param name="args4">fourth parameter</param>
        /// <param name="methodName">method name</param>
        public override bool endCalloutImp(object args0, object args1, object args2, object args3, object args4, string methodName)
        {
            try
            {
                // Extract operation and skip if it's an internal one
                var (opType, collection) = ExtractOperationAndCollection(args0);

                // Must stay in step with the skip list in beginCalloutImp, or an end event would
                // arrive that has no begin.
                if (string.IsNullOrEmpty(opType) || opType == "isMaster" || opType == "hello")
                {
                    ProfilerHelper.Log((int)LogLevel.INFO, "[Mongo] Skipping internal operation: " + opType);
                    return false;
                }
                hashCode = args0.GetHashCode();
            }
            catch (Exception ex)
            {
                ProfilerHelper.Log((int)LogLevel.ERROR, "[Mongo] Unexpected error in endCalloutImp: " + ex.Message);
                return false; // Skip callout if error
            }

            return true; // Continue
        }

        // Extracts the database name from args0 (dbName is private field with different names).
        private string ExtractDatabaseName(object args0)
        {
            object databaseNamespace = GetFieldValue(args0, "_databaseNamespace");
            if (databaseNamespace != null)
            {
                // DatabaseName is tried as a property and then as a field, because the namespace
                // object may hold it either way.
                string dbName = GetPropertyValue(databaseNamespace, "DatabaseName") as string;

                if (dbName == null)
                {
                    dbName = GetFieldValue(databaseNamespace, "DatabaseName")?.ToString();
                }

                return dbName;
            }
            return null;
        }

        /// <summary>
        /// Extracts the first BSON command key (e.g., find, insert, update, delete) from Mongo command BSON.
        /// </summary>
        /// <param name="args0">Private BSON command</param>
        private (string opType, string collection) ExtractOperationAndCollection(object args0)
        {
            string opType = null;
            string collection = null;

            object buffer = GetFieldValue(args0, "_command");
            if (buffer != null)
            {
                // Only types that have a GetElement(int) method are read; for any other type both
                // values stay null.
                var getByIndex = buffer.GetType().GetMethod("GetElement", new[] { typeof(int) });
                if (getByIndex != null)
                {
                    // Index 0 is the command name element, since the operation is always the first
                    // key of the command.
                    object firstElem = getByIndex.Invoke(buffer, new object[] { 0 });
                    if (firstElem != null)
                    {
                        string name = GetPropertyValue(firstElem, "Name") as string;
                        if (name == null)
                        {
                            name = GetFieldValue(firstElem, "Name")?.ToString();
                        }
                        opType = name;

                        // The value is turned into text with ToString, so a non-string first value
                        // still becomes the collection label.
                        object value = GetPropertyValue(firstElem, "Value") ?? GetFieldValue(firstElem, "Value");
                        collection = value?.ToString();
                    }
                }
            }

            return (opType, collection);
        }

        private (string host, int? port) ExtractServerInfo(object args1)
        {
            object endpointObj = GetPropertyValue(args1, "EndPoint") ?? GetFieldValue(args1, "_endPoint");

            if (endpointObj is IPEndPoint ip)
            {
                // An IP endpoint gives the address as text, so the backend name carries the IP and
                // not a host name.
                return (ip.Address.ToString(), ip.Port);
            }
            else if (endpointObj is DnsEndPoint dns)
            {
                return (dns.Host, dns.Port);
            }

            // Any other endpoint type gives no host or port, so no backend name is built.
            return (null, null);
        }

        // Helper method to access a private property dynamically
        private object GetPropertyValue(object source, string propertyName)
        {
            if (source == null)
                return null;

            // Only properties on the exact runtime type are found; a base type's non-public
            // property is not.
            PropertyInfo propertyInfo = source.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (propertyInfo != null)
            {
                return propertyInfo.GetValue(source, null);
            }

            return null;
        }

        /// <summary>
        ///  Helper method to access a private field using reflection
        /// </summary>
        /// <param name="source">Source</param>
        /// <param name="fieldName">Private field</param>
        private object GetFieldValue(object source, string fieldName)
        {
            if (source == null)
                return null;

            FieldInfo fieldInfo = source.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

            if (fieldInfo != null)
            {
                return fieldInfo.GetValue(source);
            }
            return null;
        }
    }
}
