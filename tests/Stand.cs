/*
 * Gives each test a view of the records file that the native profiler appends to. The constructor
 * first clears the thread's transaction in both the native bridge and the call context, then
 * stores the file's current length as a byte offset. Records then parses only lines written after
 * that offset. Parallelization is off, since records from tests running at the same time would
 * also land after a test's offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ILRewriteProfilerHelper;
using ILRewriteProfilerHelper.Native;
using Microsoft.AspNetCore.Http;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ILRewriteProfilerHelper.Tests
{
    /// <summary>One line that the stand-in native profiler recorded.</summary>
    public sealed class Record
    {
        public string Call;
        public string Tx;
        public Dictionary<string, string> Fields = new Dictionary<string, string>();
        public string this[string key] => Fields.TryGetValue(key, out string value) ? value : null;
    }

    /// <summary>
    /// The tests' side of the stand-in native profiler: a clean thread before each test, and the
    /// records it wrote since then.
    /// </summary>
    public abstract class StandTest
    {
        static readonly string RecordsPath = Path.Combine(AppContext.BaseDirectory, "records.txt");
        readonly long mark;

        protected StandTest()
        {
            Clean();
            // With no file yet the offset is 0, so every record written later counts.
            mark = File.Exists(RecordsPath) ? new FileInfo(RecordsPath).Length : 0;
        }

        /// <summary>Leaves the calling thread and flow with no transaction.</summary>
        protected static void Clean()
        {
            NativeMethods.setTlsData_Bridge(IntPtr.Zero);
            CallContext.SetData("TLSDATA", null);
        }

        protected List<Record> Records(string call = null)
        {
            // ReadWrite sharing keeps the open from failing while the profiler still holds the
            // file open for writing.
            using var stream = new FileStream(RecordsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(mark, SeekOrigin.Begin);
            var records = new List<Record>();
            foreach (string line in new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split('\t');
                // Each line is tab-separated: the call name, then a transaction field whose first
                // three characters are dropped, then key=value parts.
                var record = new Record { Call = parts[0], Tx = parts[1].Substring(3) };
                foreach (string part in parts.Skip(2))
                {
                    // Only the first '=' splits, so values may contain '='; a part without one
                    // makes Substring throw.
                    int eq = part.IndexOf('=');
                    record.Fields[part.Substring(0, eq)] = Unescape(part.Substring(eq + 1));
                }
                if (call == null || record.Call == call)
                    records.Add(record);
            }
            return records;
        }

        /// <summary>The records of the SendToNDC calls for one instrumented method.</summary>
        protected List<Record> Sends(long finfo) =>
            Records().Where(r => r.Call.StartsWith("SendToNDC_") && r["finfo"] == finfo.ToString()).ToList();

        static string Unescape(string value)
        {
            if (value == "(null)")
                return null;
            return value.Replace("\\\\", "\u0001").Replace("\\n", "\n").Replace("\\t", "\t").Replace("\u0001", "\\");
        }

        /// <summary>The hosting context that HostingApplication.ProcessRequestAsync receives.</summary>
        protected static object HostingContext(HttpContext httpContext)
        {
            Type type = Type.GetType("Microsoft.AspNetCore.Hosting.HostingApplication+Context, Microsoft.AspNetCore.Hosting", true);
            // Passing true lets Activator use a non-public parameterless constructor.
            object context = Activator.CreateInstance(type, true);
            type.GetProperty("HttpContext").SetValue(context, httpContext);
            return context;
        }

        /// <summary>Starts a request transaction on this thread, as the inbound entry hook does.</summary>
        protected static object StartRequest(string path = "/orders")
        {
            var httpContext = new DefaultHttpContext();
            httpContext.Request.Method = "GET";
            httpContext.Request.Path = path;
            object context = HostingContext(httpContext);
            // The context goes by ref, so the value returned is whatever the hook left in it.
            ProfilerHelper.PriteriaBeginMethod<StandTest, object, object>(null, 1, ref context);
            return context;
        }
    }
}
