/*
 * Supplies the entry and exit hooks that rewritten methods call, plus helpers those hooks rely on.
 * A begin hook reads a start time, hands the target and up to four arguments to
 * MgdEnteredFunction64, and packs them, with the header key and value that call leaves behind,
 * into a CallTargetState. The matching end hook passes that state to MgdExitedFunction64, adding
 * the Task when the method returned one, and gives the return value back unchanged. Other helpers
 * build pipe-delimited backend names from HTTP request URIs and from SQL, Oracle and MQ connection
 * strings, copy propagation headers from native code onto request objects, and locate per-request
 * native data. Log level and configured backend-name depth are fetched from native code on demand
 * and kept in static fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using System.Linq;
using ILRewriteProfilerHelper.Native;
using ILRewriteProfilerHelper.cHelper;

namespace ILRewriteProfilerHelper
{
    public partial class ProfilerHelper
    {
        /// <summary>
        /// Key under which per-request native data is looked up in HttpContext.Items by
        /// getTlsData_from_Bridge_Context_Items.
        /// </summary>
        public const string ND_TX_DATA = "ND_TX_Data";
        public const string ND_ORIG_REQUEST = "ND_ORIG_REQUEST";

        /// <summary>
        /// Overload for a target method with no parameters, so the four argument slots are null.
        /// hdr_key and hdr_value start null and go by ref, so whatever MgdEnteredFunction64 leaves
        /// in them is stored in the state. The state also keeps finfo and starttime, which the end
        /// hook hands back to the exit call.
        /// </summary>
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget>(TTarget instance, long finfo)
        {
            // The time is read before the entry call, so the interval later given to the exit call
            // includes the entry call's own work.
            var starttime = PerfCounter.Start();
            string hdr_key = null;
            string hdr_value = null;
            MgdEnteredFunction64(0, finfo, starttime,
                    instance, null, null, null, null, ref hdr_key, ref hdr_value);
            {
                return new CallTargetState(finfo, starttime, instance, null, null, null, null, hdr_key, hdr_value);
            }
        }
        /// <summary>
        /// One-argument overload; arg is boxed into the first object slot. It arrives by ref, but
        /// this method never writes it back, so the target sees its original value.
        /// </summary>
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg>(TTarget instance, long finfo, ref TArg arg)
        {
            var starttime = PerfCounter.Start();
            string hdr_key = null;
            string hdr_value = null;

            MgdEnteredFunction64(0, finfo, starttime,
                    instance, arg, null, null, null, ref hdr_key, ref hdr_value);
            {
                return new CallTargetState(finfo, starttime, instance, arg, null, null, null, hdr_key, hdr_value);
            }
        }
        /// <summary>
        /// Two-argument overload; the same pattern as above with arg1 in the second slot and the
        /// last two slots null.
        /// </summary>
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1>(TTarget instance, long finfo, ref TArg arg, ref TArg1 arg1)
        {
            var starttime = PerfCounter.Start();
            string hdr_key = null;
            string hdr_value = null;

            MgdEnteredFunction64(0, finfo, starttime,
                    instance, arg, arg1, null, null, ref hdr_key, ref hdr_value);
            {
                return new CallTargetState(finfo, starttime, instance, arg, arg1, null, null, hdr_key, hdr_value);
            }
        }
        /// <summary>
        /// Three-argument overload; only the fourth slot stays null.
        /// </summary>
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1, TArg2>(TTarget instance, long finfo, ref TArg arg, ref TArg1 arg1, ref TArg2 arg2)
        {
            var starttime = PerfCounter.Start();
            string hdr_key = null;
            string hdr_value = null;

            MgdEnteredFunction64(0, finfo, starttime,
                    instance, arg, arg1, arg2, null, ref hdr_key, ref hdr_value);
            {
                return new CallTargetState(finfo, starttime, instance, arg, arg1, arg2, null, hdr_key, hdr_value);
            }

        }
        /// <summary>
        /// Four-argument overload; fills all four slots, which is as many as MgdEnteredFunction64
        /// and CallTargetState take here.
        /// </summary>
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1, TArg2, TArg3>(TTarget instance, long finfo, ref TArg arg, ref TArg1 arg1, ref TArg2 arg2, ref TArg3 arg3)
        {
            var starttime = PerfCounter.Start();
            string hdr_key = null;
            string hdr_value = null;

            MgdEnteredFunction64(0, finfo, starttime,
                    instance, arg, arg1, arg2, arg3, ref hdr_key, ref hdr_value);
            {
                return new CallTargetState(finfo, starttime, instance, arg, arg1, arg2, arg3, hdr_key, hdr_value);
            }
        }
        /// <summary>
        /// From five arguments on, the overloads forward only arg through arg3; arg4 and any later
        /// arguments are accepted but not passed to the entry call or stored in the state.
        /// </summary>
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1, TArg2, TArg3, TArg4>(TTarget instance, long finfo, ref TArg arg, ref TArg1 arg1, ref TArg2 arg2, ref TArg3 arg3, ref TArg4 arg4)
        {
            var starttime = PerfCounter.Start();
            string hdr_key = null;
            string hdr_value = null;

            MgdEnteredFunction64(0, finfo, starttime,
                    instance, arg, arg1, arg2, arg3, ref hdr_key, ref hdr_value);
            {
                return new CallTargetState(finfo, starttime, instance, arg, arg1, arg2, arg3, hdr_key, hdr_value);
            }
        }
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1, TArg2, TArg3, TArg4, TArg5>(TTarget instance, long finfo, ref TArg arg, ref TArg1 arg1, ref TArg2 arg2, ref TArg3 arg3, ref TArg4 arg4, ref TArg5 arg5)
        {
            var starttime = PerfCounter.Start();
            string hdr_key = null;
            string hdr_value = null;

            MgdEnteredFunction64(0, finfo, starttime,
                    instance, arg, arg1, arg2, arg3, ref hdr_key, ref hdr_value);
            {
                return new CallTargetState(finfo, starttime, instance, arg, arg1, arg2, arg3, hdr_key, hdr_value);
            }
        }
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1, TArg2, TArg3, TArg4, TArg5, TArg6>(TTarget instance, long finfo, ref TArg arg, ref TArg1 arg1, ref TArg2 arg2, ref TArg3 arg3, ref TArg4 arg4, ref TArg5 arg5, ref TArg6 arg6)
        {
            var starttime = PerfCounter.Start();
            string hdr_key = null;
            string hdr_value = null;

            MgdEnteredFunction64(0, finfo, starttime,
                    instance, arg, arg1, arg2, arg3, ref hdr_key, ref hdr_value);
            {
                return new CallTargetState(finfo, starttime, instance, arg, arg1, arg2, arg3, hdr_key, hdr_value);
            }
        }
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1, TArg2, TArg3, TArg4, TArg5, TArg6, TArg7>(TTarget instance, long finfo, ref TArg arg, ref TArg1 arg1, ref TArg2 arg2, ref TArg3 arg3, ref TArg4 arg4, ref TArg5 arg5, ref TArg6 arg6, ref TArg7 arg7)
        {
            var starttime = PerfCounter.Start();
            string hdr_key = null;
            string hdr_value = null;

            MgdEnteredFunction64(0, finfo, starttime,
                    instance, arg, arg1, arg2, arg3, ref hdr_key, ref hdr_value);
            {
                return new CallTargetState(finfo, starttime, instance, arg, arg1, arg2, arg3, hdr_key, hdr_value);
            }
        }
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget, TArg, TArg1, TArg2, TArg3, TArg4, TArg5, TArg6, TArg7, TArg8>(TTarget instance, long finfo, ref TArg arg, ref TArg1 arg1, ref TArg2 arg2, ref TArg3 arg3, ref TArg4 arg4, ref TArg5 arg5, ref TArg6 arg6, ref TArg7 arg7, ref TArg8 arg8)
        {
            var starttime = PerfCounter.Start();
            string hdr_key = null;
            string hdr_value = null;

            MgdEnteredFunction64(0, finfo, starttime,
                    instance, arg, arg1, arg2, arg3, ref hdr_key, ref hdr_value);
            {
                return new CallTargetState(finfo, starttime, instance, arg, arg1, arg2, arg3, hdr_key, hdr_value);
            }
        }
        /// <summary>
        /// Array form for callers that pack arguments into object[]. Indices 0 to 3 are read
        /// without a length check, so the array must hold at least four elements or an
        /// IndexOutOfRangeException is thrown; a null array throws NullReferenceException.
        /// </summary>
        public static CallTargetState PriteriaBeginMethod<TIntegration, TTarget>(TTarget instance, long finfo, object[] arguments)
        {
            var starttime = PerfCounter.Start();
            string hdr_key = null;
            string hdr_value = null;

            MgdEnteredFunction64(0, finfo, starttime,
                    instance, arguments[0], arguments[1], arguments[2], arguments[3], ref hdr_key, ref hdr_value);
            {
                return new CallTargetState(finfo, starttime, instance, arguments[0], arguments[1], arguments[2], arguments[3], hdr_key, hdr_value);
            }
        }

        /// <summary>
        /// End hook for methods that return nothing. The exception parameter is not forwarded; only
        /// the saved state goes to the exit call.
        /// </summary>
        public static CallTargetReturn PriteriaEndMethod<TIntegration, TTarget>(TTarget instance, Exception exception, in CallTargetState state)
        {
            // The slot between the backend name and the query carries a Task for async returns; it
            // is null here because there is no return value.
            MgdExitedFunction64(0, (long)state._finfo, (long)state._starttime, state._arg0, state._arg1, state._arg2, state._arg3, state._arg4, state._backendName, null, state._query);
            // Returns the default CallTargetReturn, since there is no value to hand back.
            return CallTargetReturn.GetDefault();
        }

        //This method is generic, non-generic method is provided as overloaded method
        public static CallTargetReturn<TReturn> PriteriaEndMethod<TIntegration, TTarget, TReturn>(TTarget instance, TReturn returnValue, Exception exception, in CallTargetState state)
        {
            // Task<T> derives from Task, so this test catches generic and non-generic tasks alike.
            bool isAsyncReturnType = returnValue is Task;
            // Non-generic ValueTask is matched by the type test; ValueTask<T> is matched by
            // comparing its generic type definition. A null returnValue fails both tests and takes
            // the synchronous path.
            bool isValueTask = returnValue is ValueTask || (returnValue != null && returnValue.GetType().IsGenericType && returnValue.GetType().GetGenericTypeDefinition() == typeof(ValueTask<>));
            if (!isAsyncReturnType && !isValueTask)
            {
                //Parameter returnValue can only be passed for third party return types(Task/ValueTask), not for all types, as anatomy is different for them
                MgdExitedFunction64(0, (long)state._finfo, (long)state._starttime, state._arg0, state._arg1, state._arg2, state._arg3, state._arg4, state._backendName, null, state._query);
            }
            else
            {
                // The returned Task is passed as an object. A ValueTask may be consumed only once,
                // so its Task is taken here and handed on, and the caller gets a ValueTask over
                // that same Task through the CallTargetReturn below.
                object task = returnValue;
                if (isValueTask)
                {
                    // AsTask is found by name through reflection, so one call serves both
                    // ValueTask and ValueTask<T>. For ValueTask<T> it yields a Task<T> carrying
                    // the same result.
                    task = returnValue.GetType().GetMethod("AsTask").Invoke(returnValue, null);
                    // Activator picks the constructor that takes a Task (or Task<T>), so the
                    // caller receives a fresh ValueTask over the Task already taken above rather
                    // than the consumed original.
                    returnValue = (TReturn)Activator.CreateInstance(returnValue.GetType(), task);
                }
                // Here the Task goes in the slot that the synchronous path leaves null.
                MgdExitedFunction64(0, (long)state._finfo, (long)state._starttime, state._arg0, state._arg1, state._arg2, state._arg3, state._arg4, state._backendName, task, state._query);
            }
            // The return value is passed through with the same result, so instrumentation never
            // alters what the caller receives.
            return new CallTargetReturn<TReturn>(returnValue);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void PriteriaLogException<TIntegration, TTarget>(Exception exception)
        {
            // Routes exceptions by kind: a HavocException is logged and rethrown to the caller,
            // while anything else is only logged at WARNING and the method returns normally.
            HavocException havocException = exception as HavocException;
            // If Havoc Exception occur then rethrow it so that application can see it.
            if (havocException != null)
            {
                Log(ConstantParams.WARNING, "HavocException Message = " + exception.Message);
                throw havocException;
            }
            Log(ConstantParams.WARNING, "Exception Message = " + exception.Message);
        }

        /// <summary>
        /// Gives default(T), which is null for reference types and zero or false for value types.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T GetDefaultValue<T>() => default(T);

        [SecuritySafeCritical]
        internal static void Log(int level, string logStr, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string funcName = "")
        {
            // A message is written only when the configured level is at least the message's level,
            // so raising the configured number lets more messages through.
            if (getLogLevel() >= level)
            {
                // The caller path is cut after its last backslash, so "C:\src\ProfilerHelper.cs"
                // becomes "ProfilerHelper.cs". A path with no backslash gives LastIndexOf -1, and
                // -1 + 1 = 0 keeps the whole path.
                NativeMethods.Log(level, logStr, file.Substring(file.LastIndexOf("\\") + 1), line, funcName);
            }
        }

        internal static int getLogLevel()
        {
            // -1 marks "not yet read". The field is not locked, so concurrent first calls may each
            // ask native code. If native code itself returns -1, the next call asks again.
            if (logLevel == -1)
            {
                logLevel = NativeMethods.getLogLevel();
            }
            return logLevel;
        }

        /// <summary>
        /// Gets header text for tlsData from native code as lines of "key:value", then adds each
        /// pair to args1. The write path is chosen by the exact runtime type name of args1:
        /// HttpRequestMessage, System.Web's HttpContext, or HttpWebRequest. Any other type receives
        /// nothing.
        /// </summary>
        internal static void getpropogationheader(object args1, IntPtr tlsData)
        {
            IntPtr returnedString = NativeMethods.getpropogationheader_Bridge(tlsData);
            // Copies the ANSI string from the native pointer into a managed string and trims
            // surrounding whitespace, so text made only of whitespace counts as empty below.
            string header = Marshal.PtrToStringAnsi(returnedString).Trim();
            if (header.Length == 0)
            {
                return;
            }
            String[] separators2 = new[] { "\n", "" };
            String[] separators1 = new[] { ":", "" };
            // At most 100 pieces result from each split; the 100th keeps the rest of the text
            // unsplit.
            int limit = 100;
            // Empty entries are dropped, so "a:1\n\nb:2" yields two lines, "a:1" and "b:2".
            String[] array2 = header.Split(separators2, limit, StringSplitOptions.RemoveEmptyEntries);
            String[] headerKeyValue;
            for (int i = 0; i < array2.Length; i++)
            {
                // Because a line is split on every ':', values containing ':' break apart. Pieces
                // are paired (0,1), (2,3) and so on: "k:v" gives one pair, and "k:a:b" gives
                // ("k","a") while the unpaired "b" is skipped by the j + 1 < Length test.
                headerKeyValue = array2[i].Split(separators1, limit,
                StringSplitOptions.RemoveEmptyEntries);
                for (int j = 0; j < headerKeyValue.Length; j += 2)// jump 2 steps
                {
                    // The check compares the exact type name, so a subclass of HttpRequestMessage
                    // does not match this branch.
                    if (args1.GetType().ToString() == "System.Net.Http.HttpRequestMessage" && j + 1 < headerKeyValue.Length)
                    {
                        var Header = (HttpRequestMessage)args1;
                        // An existing header of the same name is removed first, so the new value
                        // replaces it instead of being added beside it.
                        if (Header.Headers.Contains(headerKeyValue[j])) Header.Headers.Remove(headerKeyValue[j]);
                        Header.Headers.Add(headerKeyValue[j], headerKeyValue[j + 1]);
                    }
                    else if (args1.GetType().ToString() == "System.Web.HttpContext" && j + 1 < headerKeyValue.Length)
                    {
                        // Reflection is used so that System.Web need not be referenced at compile
                        // time.
                        Type type = args1.GetType();
                        if (type == null)
                        {
                            Log(ConstantParams.WARNING, "The type object is null");
                            break;
                        }
                        // System.Web's context holds its headers in Request.Headers, a
                        // NameValueCollection.
                        object request = type.GetProperty("Request").GetValue(args1, null);
                        // Request.Headers is read by reflection and cast to NameValueCollection; a
                        // null collection ends the pair loop for this line.
                        NameValueCollection requestHeaders = (NameValueCollection)request.GetType().GetProperty("Headers").GetValue(request, null);

                        if (requestHeaders == null)
                        {
                            break;
                        }
                        // As with HttpRequestMessage, any existing value is removed before the
                        // add, so the header ends up with the single new value.
                        if (requestHeaders.Get(headerKeyValue[j]) != null)
                        {
                            requestHeaders.Remove(headerKeyValue[j]);
                        }
                        requestHeaders.Add(headerKeyValue[j], headerKeyValue[j + 1]);
                    }
                    else if (args1.GetType().ToString() == "System.Net.HttpWebRequest" && j + 1 < headerKeyValue.Length)
                    {
                        var Header = (HttpWebRequest)args1;
                        // WebHeaderCollection.Add appends to an existing header, so a non-empty
                        // existing value is removed first to get replacement instead.
                        if (!string.IsNullOrEmpty(Header.Headers.Get(headerKeyValue[j]))) Header.Headers.Remove(headerKeyValue[j]);
                        Header.Headers.Add(headerKeyValue[j], headerKeyValue[j + 1]);
                    }
                    else if (args1.GetType().ToString() == "System.Net.WebRequest" && j + 1 < headerKeyValue.Length)
                    {
                        var Header = (HttpWebRequest)args1;
                        if (!string.IsNullOrEmpty(Header.Headers.Get(headerKeyValue[j]))) Header.Headers.Remove(headerKeyValue[j]);
                        Header.Headers.Add(headerKeyValue[j], headerKeyValue[j + 1]);
                    }
                }

            }
        }

        internal static int get_configBackendName()
        {
            // Same lazy pattern as getLogLevel: -1 means not yet fetched from native code.
            if (configBackendName == -1)
            {
                configBackendName = NativeMethods.get_configBEName();
            }
            return configBackendName;
        }

        [SecuritySafeCritical]
        public static IntPtr getTlsData_from_Bridge_Context_Items(string p_MethodName)
        {
            // Sources are tried in order: the CallContext slot "TLSDATA", then the native bridge,
            // then HttpContext.Items. A later source is consulted only while the result is still
            // IntPtr.Zero.
            IntPtr v_tlsData = IntPtr.Zero;
            try
            {
                var CallContextValue = CallContext.GetData("TLSDATA");
                if (CallContextValue != null)
                {
                    // Unboxes the stored value; a value of any other type throws
                    // InvalidCastException, which the catch turns into an IntPtr.Zero result.
                    v_tlsData = (IntPtr)CallContextValue;
                }

                if (v_tlsData == IntPtr.Zero)
                {
                    v_tlsData = NativeMethods.getTlsData_Bridge();
                    if (v_tlsData == IntPtr.Zero)
                    {

                        HttpContext httpContext = null;

                        // The value is read from Items only when a context exists, its Items is
                        // not null and it holds the ND_TX_DATA key.
                        if (httpContext != null && httpContext.Items != null && httpContext.Items.ContainsKey(ND_TX_DATA))
                        {
                            v_tlsData = (IntPtr)httpContext.Items[ND_TX_DATA];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // GetFileLineNumber returns 0 when no symbol file is available, so the logged line
                // number may be 0.
                int lineNo = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                Log(ConstantParams.ERROR, "Exception Occurred: returning v_tlsData as: [" + v_tlsData.ToString("X") + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] " + p_MethodName + " - " + ex.Message + "---line no=" + lineNo);
                // Returns whatever had been found before the failure, which may still be
                // IntPtr.Zero.
                return v_tlsData;
            }
            return v_tlsData;
        }
        internal static string getBackendNameForHttpClient(HttpClient httpClient, HttpRequestMessage hreq, int configure_backend_name)
        {
            try
            {
                // "http|NA|NA|NA" is the fallback used for every input that cannot be named,
                // including the catch below.
                if (hreq == null || hreq.RequestUri == null) return "http|NA|NA|NA";

                // Resolve relative request URI
                Uri uri = hreq.RequestUri;
                if (!uri.IsAbsoluteUri)
                {
                    if (httpClient?.BaseAddress != null)
                    {
                        uri = new Uri(httpClient.BaseAddress, uri); // resolve to absolute
                    }
                    else
                    {
                        return "http|NA|NA|NA";
                    }
                }


                string scheme = uri.Scheme;                  // e.g. "http"
                string host = uri.Host;                     // e.g. "API"
                // IsDefaultPort is true for 80 on http and 443 on https, so those ports appear as
                // "NA".
                int port = uri.IsDefaultPort ? -1 : uri.Port;  // -1 if default

                string backend_name = $"{scheme}|{host}|{(port == -1 ? "NA" : port.ToString())}|{uri.ToString()}";

                if (configure_backend_name <= 0)
                    return backend_name;

                string[] segments = uri.Segments;
                if (segments.Length == 0) return backend_name;
                int take = Math.Min(configure_backend_name, segments.Length);
                string path = string.Concat(segments.Take(take));

                return $"{scheme}://{host}{path}";
            }
            catch
            {
                return "http|NA|NA|NA";
            }
        }
        /// <summary>
        /// HttpClientHandler variant with the same two output shapes, built from OriginalString. A
        /// relative RequestUri makes Authority throw InvalidOperationException, which the catch
        /// turns into the fallback name.
        /// </summary>
        internal static string getBackendNameForHttpClientHandler(HttpRequestMessage hreq, int configure_backend_name)
        {
            try
            {
                if (hreq == null || hreq.RequestUri == null)
                {
                    Log(ConstantParams.ERROR, "hreq or hreq.RequestUri null");
                    return "http|NA|NA|NA";
                }
                string urlstring = hreq.RequestUri.OriginalString;
                if (urlstring == null)
                {
                    Log(ConstantParams.ERROR, "urlstring is null");
                    return "http|NA|NA|NA";
                }
                String backend_name = "";
                // The authority holds the port when it is not the scheme's default.
                string uri_host = hreq.RequestUri.Authority;

                string backend_name1 = null;
                if (uri_host == null)
                {
                    return "http|NA|NA|NA";
                }

                //Extract Port Number and value and separate Protocol
                String portPart = null;
                // The scheme is the text before the first ':' of the original URL. A URL with no
                // ':' makes IndexOf return -1 and Substring throw, and that ends in the catch.
                String prt = urlstring.Substring(0, urlstring.IndexOf(":"));
                if (prt != null)
                {
                    backend_name = prt + "://" + hreq.RequestUri.Host;

                    //Extract Port Number and value
                    // The port field is filled only when the authority carries a port (its last
                    // ':', after an IPv6 host's brackets). Otherwise the port stays "NA".
                    portPart = hreq.RequestUri.IsDefaultPort ? null : StringFunctions.StrRChr(uri_host, ':');
                    if (portPart != null)
                    {
                        //Extract Virtual Host
                        int index = uri_host.LastIndexOf(':');
                        // Cutting at the last ':' drops the port, and for an IPv6 authority
                        // "[::1]:8080" it leaves "[::1]".
                        uri_host = uri_host.Substring(0, index);
                        backend_name1 = string.Format("{0}|{1}|{2}|{3:D}",
                        prt, uri_host,
                        Convert.ToInt32(portPart.Substring(1)),
                        urlstring);
                    }
                    else
                    {
                        backend_name1 = string.Format("{0}|{1}|NA|{2:D}", prt, uri_host, urlstring);
                    }



                    if (configure_backend_name == 0)
                    {
                        return backend_name1;
                    }
                    string[] segments = hreq.RequestUri.Segments;
                    int totalsegments = segments.Length;
                    string path = segments[0];
                    if (configure_backend_name <= totalsegments)
                    {
                        for (int i = 1; i < configure_backend_name; i++)
                            path += segments[i];
                    }
                    else
                    {
                        for (int i = 1; i < totalsegments; i++)
                            path += segments[i];
                    }
                    backend_name += path;
                    return backend_name;
                }
                return "http|NA|NA|NA";
            }
            catch (Exception ex)
            {
                Log(ConstantParams.ERROR, "Exception Log Message = " + ex.Message);
                return "http|NA|NA|NA";
            }
        }

        /// <summary>
        /// HttpWebRequest variant. Host and port come from Address, which is the URI that actually
        /// answered, while segments come from RequestUri. Here backend_name is the pipe form and
        /// backend_name1 is the segment form, the reverse of the handler variant. The pipe form's
        /// last field is the URL without its scheme.
        /// </summary>
        internal static string getBackendName(HttpWebRequest hreq, int configure_backend_name)
        {
            string urlstring = hreq.RequestUri.OriginalString;
            string backend_name = "UnknownBackEnd";

            if (urlstring == null)
            {
                return backend_name;
            }
            String backend_name1 = "";
            string uri_host = hreq.Address.Authority;

            string urlWithoutScheme = urlstring.Substring(urlstring.IndexOf("//") + 2);
            if (uri_host == null)
            {
                return backend_name;
            }
            //Extract Port Number and value and separate Protocol
            String portPart = null;
            String prt = urlstring.Substring(0, urlstring.IndexOf(":"));
            if (prt != null)
            {
                backend_name1 = prt + "://" + hreq.Address.Host;

                //Extract Port Number and value
                portPart = hreq.Address.IsDefaultPort ? null : StringFunctions.StrRChr(uri_host, ':');
                if (portPart != null)
                {
                    //Extract Virtual Host
                    int index = uri_host.LastIndexOf(':');
                    uri_host = uri_host.Substring(0, index);
                    backend_name = string.Format("{0}|{1}|{2}|{3:D}",
                    prt, uri_host,
                    Convert.ToInt32(portPart.Substring(1)),
                    urlWithoutScheme);
                }
                else
                {
                    backend_name = string.Format("{0}|{1}|NA|{2:D}", prt, uri_host, urlWithoutScheme);
                }



                // As in the handler variant, only exactly 0 selects the pipe form.
                if (configure_backend_name == 0)
                {
                    return backend_name;
                }
                string[] segments = hreq.RequestUri.Segments;
                int totalsegments = segments.Length;
                string path = segments[0];
                if (configure_backend_name <= totalsegments)
                {
                    for (int i = 1; i < configure_backend_name; i++)
                        path += segments[i];
                }
                else
                {
                    for (int i = 1; i < totalsegments; i++)
                        path += segments[i];
                }
                backend_name1 += path;
                return backend_name1;
            }
            return backend_name;
        }

        /// <summary>
        /// Parses a ';'-separated SQL connection string into an 11-field pipe name and also stores
        /// it in ND_BE_NAME. Each segment is tested in upper case against PROTOCOL, HOST, PORT,
        /// SERVICE_NAME, a leading SERVER, DATABASE/DATA SOURCE/INITIAL CATALOG, and then user
        /// keys. Key and value are searched together and the first test that matches decides, so
        /// the order of these tests matters.
        /// </summary>
        internal static string getBackendNameForSql(string connectionString)
        {
            string backend_name = "UnknownBackEnd";
            if (connectionString == null)
            {
                // A null string yields "UnknownBackEnd", which is also stored in ND_BE_NAME.
                ND_BE_NAME = backend_name;
                return ND_BE_NAME;
            }

            string protocol = "NA";
            string port = "NA";
            string server = "NA";
            string virtual_host = "NA";
            string database = "NA";
            string vendor_type = "NA";
            string user_name = "NA";
            string service_name = "NA";
            string ND_SVR_NAME = "NA";

            string[] arr_backend_name = connectionString.Split(';');
            for (int i = 0; i < arr_backend_name.Length; i++)
            {
                if (arr_backend_name[i].ToUpper().Contains("PROTOCOL"))
                {
                    protocol = arr_backend_name[i].Substring(arr_backend_name[i].IndexOf("=") + 1);
                }
                else if (arr_backend_name[i].ToUpper().Contains("HOST"))
                {
                    string v_hostlist = null;
                    server = arr_backend_name[i].Substring(arr_backend_name[i].IndexOf("=") + 1);

                    int comma_index;
                    // A comma splits the port from the host. Example: "tcp:db1,1433" gives port
                    // "1433", protocol "tcp" and server "db1".
                    if ((comma_index = server.IndexOf(',')) > -1)
                    {
                        // port = port
                        port = server.Substring(comma_index + 1);
                        // v_hostlist = host:port OR host:port:port
                        v_hostlist = server.Substring(0, comma_index);
                        int second_colon_index;
                        // MS SQL SERVER can have this format for SERVER name   : localhost:port:port
                        if ((second_colon_index = v_hostlist.IndexOf(':')) > -1)
                        {
                            // server = port:port
                            server = v_hostlist.Substring(second_colon_index + 1);
                            // protocol = tcp (as tcp:)
                            protocol = v_hostlist.Substring(0, second_colon_index);
                        }
                        else
                        {
                            // server = hostname
                            server = v_hostlist;
                        }
                    }
                }
                else if (arr_backend_name[i].ToUpper().Contains("PORT"))
                {
                    port = arr_backend_name[i].Substring(arr_backend_name[i].IndexOf("=") + 1);
                }
                else if (arr_backend_name[i].ToUpper().Contains("SERVICE_NAME"))
                {
                    service_name = arr_backend_name[i].Substring(arr_backend_name[i].IndexOf("=") + 1);
                }
                else if (arr_backend_name[i].ToUpper().Trim().StartsWith("SERVER"))
                {
                    // Trimming before StartsWith lets " Server=..." match. When the value has
                    // neither a comma nor a backslash, server is left as it was, and with "NA" the
                    // output below uses virtual_host. So "Server=db1" still names "db1".
                    virtual_host = arr_backend_name[i].Substring(arr_backend_name[i].IndexOf("=") + 1);
                    string v_hostlist = null;
                    int comma_index;
                    int second_colon_index;
                    if ((comma_index = virtual_host.IndexOf(',')) > -1)
                    {
                        // port = port
                        port = virtual_host.Substring(comma_index + 1);
                        // v_hostlist = host:port OR host:port:port
                        v_hostlist = virtual_host.Substring(0, comma_index);
                        // MS SQL SERVER can have this format for SERVER name   : localhost:port:port
                        if ((second_colon_index = v_hostlist.IndexOf(':')) > -1)
                        {
                            // server = port:port
                            server = v_hostlist.Substring(second_colon_index + 1);
                            // protocol = tcp (as tcp:)
                            protocol = v_hostlist.Substring(0, second_colon_index);
                        }
                        else
                        {
                            // server = hostname
                            server = v_hostlist;
                        }
                    }
                    else
                    {
                        int v_backslash;
                        //Check for MSSQL Named Pipes SERVER names
                        if ((v_backslash = virtual_host.IndexOf('\\')) > -1)
                        {
                            if ((v_backslash < virtual_host.Length - 1) && (virtual_host[v_backslash + 1] == '\\'))
                            {
                                string trimmedString = virtual_host.Substring((v_backslash + 2), (virtual_host.Length - v_backslash - 2));
                                bool containsPipe = trimmedString.Contains(@"\pipe\");
                                if (containsPipe)
                                {
                                    string[] pipe_SQL_SERVER = trimmedString.Split('\\');
                                    // A pipe on "." refers to the local machine, so the machine
                                    // name is used.
                                    if (string.CompareOrdinal(pipe_SQL_SERVER[0], ".") == 0)
                                    {
                                        server = System.Environment.MachineName;
                                    }
                                    else
                                    {
                                        server = pipe_SQL_SERVER[0];
                                    }
                                }
                                else
                                {
                                    v_hostlist = virtual_host.Substring(0, v_backslash);
                                    if ((second_colon_index = v_hostlist.IndexOf(':')) > -1)
                                    {
                                        // server = port:port
                                        server = v_hostlist.Substring(second_colon_index + 1);
                                        // protocol = tcp (as tcp:)
                                        protocol = v_hostlist.Substring(0, second_colon_index);
                                    }
                                    //Check for ncacn_ip_tcp(address) SERVER names
                                    else if ((second_colon_index = v_hostlist.IndexOf('(')) > -1)
                                    {
                                        //protocol not extracted as data is of format ncacn_ip_tcp(address)
                                        //Parenthesis removed
                                        server = v_hostlist.Replace("(", "").Replace(")", "");
                                    }
                                    // server = hostname
                                    else
                                    {
                                        server = v_hostlist;
                                    }

                                }

                            }
                            else
                            {
                                // SERVER name = host\\SQLEXPRESS
                                v_hostlist = virtual_host.Substring(0, v_backslash);
                                if ((second_colon_index = v_hostlist.IndexOf(':')) > -1)
                                {
                                    // server = port:port
                                    server = v_hostlist.Substring(second_colon_index + 1);
                                    // protocol = tcp (as tcp:)
                                    protocol = v_hostlist.Substring(0, second_colon_index);
                                }
                                // server = hostname
                                else
                                {
                                    server = v_hostlist;
                                }
                            }

                        }
                    }
                    // A bare "." server is replaced by the local machine name.
                    if (string.CompareOrdinal(server, ".") == 0)
                    {
                        server = System.Environment.MachineName;
                    }
                }
                else if (arr_backend_name[i].ToUpper().Contains("DATABASE") || arr_backend_name[i].ToUpper().Contains("DATA SOURCE") || arr_backend_name[i].ToUpper().Contains("INITIAL CATALOG"))
                {
                    database = arr_backend_name[i].Substring(arr_backend_name[i].IndexOf("=") + 1);
                    // A '.' in the value marks a server: "." (or ".\INSTANCE") is the local
                    // machine, and a dotted host name or address is that host.
                    if (arr_backend_name[i].Substring(arr_backend_name[i].IndexOf("=") + 1).Contains("."))
                    {
                        // Example: "Data Source=.\SQLEXPRESS" gives server "." and then the
                        // machine name, while database keeps the whole value ".\SQLEXPRESS".
                        server = database.Split('\\')[0];
                        if (server == ".") server = System.Environment.MachineName;
                    }
                    else if (arr_backend_name[i].ToUpper().Contains("INITIAL CATALOG"))
                    {
                        database = arr_backend_name[i].Substring(arr_backend_name[i].IndexOf("=") + 1);
                    }
                }
                else if (arr_backend_name[i].ToUpper().Contains("USER ID") || arr_backend_name[i].ToUpper().Contains("UID") || arr_backend_name[i].ToUpper().Contains("USERNAME"))
                {
                    user_name = arr_backend_name[i].Substring(arr_backend_name[i].IndexOf("=") + 1);
                }
            }/* end of for */

            // Fields, in order: protocol, server (or virtual_host when no server was found), port,
            // ND_SVR_NAME, database, four fixed "NA" fields, user and service name. Any field not
            // found stays "NA".
            if (server != "NA")
            {
                backend_name = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10:D}",
               protocol, server,
               port,
               ND_SVR_NAME,
               database,
               "NA",
               "NA",
               "NA",
               "NA",
               user_name,
               service_name);
            }
            else
            {
                backend_name = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10:D}",
               protocol, virtual_host,
               port,
               ND_SVR_NAME,
               database,
               "NA",
               "NA",
               "NA",
               "NA",
               user_name,
               service_name);
            }

            ND_BE_NAME = backend_name;
            // ND_BE_NAME keeps any commas, but the returned copy has them replaced by '_', so the
            // two can differ.
            return ND_BE_NAME.Replace(',', '_');
        }
        //Read Connection String : protocol(host:port,queue_manager:host:port)
        internal static string getConnectionStringForMQ(string connectionString)
        {
            //This Method gets Connection_String
            string backend_name = "connection_string";
            // Reads "protocol(host:port,queue_manager:host:port)". The second comma part is split
            // on ':'. Example: "tcp(h:1,QM1:mq1:1414)" gives "QM1" in the protocol field, "mq1" as
            // server and "1414" as port once ')' is trimmed. Input with fewer than two comma
            // parts, or fewer than three ':' parts after the comma, throws
            // IndexOutOfRangeException, which is not caught here.
            if (connectionString == null)
            {
                ND_BE_NAME = backend_name;
                return ND_BE_NAME;
            }

            string protocol = "NA";
            string port = "NA";
            string server = "NA";

            string[] arr_connection_string = connectionString.Split(',');

            string queue_manager = arr_connection_string[1];

            string[] host_port = queue_manager.Split(':');
            protocol = host_port[0];

            string host_value = host_port[1];
            string port_value = host_port[2];

            char[] removeChars = { '/', ')' };
            server = host_value.Trim(removeChars);
            port = port_value.Trim(removeChars);

            backend_name = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10:D}",
            protocol, server,
            port,
            "NA",
            "NA",
            "NA",
            "NA",
            "NA",
            "NA",
            "NA",
            "NA");

            ND_BE_NAME = backend_name;
            return ND_BE_NAME.Replace(',', '_');

        }
        //Read Connection String : Data Source=host:port/service;User ID=user;Password=password
        internal static string getBackendNameForOracle(string connectionString)
        {
            // Oracle variant. The string is split on ';' and then on ')', so a nested descriptor
            // such as "(ADDRESS=(PROTOCOL=TCP)(HOST=db)(PORT=1521))" becomes pieces that are
            // tested one by one. A piece like "Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP"
            // matches PROTOCOL first and leaves database unset.
            string backend_name = "UnknownBackEnd";

            if (connectionString == null)
            {
                ND_BE_NAME = backend_name;
                return ND_BE_NAME;
            }

            string protocol = "NA";
            string port = "NA";
            string server = "NA";
            // These three start as null rather than "NA", and a null value formats as an empty
            // field.
            string database = null;
            string user_name = null;
            string service_name = null;
            string ncharset_id = "NA";
            string vendor_type = "NA";
            string mpxj_appname = "NA";
            string mpxj_host = "NA";
            string mpxj_useragent = "NA";



            string[] arr_backend_name = connectionString.Split(';');

            for (int i = 0; i < arr_backend_name.Length; i++)
            {
                string[] arr_parameter = arr_backend_name[i].Split(')');

                for (int j = 0; j < arr_parameter.Length; j++)
                {
                    if (arr_parameter[j].ToUpper().Contains("PROTOCOL"))
                    {
                        // LastIndexOf("=") takes the innermost value, so "(ADDRESS=(PROTOCOL=TCP"
                        // yields "TCP".
                        protocol = arr_parameter[j].Substring(arr_parameter[j].LastIndexOf("=") + 1);
                    }
                    else if (arr_parameter[j].ToUpper().Contains("HOST"))
                    {
                        // Only the host is upper-cased: "(HOST=db" gives "DB".
                        server = arr_parameter[j].ToUpper().Substring(arr_parameter[j].IndexOf("=") + 1);
                    }
                    else if (arr_parameter[j].ToUpper().Contains("PORT"))
                    {
                        port = arr_parameter[j].Substring(arr_parameter[j].IndexOf("=") + 1);
                    }
                    else if (arr_parameter[j].ToUpper().Contains("SERVICE_NAME"))
                    {
                        // LastIndexOf skips the outer "CONNECT_DATA=":
                        // "(CONNECT_DATA=(SERVICE_NAME=orcl" gives "orcl".
                        service_name = arr_parameter[j].Substring(arr_parameter[j].LastIndexOf("=") + 1);
                    }
                    else if (arr_parameter[j].ToUpper().Contains("DATABASE") || arr_parameter[j].ToUpper().Contains("DATA SOURCE"))
                    {
                        database = arr_parameter[j].Substring(arr_parameter[j].IndexOf("=") + 1);
                    }
                    else if (arr_parameter[j].ToUpper().Contains("USER ID") || arr_parameter[j].ToUpper().Contains("UID"))
                    {
                        user_name = arr_parameter[j].Substring(arr_parameter[j].IndexOf("=") + 1);
                    }
                }
            }

            // Eleven fields: protocol, server, port, vendor type, database, three "NA" fields,
            // character-set id, user and service name.
            backend_name = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10:D}",
              protocol, server,
              port,
              vendor_type,
              database,
              mpxj_appname,
              mpxj_host,
              mpxj_useragent,
              ncharset_id,
              user_name,
              service_name);
            // '.' and '_' are written as the numeric character references "&#46;" and "&#95;" in
            // the stored name, so these characters never appear literally in it.
            ND_BE_NAME = backend_name.Replace(".", "&#46;").Replace("_", "&#95;");

            return ND_BE_NAME;
        }

        /// <summary>
        /// Renders the parameters of an OracleCommand-typed object as lines of "name: value" joined
        /// by '\n'; a null value prints "NULL". Example: :id = 7 and :nm = null give ":id: 7\n:nm:
        /// NULL". Any other type, or any failure, gives null.
        /// </summary>
        private static string GetParameterValueForOracle(object obj0)
        {
            try
            {
                if (obj0 == null)
                {
                    return null;
                }

                // Get the runtime type of the object
                Type objType = obj0.GetType();
                // Check if the object is of type OracleCommand
                if (objType.Name != "OracleCommand")
                {
                    return null;
                }
                // Get the "Parameters" property using reflection
                var parametersProperty = objType.GetProperties().First(p => p.Name == "Parameters");

                if (parametersProperty == null)
                {
                    return null;
                }
                if (parametersProperty.PropertyType.ToString() != "Oracle.ManagedDataAccess.Client.OracleParameterCollection")
                {
                    // When more than one public property is named Parameters and the first has
                    // another type, the last one is tried instead.
                    parametersProperty = objType.GetProperties().Last(p => p.Name == "Parameters");
                    if (parametersProperty.PropertyType.ToString() != "Oracle.ManagedDataAccess.Client.OracleParameterCollection")
                    {
                        return null;
                    }
                }

                // Get the parameters collection from the object (OracleParameterCollection)
                var parametersCollection = (System.Collections.ICollection)parametersProperty.GetValue(obj0);

                StringBuilder formattedParams = new StringBuilder();
                string singleFormattedParam = null;
                foreach (var param in parametersCollection)
                {
                    var paramType = param.GetType();
                    var nameProp = paramType.GetProperty("ParameterName");
                    var valueProp = paramType.GetProperty("Value");
                    // Parameters lacking either ParameterName or Value are skipped without adding
                    // a line.
                    if (nameProp != null && valueProp != null)
                    {
                        string key = (string)nameProp.GetValue(param);
                        object valueObj = valueProp.GetValue(param);

                        if (valueObj == null)
                        {
                            valueObj = "NULL";
                        }
                        else
                        {
                            valueObj = valueObj.ToString();
                        }

                        singleFormattedParam = $"{key}: {valueObj}";
                        // The newline is written only before the second and later entries, so the
                        // text neither starts nor ends with '\n'.
                        if (formattedParams.Length > 0)
                        {
                            formattedParams.AppendFormat("\n{0}", singleFormattedParam);
                        }
                        else
                        {
                            formattedParams.AppendFormat("{0}", singleFormattedParam);
                        }
                    }

                }
                return formattedParams.ToString();
            }
            catch (Exception ex)
            {
                // As in getTlsData_from_Bridge_Context_Items, the line number is 0 when no symbol
                // file is available.
                int lineNo = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                Log(ConstantParams.ERROR, "Exception Occurred: for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + lineNo);
                return null;
            }
        }

    }
}
