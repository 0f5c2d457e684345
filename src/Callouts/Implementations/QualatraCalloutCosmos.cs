using ILRewriteProfilerHelper.Callouts;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Reflection;
using ILRewriteProfilerHelper.Native;
using System.Net.Http;
using System.Linq;

namespace ILRewriteProfilerHelper.Callouts.Implementations
{
    /// <summary>
    /// One callout object per async flow, so values written during one intercepted call are not
    /// overwritten by calls running on other flows.
    /// </summary>
    public class QualatraCalloutCosmos : QualatraCallouts
    {
        private static readonly AsyncLocal<QualatraCalloutCosmos> _asyncInstance = new AsyncLocal<QualatraCalloutCosmos>();

        // Private constructor to prevent instantiation from outside
        private QualatraCalloutCosmos() { }

        public static QualatraCalloutCosmos Instance
        {
            get
            {
                // AsyncLocal writes made inside an awaited child flow do not reach the parent, so
                // a flow that has not set the value yet gets its own new instance here.
                if (_asyncInstance.Value == null)
                    _asyncInstance.Value = new QualatraCalloutCosmos();

                return _asyncInstance.Value;
            }
        }

        public override bool beginCalloutImp(object args0, object args1, object args2, object args3, object args4, string methodName, ref string backendName, ref string query)
        {
            try
            {
                // args3 is read as the operation kind and args1 as the resource path; both are
                // turned into text with ToString, so any non-null object is accepted.
                string operationType = args3?.ToString();                  // Extract operation type first (create, read, query, etc.)
                string path = args1?.ToString();                           // Extract the resource path e.g dbs/{database}/colls/{container}
                // Both the container name and the operation are needed for the query label;
                // without either one the call is not recorded at all.
                string containerName = ExtractContainerName(path);         // Extract the container name
                
                // Check if mandatory fields are present
                if (string.IsNullOrEmpty(operationType) || string.IsNullOrEmpty(containerName))
                    return false;  // Skip callout as no container name found

                // The label has the form container_OPERATION, so container "orders" with operation
                // "Read" gives "orders_READ".
                query = $"{containerName}_{operationType?.ToUpper()}";
                this.query = query;

                // Extract backendName
                string dbName = ExtractDatabaseName(path);                 // Extract the database name dbs/{database}/colls/{container}
                // The endpoint is read through the private field "client" of the intercepted
                // object; if the field or the property is missing, host stays null and backendName
                // is left as passed in.
                object client = GetFieldValue(args0, "client");            // access the private field 'client'
                Uri accountEndpoint = GetPropertyValue(client, "Endpoint") as Uri;    // Safely retrieve the 'Endpoint' property
                string host = accountEndpoint?.Host;
                int? port = accountEndpoint?.Port;

                // Construct backendName using the retrieved information
                if (!string.IsNullOrEmpty(host) && port.HasValue && !string.IsNullOrEmpty(dbName))
                {
                    // Eleven pipe-separated slots with host, port and database in slots 2, 3 and
                    // 5; for example "NA|acct.example|443|NA|shop|CosmosDB|NA|NA|NA|NA|NA".
                    backendName = $"NA|{host}|{port}|NA|{dbName}|CosmosDB|NA|NA|NA|NA|NA";
                }

                // The hash of the intercepted object is stored so the end callout, which takes the
                // same hash, can be matched to this begin.
                hashCode = args0.GetHashCode();
                ProfilerHelper.Log((int)LogLevel.INFO, "[Cosmos] Query: " + query + ", Backend Name: " + backendName);
            }
            catch (Exception ex)
            {
                ProfilerHelper.Log((int)LogLevel.ERROR, "[Cosmos] Error in beginCalloutImp: " + ex.Message);
                return false;   // skip callout if error
            }

            return true;  // Continue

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
                // Records the same object hash as the begin callout so both events can be paired.
                hashCode = args0.GetHashCode();
            }
            catch (Exception ex)
            {
                ProfilerHelper.Log((int)LogLevel.ERROR, "[Cosmos] Error in endCalloutImp: " + ex.Message);
                return false;   // skip callout if error
            }

            return true;
        }

        // Helper method to extract database name from the resource path
        private string ExtractDatabaseName(string resourcePath)
        {
            if (string.IsNullOrEmpty(resourcePath))
                return null;

            // Only paths that start with "dbs" give a database name; "dbs/shop/colls/orders" gives
            // "shop", while a leading slash makes the first segment empty and gives null.
            var segments = resourcePath.Split('/');
            if (segments.Length >= 2 && segments[0] == "dbs")
                return segments[1]; // database ID

            return null;
        }

        // Helper method to extract collection name from the resource path
        private string ExtractContainerName(string resourcePath)
        {
            if (string.IsNullOrEmpty(resourcePath))
                return null;

            var segments = resourcePath.Split('/');
            // The segment after the first "colls" is used; "dbs/shop/colls" with nothing after it
            // gives null.
            int collsIndex = Array.IndexOf(segments, "colls");
            if (collsIndex >= 0 && (collsIndex + 1) < segments.Length)
                return segments[collsIndex + 1];

            return null;
        }

        // Helper method to access a private field using reflection
        private object GetFieldValue(object source, string fieldName)
        {
            if (source == null)
                return null;

            // Public and non-public instance fields are both searched, but only on the exact
            // runtime type; fields declared on a base type are not found.
            FieldInfo fieldInfo = source.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            return fieldInfo?.GetValue(source);
        }

        // Helper method to access a public property using reflection
        private object GetPropertyValue(object source, string propertyName)
        {
            if (source == null)
                return null;

            PropertyInfo propertyInfo = source.GetType().GetProperty(propertyName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            return propertyInfo?.GetValue(source);
        }
    }
}
