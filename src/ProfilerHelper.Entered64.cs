/*
 * Handles the managed side of a 64-bit method-entry hook. For each instrumented method that is
 * entered, it resolves the method's name and callout kind through native calls, caching both by
 * function id. It then picks a branch by kind and method-name prefix. Most branches read the
 * intercepted call's arguments by cast or reflection to get a URL, query, backend name or log
 * text. They report a start event for the current transaction through SendToNDC_Bridge or
 * SendToNDC_BridgeCore and keep the returned span text in strspan. Transaction context travels as
 * an IntPtr handle that is taken from HelperThreadLocal, created for incoming requests, or parked
 * in async_op_hashmap while queued work waits to run.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Reflection;
using System.Security;
using ILRewriteProfilerHelper.Native;
using ILRewriteProfilerHelper.Callouts.Implementations;
using System.Data;
using Microsoft.AspNetCore.Http;

namespace ILRewriteProfilerHelper
{
    public partial class ProfilerHelper
    {
        /// <summary>
        /// Entry hook called with the entered function's id in functionInfo, its start time and up
        /// to five of its arguments as objects. What each argument means depends on the branch: for
        /// the HttpClient branches args0 is the instance and args1 the request message, while for
        /// the ASP.NET Core branches args1 is the hosting context. backendName and query are ref,
        /// so values worked out here reach the caller after the call returns. Examples are a
        /// backend name derived from a request or command, and SQL text cut to 2048 characters.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        public static void MgdEnteredFunction64(uint methodId, long functionInfo, long startTime, object args0, object args1, object args2, object args3, object args4, ref string backendName, ref string query)
        {

            // baseTime is set to the Unix epoch, 1970-01-01 00:00:00, the first time it is found
            // still at DateTime.MinValue. Every later entry sees a set value and leaves it alone.
            if (HelperThreadLocal.baseTime == DateTime.MinValue)
                HelperThreadLocal.baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

            String strName = null;

            // Reinterprets the signed id as unsigned without an overflow check, so the bit pattern
            // is kept. For example, a functionInfo of -1 becomes 18446744073709551615
            // (0xFFFFFFFFFFFFFFFF). This unsigned value keys both caches below and is the id that
            // every native call receives.
            ulong longFunctionInfo = unchecked((ulong)functionInfo);

            IntPtr methodNamePtr = IntPtr.Zero;



            // The native side is asked for a name only on the first entry of each function id;
            // later entries read the cached string. If getName returns a null pointer,
            // PtrToStringAnsi yields null and that null is cached as the name. The prefix tests
            // inside the try then throw, and the outer catch logs the exception.
            if (methodNameMap.ContainsKey(longFunctionInfo))
            {
                strName = methodNameMap[longFunctionInfo];
            }
            else
            {
                methodNamePtr = NativeMethods.getName(longFunctionInfo);
                strName = Marshal.PtrToStringAnsi(methodNamePtr);
                // Written through the indexer rather than Add, so storing a key that is already
                // present overwrites it instead of throwing.
                methodNameMap[longFunctionInfo] = strName;
            }

            IntPtr tlsData;

            // All the reporting work runs inside this try. Only HavocException is allowed to leave
            // the method, so any other failure while profiling is logged here instead of surfacing
            // in the instrumented code.
            try
            {
                // The current context handle comes first from HelperThreadLocal. IntPtr.Zero means
                // no transaction is known, and most branches then skip reporting. Some branches
                // replace the handle: the ASP.NET Core entry creates one, the work-item and WCF
                // branches restore a parked one, and the custom entry fetches one from the bridge
                // after starting a transaction.
                tlsData = HelperThreadLocal.getTlsData();
                int isCallOut = 0;
                // The callout kind is cached per function id, like the name. Zero means the
                // function is not a callout, and it falls through to the generic entry report at
                // the end. Any other value is cast to the callouts enum; a value with no matching
                // case goes to the default case.
                if (calloutMap.ContainsKey(longFunctionInfo))
                {
                    isCallOut = calloutMap[longFunctionInfo];
                }
                else
                {
                    isCallOut = NativeMethods.isCallOut(longFunctionInfo);                   
                    calloutMap[longFunctionInfo] = isCallOut;
                }

                if (isCallOut != 0)
                {
                    // Within a kind, the exact method is chosen by a prefix test on the resolved
                    // name. The opening parenthesis is part of each prefix, so a test for
                    // "HttpClient.SendAsync(" does not also match a longer method name such as
                    // SendAsyncCore.
                    switch ((callouts)isCallOut)
                    {

                        case callouts.HTTP_ENTRY:
                            // Stays "UnknownUrl" unless the ASP.NET Core branch rebuilds it from
                            // the request. The System.Web branch reports it unchanged.
                            string urlName = "UnknownUrl";
                            string cavndfpInstanceValue = null;

                            // ASP.NET Core request start. args1 is the hosting context object, and
                            // its HttpContext property is read by reflection and then cast to
                            // HttpContext.
                            if (strName.StartsWith("Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync("))
                            {
                                Type contextType = args1.GetType();  //[0]: 0th argument like this
                                if (contextType == null)
                                {
                                    Log(ConstantParams.ERROR, "The type object is null", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2290, "MgdEnteredFunction64");
                                    break;
                                }

                                // GetProperty returns null when the runtime type has no public
                                // HttpContext property, and GetValue on that null throws. The
                                // outer catch then logs the exception, and no transaction is
                                // started for this request.
                                HttpContext hc = (HttpContext)contextType.GetProperty("HttpContext").GetValue(args1, null);

                                if (hc == null)
                                {
                                    Log(ConstantParams.ERROR, "HttpContext is passed null for ProcessRequestNotificationPrivate", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2302, "MgdEnteredFunction64");
                                    break;
                                }

                                // The reported URL is the path followed by the query string. A
                                // path of /orders/7 with a query of ?x=1 gives "/orders/7?x=1".
                                // QueryString.ToString already includes the leading question mark,
                                // and an empty query adds nothing.
                                PathString pstr = hc.Request.Path;
                                string path = pstr.ToString();
                                QueryString query_string = hc.Request.QueryString;
                                urlName = path + query_string.ToString();

                                // An incoming value of the instance header, if present, is read as
                                // a string. It is passed together with the context, the URL and
                                // args1 to the getTlsData overload, which returns the handle for
                                // this request. A zero handle ends the branch without any report.
                                cavndfpInstanceValue = (string)hc.Request.Headers["QualatraNDFPInstance"];
                                tlsData = HelperThreadLocal.getTlsData(hc, cavndfpInstanceValue, urlName, args1);
                                if (tlsData == System.IntPtr.Zero)
                                {
                                    break;
                                }
                                int err = 0;
                                // Starts the request span with status -1 and urlName as its URL,
                                // passing startTime twice and the managed thread id. The native
                                // side writes err, and on success the returned pointer is read as
                                // the span text kept in strspan.
                                IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, urlName, -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref err, 0, 0);
                                // On an injected fault the request is closed completely before
                                // throwing. The steps are a fault-end with status 503, then
                                // endFP_Bridge with the same status, then freeTLSData. Once the
                                // handle is freed it must not be used again, so the throw follows
                                // at once.
                                if (err != 0)
                                {
                                    result = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, "", 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, 0);
                                    result = NativeMethods.endFP_Bridge(tlsData, 0, 503, startTime);
                                    NativeMethods.freeTLSData(tlsData);
                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }
                                strspan = Marshal.PtrToStringAnsi(result);

                                // The helper depth is raised only after a successful start. The
                                // fault path above throws first, so it never counts as an entered
                                // level.
                                HelperThreadLocal.incrementHelperDepth(strName);

                            }
                            else if (strName.StartsWith("System.Web.HttpRuntime.ProcessRequestNoDemand("))
                            {
                                // Classic System.Web request start. No request object is read, so
                                // the URL stays "UnknownUrl", and the context is the handle
                                // HelperThreadLocal returned. On a fault, only the fault-end event
                                // is sent before throwing; this branch does not call endFP_Bridge
                                // or freeTLSData.
                                int err = 0;
                                IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, urlName, -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref err, 0, 0);
                                if (err != 0)
                                {
                                    result = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, "", 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, 0);
                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }
                                strspan = Marshal.PtrToStringAnsi(result);

                                HelperThreadLocal.incrementHelperDepth(strName);

                            }
                            //Log Processing from log4net Logger or any logger class.
                            else if (strName.StartsWith("Logger.logfile("))
                            {
                                // Log lines are forwarded only when a context exists and
                                // SetenableNDNFDataTransferForPH returns nonzero. If either check
                                // fails, the switch is left without logging anything.
                                if (tlsData == System.IntPtr.Zero)
                                {
                                    break;
                                }

                                int enableNDNFDataTransferForPH = NativeMethods.SetenableNDNFDataTransferForPH();
                                if (enableNDNFDataTransferForPH == 0)
                                {
                                    break;
                                }

                                // The message is escaped and handed to the native side, as in
                                // the custom log case. A non-string args1 makes the cast throw,
                                // and the outer catch swallows it.
                                string logString = (string)args1;                               
                                if (!String.IsNullOrEmpty(logString))
                                    NativeMethods.dumpLogMessage_Bridge(tlsData, EscapeCharacter(logString));

                            }
                            break;

                        case callouts.ASYNC_CALL:
                            // Queuing a thread-pool work item. The current context is parked under
                            // the callback object in args0, so that the thread that later runs the
                            // item can pick it up in the ExecuteWorkItem branch. If there is no
                            // context to park, nothing is stored.
                            if (strName.StartsWith("System.Threading.ThreadPool.QueueUserWorkItemHelper("))
                            {
                                if (tlsData == System.IntPtr.Zero)
                                {
                                    break;
                                }

                                Object o = args0;
                                if (o == null)
                                {
                                    Log(ConstantParams.ERROR, "AsyncOP QueueUserWorkItemHelper Enqueue- QueueUserWorkItemCallBack object passed null", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2383, "MgdEnteredFunction64");
                                    break;
                                }

                                // The key is the object's hash code widened to long, not the
                                // object itself. Two live callbacks with equal hash codes
                                // therefore share one slot, and the later one replaces the earlier
                                // one.
                                long objHashCode = o.GetHashCode();
                                lock (lockObject)
                                {
                                    // Remove followed by Add acts as an overwrite, so a key that
                                    // is already present takes the newest context. The test and
                                    // the write both run under lockObject, the same lock that the
                                    // retrieving branches take.
                                    if (!async_op_hashmap.ContainsKey(objHashCode))
                                        async_op_hashmap.Add(objHashCode, tlsData);
                                    else
                                    {
                                        async_op_hashmap.Remove(objHashCode);
                                        async_op_hashmap.Add(objHashCode, tlsData);
                                    }

                                }

                            }
                            else if (strName.StartsWith("System.Threading.IThreadPoolWorkItem.ExecuteWorkItem("))
                            {
                                // Running a work item. args0 must be the same object that was
                                // queued, so that its hash code finds the context parked by the
                                // queuing branch.
                                Object o = args0;
                                if (o == null)
                                {
                                    Log(ConstantParams.ERROR, "AsyncOP ExecuteWorkItem- 0th argument passed null", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2407, "MgdEnteredFunction64");
                                    break;
                                }

                                long objHashCode = o.GetHashCode();
                                lock (lockObject)
                                {
                                    // TryGetValue sets tlsData to IntPtr.Zero when the key is
                                    // missing, which discards the handle read from
                                    // HelperThreadLocal earlier. The zero test after the lock then
                                    // ends the branch, so a work item that was never parked
                                    // reports nothing.
                                    async_op_hashmap.TryGetValue(objHashCode, out tlsData);

                                    // The entry is removed even when it was not found, so each
                                    // stored context is used by one execution only. Get and remove
                                    // are under one lock, so no other thread can act on the same
                                    // key between them.
                                    async_op_hashmap.Remove(objHashCode);
                                }

                                if (tlsData == System.IntPtr.Zero)
                                {
                                    break;
                                }

                                // The depth is raised, then setTlsData makes the restored context
                                // current for the code that runs inside the work item.
                                HelperThreadLocal.incrementHelperDepth(strName);
                                HelperThreadLocal.setTlsData(tlsData);

                            }
                            else if (strName.StartsWith("System.Runtime.IOThreadScheduler.ScheduleCallbackLowPriNoFlow("))
                            {
                                // IOThreadScheduler scheduling follows the QueueUserWorkItemHelper
                                // steps, but the key is the callback in args1 rather than args0. A
                                // missing context stops the branch before anything is stored.
                                if (tlsData == System.IntPtr.Zero)
                                {
                                    break;
                                }

                                Object o = args1;
                                if (o == null)
                                {
                                    Log(ConstantParams.ERROR, "AsyncOP [" + strName + "] 1st argument passed null", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2447, "MgdEnteredFunction64");
                                    break;
                                }

                                long objHashCode = o.GetHashCode();
                                lock (lockObject)
                                {
                                    if (!async_op_hashmap.ContainsKey(objHashCode))
                                        async_op_hashmap.Add(objHashCode, tlsData);
                                    else
                                    {
                                        async_op_hashmap.Remove(objHashCode);
                                        async_op_hashmap.Add(objHashCode, tlsData);
                                    }
                                }
                            }
                            else if (strName.StartsWith("System.ServiceModel.Activation.HostedHttpRequestAsyncResult.OnBeginRequest("))
                            {
                                // WCF hosted request start. The context is taken out of
                                // async_op_hashmap under args0's hash code and removed in the same
                                // locked step. If none was parked,
                                // getTlsData_from_Bridge_Context_Items is asked instead, and the
                                // branch is skipped only when both sources give zero.
                                Object o = args0;
                                if (o == null)
                                {
                                    Log(ConstantParams.ERROR, "AsyncOP [" + strName + "] 0th argument passed null for thread id: [" + Thread.CurrentThread.ManagedThreadId + "]", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2470, "MgdEnteredFunction64");
                                    break;
                                }

                                long objHashCode = o.GetHashCode();
                                lock (lockObject)
                                {
                                    async_op_hashmap.TryGetValue(objHashCode, out tlsData);
                                    async_op_hashmap.Remove(objHashCode);
                                }

                                if (tlsData == System.IntPtr.Zero)
                                {
                                    tlsData = getTlsData_from_Bridge_Context_Items(strName);

                                    if (tlsData == System.IntPtr.Zero)
                                    {
                                        break;
                                    }
                                }

                                // Here the context is made current before the depth is raised, the
                                // reverse of the ExecuteWorkItem order. A start span with an empty
                                // URL follows.
                                HelperThreadLocal.setTlsData(tlsData);
                                HelperThreadLocal.incrementHelperDepth(strName);

                                int err = 0;
                                IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, "", -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref err, 0, 0);
                                if (err != 0)
                                {
                                    result = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, "", 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, 0);
                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }
                                strspan = Marshal.PtrToStringAnsi(result);
                            }
                            else if (strName.StartsWith("System.Net.HttpWebRequest.GetRequestStream(") || strName.StartsWith("System.Net.HttpWebRequest.BeginGetRequestStream("))
                            {
                                // Outgoing HttpWebRequest body stream. args0 is cast directly to
                                // HttpWebRequest, so any other type throws into the outer catch,
                                // while a null request just ends the branch. The backend name
                                // comes from the request and the configured naming mode, and it is
                                // written back through the ref parameter.
                                if (tlsData == System.IntPtr.Zero)
                                {
                                    break;
                                }
                                HttpWebRequest request = (HttpWebRequest)args0;
                                if (request == null)
                                {
                                    break;
                                }
                                int configBackendName = get_configBackendName();
                                backendName = getBackendName(request, configBackendName);

                                // The instance header is added only when the request does not
                                // already carry a non-empty value, so a request that is already
                                // tagged keeps its value. A zero pointer or an empty string from
                                // getCallOutInfoHeader leaves the request untouched. Otherwise any
                                // existing value is removed first, so the header ends up holding a
                                // single value.
                                if (String.IsNullOrEmpty(request.Headers.Get("QualatraNDFPInstance")))
                                {
                                    IntPtr callOutInfoHeader = NativeMethods.getCallOutInfoHeader(tlsData, backendName);
                                    if (callOutInfoHeader == IntPtr.Zero)
                                    {
                                    }
                                    else
                                    {
                                        String dataInfoHeader = Marshal.PtrToStringAnsi(callOutInfoHeader);
                                        if (!String.IsNullOrEmpty(dataInfoHeader))
                                        {
                                            request.Headers.Remove("QualatraNDFPInstance");
                                            request.Headers.Add("QualatraNDFPInstance", dataInfoHeader);
                                        }
                                    }

                                }

                                int err = 0;
                                IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, "", -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref err, 0, 0);
                                if (err != 0)
                                {
                                    result = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, "", 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, 0);
                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }
                                strspan = Marshal.PtrToStringAnsi(result);
                            }
                            //Log Processing from log4net Module
                            else if (strName.StartsWith("log4net.ILog.Error("))
                            {
                                // log4net Error calls are reported as a plain start span with an
                                // empty URL; the logged message itself is not read here.
                                if (tlsData == System.IntPtr.Zero)
                                {
                                    break;
                                }
                                int err = 0;
                                IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, "", -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref err, 0, 0);
                                if (err != 0)
                                {
                                    result = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, "", 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, 0);
                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }
                                strspan = Marshal.PtrToStringAnsi(result);

                            }
                            //Log Processing from Exception Handling Application Block
                            else if (strName.StartsWith("Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionManager.HandleException("))
                            {
                                // Exception Handling Application Block. When
                                // enableStackTraceFromPH_Bridge returns exactly 1, args1 is
                                // treated as the exception and the details of its top frame are
                                // sent before the start span. With any other value only the span
                                // is sent. A null args1 in that mode is logged and skips the span
                                // as well.
                                if (tlsData == System.IntPtr.Zero)
                                {
                                    break;
                                }

                                // Enable collection of StackTrace from PH
                                int enableStackTrace=NativeMethods.enableStackTraceFromPH_Bridge();
                                if(enableStackTrace == 1)
                                {
                                    Object o1 = args1;
                                    if (o1 == null)
                                    {
                                       
                                        Log(ConstantParams.ERROR, "Enter:Exception instance is passed null", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2619, "MgdEnteredFunction64");
                                        break;
                                    }

                                    // Cast the AdditionalInfo parameter to an exception
                                    if (o1.GetType().ToString().Contains("Exception"))
                                    {
                                        System.Exception ex = (System.Exception)o1;
                        
                                        //fetch details of the immediate frame from the exception and send it to PH
                                        StackFrame[] trimmedTrace = new StackTrace(ex, true).GetFrames();
                                        int frameCount = new StackTrace(ex, true).FrameCount;
                                        int lineNumber = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                        string fileName = new StackTrace(ex, true).GetFrame(0).GetFileName();
                                        String methodName = new StackTrace(ex, true).GetFrame(0).GetMethod().Name.ToString();
                                        String classOfMethodName = new StackTrace(ex, true).GetFrame(0).GetMethod().DeclaringType.ToString();                                       
                                        String queriedMethodName = classOfMethodName + "." + methodName;
                                        if (ex.InnerException == null && fileName == null)
                                        {
                                            NativeMethods.sendStackTraceDetails(tlsData,ex.StackTrace,"FileName",ex.GetType().ToString(),classOfMethodName.ToString(),ex.Message,queriedMethodName,lineNumber,"ExceptionCause:-");

                                        }
                                        else if (ex.InnerException == null)
                                        {
                                           NativeMethods.sendStackTraceDetails(tlsData,ex.StackTrace,fileName,ex.GetType().ToString(),classOfMethodName.ToString(),ex.Message,queriedMethodName,lineNumber,"ExceptionCause:-");
                                        }
                                        
                                        else if (fileName == null)
                                        {
                                            NativeMethods.sendStackTraceDetails(tlsData,ex.StackTrace,"FileName",ex.GetType().ToString(),classOfMethodName.ToString(),ex.Message,queriedMethodName,lineNumber,ex.InnerException.ToString());
                                                                                      
                                        }
                                        else
                                        {
                                            NativeMethods.sendStackTraceDetails(tlsData,ex.StackTrace,fileName,ex.GetType().ToString(),classOfMethodName.ToString(),ex.Message,methodName.ToString(),lineNumber,ex.InnerException.ToString());
                                        }
                                    }      
                                }   
                                int err = 0;
                                IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, "", -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref err, 0, 0);
                                if (err != 0)
                                {
                                    result = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, "", 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, 0);
                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }
                                strspan = Marshal.PtrToStringAnsi(result);

                            }
                            break;

                        case callouts.TX_EXIT:
                            // Transaction exit. Every branch in this case needs a context, so a
                            // zero handle is logged once and the case ends.
                            if (tlsData == System.IntPtr.Zero)
                            {
                                Log(ConstantParams.ERROR, "Break as tlsData is null from Bridge, CallContext and ND_TX_DATA for method: ["+strName+"] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "]", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2671, "MgdEnteredFunction64");
                                break;
                            }

                            if (strName.StartsWith("Microsoft.AspNetCore.Hosting.HostingApplication.DisposeContext("))
                            {
                                // ASP.NET Core request end. As at entry, args1 is the hosting
                                // context and its HttpContext is read by reflection. A null
                                // context is logged and ends the branch without an exit span.
                                Type type = args1.GetType();
                                Microsoft.AspNetCore.Http.HttpContext hc = (Microsoft.AspNetCore.Http.HttpContext)type.GetProperty("HttpContext").GetValue(args1, null);
                                if (hc == null)
                                {
                                    Log(ConstantParams.ERROR, "FinishPipeline: context null for method:" + strName, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2683, "MgdEnteredFunction64");
                                    break;
                                }

                                // The status code stays -1 when there is no Response. That value
                                // later suppresses the header capture, and it is still passed to
                                // the exit span and to endFP_Bridge.
                                int statusCode = -1;
                                if (hc.Response == null)
                                {
                                }
                                else
                                {
                                    statusCode = hc.Response.StatusCode;                                    
                                }

                                Microsoft.AspNetCore.Http.HttpResponse resps = hc.Response;
                                // Response headers are flattened into key=value pairs joined by &.
                                // Any & and = inside a value are percent-encoded as %26 and %3d,
                                // so the pairs stay separable. A header with several values
                                // converts through StringValues into one comma-joined string.
                                StringBuilder sb = new StringBuilder();
                                foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> headers in resps.Headers)
                                {
                                    String str = (String)headers.Value;
                                    string fetchedVal = new StringBuilder(str).Replace("&", "%26").Replace("=", "%3d").ToString();
                                    sb.Append(headers.Key + "=" + fetchedVal + "&");
                                }
                                // Trailing & and spaces are trimmed, and the text is then cut to
                                // its first 2048 characters. Worked example: the headers
                                // Content-Type: text/html and X: a=b become
                                // "Content-Type=text/html&X=a%3db", and the next step turns the
                                // slash into %2F.
                                String httpRespHeaders = sb.ToString().TrimEnd(new char[] { '&', ' ' });
                                httpRespHeaders = ((httpRespHeaders.Length - 2048) <= 0) ? httpRespHeaders : httpRespHeaders.Substring(0, 2048);
                                // This second encoding pass runs after the cut, and each replaced
                                // character grows by two. The final string can therefore be longer
                                // than 2048 characters. The & and = separators between pairs are
                                // not encoded by this pass.
                                string finalHttpRespHeaders = new StringBuilder(httpRespHeaders).Replace(",", "%2C").Replace("\n", "%0A").Replace("\r", "%0D").Replace("'", "%27").Replace("\"", "%22").Replace("\\", "%5C").Replace("|", "%7C").Replace(":", "%3A").Replace("^", "%5E").Replace("/", "%2F").ToString();
                                try
                                {
                                    // Headers are captured only when there is text and a known
                                    // status code. The reset of httpReqRespFlagSlot to 0 sits in
                                    // the same try, so a failure in the capture skips the reset,
                                    // and the exception is only logged at trace level.
                                    if (!String.IsNullOrEmpty(finalHttpRespHeaders) && !(statusCode == -1)) NativeMethods.CaptureHttpReqRespHeaders(tlsData, finalHttpRespHeaders, "resp", statusCode);
                                    Thread.SetData(httpReqRespFlagSlot, 0);
                                }
                                catch (Exception ex)
                                {
                                    int lineNumber = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                    Log(ConstantParams.DEBUG_TRACE, "Exception Occurred: For method: ["+strName+"] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception in httpReqRespFlagSlot: "+ex.Message+"---line no="+lineNumber, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2740, "MgdEnteredFunction64");
                                }
                                int err = 0;
                                // The exit span carries the response status code in the status
                                // slot. Its fault path ends the transaction and frees the handle
                                // before throwing, and its message speaks of the inbound call.
                                IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, "", statusCode, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref err, 0, 0);

                                // In this fault path the transaction is ended and its native
                                // data freed, then a HavocException takes the fault to the
                                // application.
                                if (err != 0)
                                {
                                    NativeMethods.endFP_Bridge(tlsData, longFunctionInfo, statusCode, startTime);
                                    NativeMethods.freeTLSData(tlsData);
                                    throw new HavocException("The inbound call was terminated by a deliberate fault introduced by the agent.");
                                }
                                strspan = Marshal.PtrToStringAnsi(result);

                                // The transaction is ended here only while the context still holds
                                // the ND_ORIG_REQUEST item. Because the item is removed before
                                // endFP_Bridge runs, a later pass over the same context no longer
                                // finds it and does not end the transaction again.
                                if (hc != null && hc.Items != null && hc.Items.ContainsKey(ND_ORIG_REQUEST))
                                {
                                    hc.Items.Remove(ND_ORIG_REQUEST);
                                    result = NativeMethods.endFP_Bridge(tlsData, longFunctionInfo, statusCode, startTime);
                                    strspan = Marshal.PtrToStringAnsi(result);
                                }
                            }
                            else if (strName.StartsWith("System.Web.HttpRuntime.FinishRequest("))
                            {
                                // Classic System.Web request end. The status code is never read
                                // and stays -1. The named slot "httpReqRespFlag" is reset to 0
                                // only when it holds 1. A slot that was never set returns null, so
                                // the int cast throws, and the catch logs the error together with
                                // the current stack.
                                int statusCode = -1;
                                try
                                {
                                    if (httpReqRespFlagSlot != null)
                                    {
                                        int httpReqRespFlagVal = (int)Thread.GetData(Thread.GetNamedDataSlot("httpReqRespFlag"));
                                        if (httpReqRespFlagVal == 1)
                                        {
                                            Thread.SetData(httpReqRespFlagSlot, 0);

                                        }

                                    }

                                }
                                catch (Exception ex)
                                {
                                    int lineNumber = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                    Log(ConstantParams.DEBUG_TRACE, "Exception in httpReqRespFlagSlot: " + ex.Message+"-----line no"+lineNumber, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2784, "MgdEnteredFunction64");
                                    string stack = Environment.StackTrace;
                                    Log(ConstantParams.DEBUG_TRACE, "MgdEnteredFunction64-StackTrace:\n" + stack, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2786, "MgdEnteredFunction64");

                                }

                                int err = 0;
                                // Unlike the other start calls, the first time argument here is 0,
                                // while startTime is still passed in the later time slot. On a
                                // fault the transaction is ended and its handle freed before the
                                // throw.
                                IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, "", statusCode, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref err, 0, 0);
                                if (err != 0)
                                {
                                    NativeMethods.endFP_Bridge(tlsData, longFunctionInfo, statusCode, startTime);
                                    NativeMethods.freeTLSData(tlsData);
                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }
                                strspan = Marshal.PtrToStringAnsi(result);

                                // The transaction is always ended after the exit span.
                                IntPtr endtxnresp = NativeMethods.endFP_Bridge(tlsData, longFunctionInfo, statusCode, startTime);
                                strspan = Marshal.PtrToStringAnsi(endtxnresp);
                            }
                            break;

                        case callouts.HTTP_CALLOUT:
                            // Outgoing HTTP call with no context. The current stack trace is
                            // handed to the native side and written to the log only when
                            // SendStackTraceData returns true. No span is reported.
                            if (tlsData == System.IntPtr.Zero)
                            {
                                string stack = Environment.StackTrace;
                                if (NativeMethods.SendStackTraceData(stack))
                                {
                                    Log(ConstantParams.ERROR, "StackTrace dumped:\n" + stack, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2814, "MgdEnteredFunction64");

                                }

                            }
                            else
                            {
                                // args0 is the instance the method was called on. A suffix test on
                                // its type's FullName chooses between the HttpClient-style calls
                                // and the HttpWebRequest calls in the else branch below.
                                Type instanceType = args0.GetType();  //[0]: 0th argument like this
                                if (instanceType == null)
                                {
                                    Log(ConstantParams.ERROR, "Type of args[0] returned as null so breaking.", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2824, "MgdEnteredFunction64");
                                }
                                else
                                {

                                    Boolean dataFlag = false;
                                    if (instanceType.FullName.EndsWith("System.Net.Http.HttpClient") || instanceType.FullName.EndsWith("System.Net.Http.HttpClientHandler") || instanceType.FullName.EndsWith("System.Net.Http.SocketsHttpHandler"))
                                    {
                                        dataFlag = true;
                                    }
                                    if (dataFlag)
                                    {
                                        // For HttpClient.SendAsync the client in args0 is passed
                                        // along, so that its backend name can draw on the client.
                                        // The handler methods and GetAsync derive the name from
                                        // the request message alone. args1 is cast directly to
                                        // HttpRequestMessage, and a null message is logged and
                                        // skips the span.
                                        if (strName.StartsWith("System.Net.Http.HttpClient.SendAsync(") || strName.StartsWith("System.Net.Http.HttpClientHandler.SendAsync(") || strName.StartsWith("System.Net.Http.HttpClient.GetAsync(") || strName.StartsWith("System.Net.Http.SocketsHttpHandler.SendAsync("))
                                        {
                                            HttpRequestMessage httpRequestMessage = (HttpRequestMessage)args1;
                                            if (httpRequestMessage == null)
                                            {
                                                Log(ConstantParams.DEBUG_TRACE, "Enter:HttpRequestMessage passed null", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2845, "MgdEnteredFunction64");
                                                break;
                                            }
                                            int configBackendName = get_configBackendName();

                                            if (strName.StartsWith("System.Net.Http.HttpClient.SendAsync("))
                                            {
                                                backendName = getBackendNameForHttpClient((HttpClient)args0, httpRequestMessage, configBackendName);
                                            }
                                            else
                                            {
                                                backendName = getBackendNameForHttpClientHandler(httpRequestMessage, configBackendName);
                                            }

                                            // The instance header is added only when the message
                                            // does not carry it yet. A message that passes through
                                            // both HttpClient.SendAsync and a handler's SendAsync
                                            // is therefore tagged at the first of those entries
                                            // only. A zero pointer from getCallOutInfoHeader is
                                            // logged as a warning, and an empty value is not
                                            // added.
                                            if (!httpRequestMessage.Headers.Contains("QualatraNDFPInstance"))
                                            {
                                                IntPtr callOutInfoHeader = NativeMethods.getCallOutInfoHeader(tlsData, backendName);
                                                if (callOutInfoHeader == IntPtr.Zero)
                                                {
                                                    Log(ConstantParams.WARNING, "getCallOutInfoHeader returned null for method: " + strName, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2867, "MgdEnteredFunction64");
                                                }
                                                else
                                                {
                                                    String dataInfo = Marshal.PtrToStringAnsi(callOutInfoHeader);
                                                    if (!String.IsNullOrEmpty(dataInfo))
                                                    {
                                                        httpRequestMessage.Headers.Add("QualatraNDFPInstance", dataInfo);
                                                    }
                                                }
                                            }
                                            int err = 0;
                                            // Outgoing spans start with status 200 and the
                                            // second-to-last argument set to 1, as do the database
                                            // and message-queue callouts. The fault-end event puts
                                            // the backend name in the URL slot and uses status
                                            // 503.
                                            IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, "", 200, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref err, 1, 0);
                                            if (err != 0)
                                            {
                                                NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, backendName, 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, startTime, 0);
                                                throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                            }
                                            strspan = Marshal.PtrToStringAnsi(result);

                                        }
                                    }
                                    else
                                    {

                                        //All three methods HttpWebRequest.GetResponseStream,BeginGetResponse and GetResponse use GetRequestStream internally and hence we check for qualatra header in GetRequestStream
                                        if (strName.StartsWith("System.Net.HttpWebRequest.GetResponse(") || strName.StartsWith("System.Net.HttpWebRequest.BeginGetResponse("))
                                        {
                                            if (tlsData == System.IntPtr.Zero)
                                            {
                                                break;
                                            }

                                            // HttpWebRequest response methods follow the same
                                            // steps as the HttpClient branch, with the header set
                                            // through request.Headers and the backend name from
                                            // getBackendName.
                                            HttpWebRequest request = (HttpWebRequest)args0;
                                            if (request == null)
                                            {
                                                break;
                                            }
                                            int configBackendName = get_configBackendName();
                                            backendName = getBackendName(request, configBackendName);

                                            if (String.IsNullOrEmpty(request.Headers.Get("QualatraNDFPInstance")))
                                            {
                                                IntPtr callOutInfoHeader = NativeMethods.getCallOutInfoHeader(tlsData, backendName);

                                                if (callOutInfoHeader == IntPtr.Zero)
                                                {
                                                    Log(ConstantParams.WARNING, "getCallOutInfoHeader returned null for method: " + strName, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2926, "MgdEnteredFunction64");
                                                }
                                                else
                                                {
                                                    String dataInfo = Marshal.PtrToStringAnsi(callOutInfoHeader);
                                                    if (!String.IsNullOrEmpty(dataInfo))
                                                    {
                                                        request.Headers.Add("QualatraNDFPInstance", dataInfo);
                                                    }
                                                }

                                            }
                                            int err = 0;
                                            // Here strspan is set and logged before err is
                                            // checked, so the span text is kept even when a fault
                                            // follows. getpropogationheader runs only when no
                                            // fault was thrown.
                                            IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, "", 200, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref err, 1, 0);
                                            strspan = Marshal.PtrToStringAnsi(result);
                                            Log(ConstantParams.DEBUG_TRACE, "Before calling grtpropogationheader function --strspan sendtondc " + strspan, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2963, "MgdEnteredFunction64");

                                            if (err != 0)
                                            {
                                                NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, backendName, 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, startTime, 0);
                                                throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                            }

                                            getpropogationheader(args0, tlsData);

                                        }
                                    }
                                }
                            }
                            break;

                        case callouts.REDIS:
                            // Redis command. args0 is the instance: it supplies the backend name
                            // and, through its hash code, the correlation id. args1 is the
                            // message, whose public Command property is read by reflection. The
                            // property value's text goes in the URL slot, or null when the value
                            // is null. A missing instance, message or property each log and end
                            // the case.
                            if (args0 == null)
                            {
                                Log(ConstantParams.ERROR, "args0(instnace) is null; skip this callout.", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2982, "MgdEnteredFunction64");
                                break;
                            }
                            backendName = getBackendNameRedis(args0);
                            if (args1 == null)
                            {
                                Log(ConstantParams.ERROR, "args1(StackExchange.Redis.Message) is null; skip this callout.", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 2995, "MgdEnteredFunction64");
                                break;
                            }
                            Type messageInstance = args1.GetType();
                            if (messageInstance == null)
                            {
                                Log(ConstantParams.ERROR, "args1(StackExchange.Redis.Message) type is null; skip this callout.", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3004, "MgdEnteredFunction64");
                                break;
                            }
                            PropertyInfo cmdProp = messageInstance.GetProperty("Command", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                            if (cmdProp == null)
                            {
                                Log(ConstantParams.ERROR, "cmdProp is null; skip this callout.", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3014, "MgdEnteredFunction64");
                                break;
                            }
                            object commandObj = cmdProp?.GetValue(args1);
                            // The instance hash code is passed to the native side as a correlation
                            // id for the span.
                            int redisHashCode = args0.GetHashCode();
                            int err1 = 0;
                            NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, commandObj != null ? commandObj.ToString() : null, -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref err1, 1, redisHashCode);
                            if (err1 != 0)
                            {
                                NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, backendName, 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, startTime, (int)redisHashCode);
                                throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                            }
                            break;

                        case callouts.MSSQL_CALLOUT:
                            // SQL Server command execution. Without a context, only the stack
                            // trace is reported, as in the HTTP callout case.
                            if (tlsData == System.IntPtr.Zero)
                            {
                                string stackTrace = Environment.StackTrace;
                                if (NativeMethods.SendStackTraceData(stackTrace))
                                {
                                    Log(ConstantParams.ERROR, "StackTrace dumped:\n" + stackTrace, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3037, "MgdEnteredFunction64");
                                }
                            }
                            else if (strName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.RunExecuteReader(")
                                    || strName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReader(")
                                    || strName.StartsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery(")
                                    || strName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteNonQueryAsync(")
                                    || strName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReaderAsync(")
                                    || strName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.InternalExecuteReaderAsync(")
                                    || strName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteScalarAsync(")
                                    || strName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteXmlReaderAsync("))
                            {

                                // args0 is the command. Its hash code is boxed into an object and
                                // unboxed back to int for the native calls. The same number serves
                                // as the correlation id in the start event and in the fault-end
                                // event.
                                Type type = args0.GetType();
                                object objHashCode = args0.GetHashCode();
                                if (type == null)
                                {
                                    Log(ConstantParams.ERROR, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3069, "MgdEnteredFunction64");
                                    break;
                                }

                                // CommandText is read by reflection and written to the ref query
                                // parameter, so the caller sees the text after the cut to 2048
                                // characters below. backendName likewise comes from the command
                                // and is passed back.
                                backendName = getBackendNameCommandInstance(args0);
                                query = (string)(type.GetProperty("CommandText").GetValue(args0, null));
                                String parameterValue = null;

                                try
                                {
                                    // Parameter values are optional extra data. A failure to read
                                    // them is logged, and the query is still reported, with
                                    // parameterValue left null.
                                    parameterValue = GetParameterValueForSql(args0);
                                }
                                catch (Exception ex)
                                {
                                    int lineNumber = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                    Log(ConstantParams.ERROR, "Exception Occurred: For method: ["+strName+"] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: ["+ex.Message+"---line no="+lineNumber, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3086, "MgdEnteredFunction64");
                                }

                                // Queries longer than 2048 characters keep only their first 2048.
                                // A 5000-character query is both sent and returned as characters 0
                                // to 2047. A null or empty query is passed on as it is.
                                if (!String.IsNullOrEmpty(query) && query.Length > 2048)
                                {
                                    query = query.Substring(0, 2048);
                                }
                                int err = 0;
                                IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, query, -1,startTime, (ulong)Thread.CurrentThread.ManagedThreadId , 0, null, parameterValue, startTime, backendName, ref err, 1, (int)objHashCode);
                                if (err != 0)
                                {
                                    NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, backendName, 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, startTime, (int)objHashCode);
                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }
                                strspan = Marshal.PtrToStringAnsi(result);
                            }
                            break;

                        case callouts.MYSQL_CALLOUT:
                            if (tlsData == System.IntPtr.Zero)
                            {
                                // MySQL command execution across both client libraries matched by
                                // name prefix. The steps match the SQL Server case, apart from the
                                // threadLocalData entries set before the start span.
                                string stackTrace = Environment.StackTrace;
                                if (NativeMethods.SendStackTraceData(stackTrace))
                                {
                                    Log(ConstantParams.ERROR, "StackTrace dumped:\n" + stackTrace, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3133, "MgdEnteredFunction64");
                                }
                            }
                            else if (strName.StartsWith("MySqlConnector.MySqlCommand.ExecuteReader(")
                                    || strName.StartsWith("MySqlConnector.MySqlCommand.ExecuteNonQueryAsync(")
                                    || strName.StartsWith("MySqlConnector.MySqlCommand.ExecuteScalarAsync(")
                                    || strName.StartsWith("MySqlConnector.MySqlCommand.ExecuteReaderAsync(")
                                    || strName.StartsWith("MySqlConnector.MySqlCommand.ExecuteDbDataReaderAsync(")
                                    || strName.StartsWith("MySql.Data.MySqlClient.MySqlCommand.ExecuteReaderAsync(")
                                    || strName.StartsWith("MySql.Data.MySqlClient.MySqlCommand.ExecuteNonQueryAsync("))
                            {

                                Type type = args0.GetType();
                                if (type == null)
                                {
                                    Log(ConstantParams.DEBUG_TRACE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3153, "MgdEnteredFunction64");
                                    return;
                                }

                                backendName = getBackendNameCommandInstance(args0);
                                query = (string)(type.GetProperty("CommandText").GetValue(args0, null));
                                String parameterValue = null;

                                try
                                {
                                    parameterValue = GetParameterValueForSql(args0);
                                }
                                catch(Exception ex)
                                {
                                    int lineNumber = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                    Log(ConstantParams.DEBUG_TRACE, "Exception Occurred: For method: ["+strName+"] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: ["+ex.Message+"---line no="+lineNumber, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3167, "MgdEnteredFunction64");

                                }
                                if (!String.IsNullOrEmpty(query) && query.Length > 2048)
                                {
                                    query = query.Substring(0, 2048);
                                }
                                int err = 0;
                                object objHashCode = args0.GetHashCode();
                                // The command object and the code 8 are stored in this thread's
                                // threadLocalData before the start span is reported. The
                                // PostgreSQL case stores the same pair.
                                threadLocalData.Value.responseObject = args0;
                                threadLocalData.Value.responseType = 8;
                                IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, query, -1,startTime, (ulong)Thread.CurrentThread.ManagedThreadId , 0, null,parameterValue,startTime, backendName, ref err, 1, (int)objHashCode);
                                if (err != 0)
                                {
                                    NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, backendName, 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, startTime,  (int)objHashCode);
                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }
                            }
                            break;

                        case callouts.PG:
                            // PostgreSQL through Npgsql. The steps are those of the MySQL case,
                            // including the threadLocalData entries and the 2048-character cut of
                            // the query.
                            if (strName.StartsWith("Npgsql.NpgsqlCommand.ExecuteReader(")
                                    || strName.StartsWith("Npgsql.NpgsqlCommand.ExecuteNonQueryAsync(")
                                    || strName.StartsWith("Npgsql.NpgsqlCommand.ExecuteScalarAsync(")
                                    || strName.StartsWith("Npgsql.NpgsqlCommand.ExecuteDbDataReaderAsync(")
                                    || strName.StartsWith("Npgsql.NpgsqlCommand.ExecuteReaderAsync("))
                            {

                                Type type = args0.GetType();
                                if (type == null)
                                {
                                    Log(ConstantParams.DEBUG_TRACE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3198, "MgdEnteredFunction64");
                                    return;
                                }

                                backendName = getBackendNameCommandInstance(args0);
                                query = (string)(type.GetProperty("CommandText").GetValue(args0, null));
                                String parameterValue = null;
                                try
                                {
                                    parameterValue = GetParameterValueForSql(args0);
                                }
                                catch(Exception ex)
                                {
                                    int lineNumber = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                    Log(ConstantParams.DEBUG_TRACE, "Exception Occurred: For method: ["+strName+"] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: ["+ex.Message+"---line no="+lineNumber, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3212, "MgdEnteredFunction64");

                                }

                                if (!String.IsNullOrEmpty(query) && query.Length > 2048)
                                {
                                    query = query.Substring(0, 2048);
                                }
                                int err = 0;
                                object objHashCode = args0.GetHashCode();
                                threadLocalData.Value.responseObject = args0;
                                threadLocalData.Value.responseType = 8;
                                IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, query, -1,startTime, (ulong)Thread.CurrentThread.ManagedThreadId , 0, null,parameterValue,startTime, backendName, ref err, 1, (int)objHashCode);
                                if (err != 0)
                                {
                                    result = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, backendName, 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, startTime,  (int)objHashCode);
                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }
                            }
                            break;

                        case callouts.MONGO_DB:

                            // MongoDB calls are handed to a shared helper instance. Init must run
                            // first: it receives the context, function id, start time and thread
                            // id. beginCallout then gets all five arguments and the method name,
                            // with backendName and query passed by ref.
                            QualatraCalloutMongo mongoHelper = Callouts.Implementations.QualatraCalloutMongo.Instance;
                            mongoHelper.Init(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, null, -1,
                                                        startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, 0);

                            mongoHelper.beginCallout(args0, args1, args2, args3, args4, strName, ref backendName, ref query);

                            break;

                        case callouts.COSMOS_DB:

                            // Cosmos DB uses the same two-step Init then beginCallout sequence,
                            // through its own shared helper instance.
                            QualatraCalloutCosmos cosmosHelper = Callouts.Implementations.QualatraCalloutCosmos.Instance;
                            cosmosHelper.Init(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, null, -1,
                                                        startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, 0);

                            cosmosHelper.beginCallout(args0, args1, args2, args3, args4, strName, ref backendName, ref query);

                            break;

                        case callouts.ORACLE:
                            // Without a context, Oracle calls only report the stack trace, as the
                            // other database cases do.
                            if (tlsData == System.IntPtr.Zero)
                            {
                                string stackTrace = Environment.StackTrace;
                                if (NativeMethods.SendStackTraceData(stackTrace))
                                {
                                    Log(ConstantParams.ERROR, "StackTrace dumped:\n" + stackTrace, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3260, "MgdEnteredFunction64");
                                }
                            }
                            else if (strName.StartsWith("System.Data.OracleClient.OracleCommand.ExecuteReader(")
                                    || strName.StartsWith("System.Data.OracleClient.OracleCommand.ExecuteNonQueryInternal("))
                            {
                               
                                Type type = args0.GetType();
                                if (type == null)
                                {
                                    Log(ConstantParams.DEBUG_TRACE, "Enter:OracleConnection instance is passed null for ["+strName+"]", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3276, "MgdEnteredFunction64");
                                    break;
                                }
                                backendName = getBackendNameCommandInstance(args0);
                                query = (string)type.GetProperty("CommandText").GetValue(args0, null); 
                                if (!String.IsNullOrEmpty(query) && query.Length > 2048)
                                {
                                    query = query.Substring(0, 2048);
                                }

                                IntPtr result = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, query, -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, args0.GetHashCode());
                                strspan = Marshal.PtrToStringAnsi(result);

                            }
                            else  if (strName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReader(")
                                    || strName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQuery(")
                                    || strName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReaderInternal(")
                                    || strName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQueryAsync(")
                                    || strName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReaderAsync(")
                                    || strName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteScalarAsync(")
                                    || strName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteXmlReaderAsync("))
                            {

                                Type type = args0.GetType();
                                if (type == null)
                                {
                                    Log(ConstantParams.DEBUG_TRACE, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3305, "MgdEnteredFunction64");
                                    break;
                                }

                                backendName = getBackendNameCommandInstance(args0);
                                query = (string)(type.GetProperty("CommandText").GetValue(args0, null));
                                String parameterValue = null;
                                try
                                {
                                    parameterValue = GetParameterValueForOracle(args0);
                                }
                                catch(Exception ex)
                                {
                                    int lineNumber = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                    Log(ConstantParams.DEBUG_TRACE, "Exception Occurred: For method: ["+strName+"] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: ["+ex.Message+"---line no="+lineNumber, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3320, "MgdEnteredFunction64");

                                }

                                if (!String.IsNullOrEmpty(query) && query.Length > 2048)
                                {
                                    query = query.Substring(0, 2048);
                                }
                                int err = 0;
                                IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, query, -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, parameterValue, startTime, backendName, ref err, 1, args0.GetHashCode());

                                if (err != 0)
                                {
                                    result = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, backendName, 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, startTime, args0.GetHashCode());
                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }

                                strspan = Marshal.PtrToStringAnsi(result);
                            }
                            break;
                        // Custom log methods. The native side says which argument holds the
                        // message, and that argument's text is escaped and forwarded. Any
                        // exception in this block is caught within the case, so it never reaches
                        // the outer catch.
                        case callouts.CUSTOM_LOG:

                            if (tlsData == System.IntPtr.Zero)
                            {
                                Log(ConstantParams.ERROR, "tlsData is null. Exiting. for method: " + strName, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3344, "MgdEnteredFunction64");
                            }
                            else
                            {

                                try
                                {
                                    Log(ConstantParams.ERROR, "Entering custom log case for method: " + strName, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3350, "MgdEnteredFunction64");

                                    // Positions 1 to 4 map to args1 to args4, and anything else
                                    // only logs, leaving the message null. For example, a
                                    // configured position of 2 sends args2.ToString(), and a
                                    // position of 0 or 5 sends nothing.
                                    int pos = NativeMethods.getArgsPosForCustomLog(strName);

                                    Log(ConstantParams.ERROR, $"Argument position for method {strName}: {pos}", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3353, "MgdEnteredFunction64");

                                    // Check the argument based on its position value
                                    string logMessageIn = null;
                                    if (pos == 1)
                                    {
                                        // For Serilog's Dispatch, args1 is turned into text by
                                        // SerilogGetValue instead of by ToString.
                                        if (strName.StartsWith("Serilog.Core.Logger.Dispatch("))
                                        {
                                            logMessageIn = SerilogGetValue(args1);
                                        }
                                        else
                                        {
                                            logMessageIn = args1 != null ? args1.ToString() : null;
                                        }
                                        Log(ConstantParams.ERROR, "Argument at position 1: " + logMessageIn, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3368, "MgdEnteredFunction64");


                                    }
                                    else if (pos == 2)
                                    {
                                        logMessageIn = args2 != null ? args2.ToString() : null;
                                        Log(ConstantParams.ERROR, "Argument at position 2: " + logMessageIn, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3373, "MgdEnteredFunction64");


                                    }
                                    else if (pos == 3)
                                    {
                                        logMessageIn = args3 != null ? args3.ToString() : null;
                                        Log(ConstantParams.ERROR, "Argument at position 3: " + logMessageIn, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3378, "MgdEnteredFunction64");


                                    }
                                    else if (pos == 4)
                                    {
                                        logMessageIn = args4 != null ? args4.ToString() : null;
                                        Log(ConstantParams.ERROR, "Argument at position 4: " + logMessageIn, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3383, "MgdEnteredFunction64");


                                    }
                                    else if (pos > 4 || pos <= 0)
                                    {
                                        Log(ConstantParams.ERROR, "Position of argument in method is greater than 4 or equal to 0 and currently we do not handle for these cases.", "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3387, "MgdEnteredFunction64");


                                    }

                                    // For Logger.Log from Microsoft.Extensions.Logging, a non-null
                                    // args4 is passed to SendExceptionData. This happens whether
                                    // or not a message was found.
                                    if (strName.StartsWith("Microsoft.Extensions.Logging.Logger.Log("))
                                    {
                                        if (args4 != null)
                                            SendExceptionData(tlsData, args4);
                                    }

                                    // Null or empty messages are not forwarded. All other messages
                                    // go through EscapeCharacter before dumpLogMessage_Bridge.
                                    if (!String.IsNullOrEmpty(logMessageIn))
                                    {
                                        Log(ConstantParams.ERROR, "Sending log message to NF Server: " + logMessageIn, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3402, "MgdEnteredFunction64");

                                        NativeMethods.dumpLogMessage_Bridge(tlsData, EscapeCharacter(logMessageIn));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    int lineNumber = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                    Log(ConstantParams.DEBUG_TRACE, "Exception Occurred: For method: ["+strName+"] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: ["+ex.Message+"---line no="+lineNumber, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3428, "MgdEnteredFunction64");
                                }
                            }
                            break;

                        case callouts.CUSTOM_ENTRY:
                            // Custom entry point. startFP_BridgeCore starts a new transaction
                            // named after this method, with the literal "btStr" and null for the
                            // other text fields, and it reports failure through fpErr. The context
                            // is then fetched from the bridge instead of being taken from
                            // HelperThreadLocal.
                            int fpErr = 0;
                            NativeMethods.startFP_BridgeCore(null, strName, "btStr", null, null, null, 0, startTime, ref fpErr);
                            if (fpErr != 0)
                            {
                                // A fault at start is reported against the transaction that
                                // startFP just created.
                                tlsData = NativeMethods.getTlsData_Bridge();
                                NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, strName, -1, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, startTime, 0);
                                NativeMethods.endFP_Bridge(tlsData, longFunctionInfo, 0, startTime);
                                throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                            }
                            // After a successful start, the new transaction's handle is read from
                            // the bridge. A zero handle ends the case without a span.
                            tlsData = NativeMethods.getTlsData_Bridge();
                            if (tlsData == System.IntPtr.Zero)
                            {
                                break;
                            }
                            int fpStartErr = 0;
                            // The entry method's own span uses the method name as its URL. Its
                            // fault path sends a fault-end event but does not end the transaction
                            // started above.
                            IntPtr fpStartResult = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, strName, -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref fpStartErr, 0, 0);
                            if (fpStartErr != 0)
                            {
                                fpStartResult = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, "", 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, startTime, 0);
                                throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                            }
                            strspan = Marshal.PtrToStringAnsi(fpStartResult);
                            break;

                        case callouts.RABBITMQ_CALLOUT:
                            // RabbitMQ consume and publish share one sequence. The string form of
                            // args0 is parsed by getConnectionStringForMQ into the backend name,
                            // getCallOutInfoHeader is called with that name, and a start span is
                            // sent with the second-to-last argument set to 1.
                            if (strName.StartsWith("RabbitMQ.Client.Impl.ModelBase.BasicConsume("))
                            {
                                string rabbitMQconObjectConsume = args0.ToString();
                                backendName = getConnectionStringForMQ(rabbitMQconObjectConsume);
                                
                                int err = 0;
                                // Call getCallOutInfoHeader directly after setting the backend name
                                IntPtr callOutInfoHeader = NativeMethods.getCallOutInfoHeader(tlsData, backendName);

                                IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, "", -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref err, 1, 0);
                                if (err != 0)
                                {
                                    result = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, backendName, 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, startTime, 0);
                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }
                                strspan = Marshal.PtrToStringAnsi(result);
                            }
                            else if(strName.StartsWith("RabbitMQ.Client.Impl.ModelBase.BasicPublish("))
                            {
                                string rabbitMQconObjectPublish = args0.ToString();
                                backendName = getConnectionStringForMQ(rabbitMQconObjectPublish);

                                // Call getCallOutInfoHeader directly after setting the backend name
                                IntPtr callOutInfoHeader = NativeMethods.getCallOutInfoHeader(tlsData, backendName);

                                int err = 0;
                                IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, "", -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref err, 1, 0);
                                if (err != 0)
                                {
                                    result = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, backendName, 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, startTime, 0);
                                    throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                                }
                                strspan = Marshal.PtrToStringAnsi(result);
                            }
                            break;

                        case callouts.MOVENEXT_METHOD:

                            // For MoveNext methods, the context is pushed to the native bridge
                            // only when the helper depth is 0 or less. A start span is then sent
                            // and the depth is raised, so nested entries after the first skip the
                            // push.
                            if (tlsData == System.IntPtr.Zero)
                            {
                                break;
                            }
                            int qualatraDepth = (int) HelperThreadLocal.getHelperDepth();
                            if(!(qualatraDepth > 0))
                                NativeMethods.setTlsData_Bridge(tlsData);
                            // This span uses SendToNDC_BridgeCore, which takes no error out
                            // parameter, so this path has no fault check.
                            IntPtr resp = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, "", -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, 0);
                            strspan = Marshal.PtrToStringAnsi(resp);
                            HelperThreadLocal.incrementHelperDepth(strName);
                            break;

                        default:

                            // Any other nonzero callout kind is reported as a generic start span
                            // with an empty URL, provided a context exists.
                            if (tlsData == System.IntPtr.Zero)
                            {
                                break;
                            }
                            int normalErr = 0;
                            IntPtr normalResult = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, "", -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, backendName, ref normalErr, 0, 0);
                            if (normalErr != 0)
                            {
                                normalResult = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, "", 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, 0);
                                throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                            }
                            strspan = Marshal.PtrToStringAnsi(normalResult);
                            break;
                    } //end of switch case
                }
                else
                {
                    // Not a callout. With no context, only Socket.InitializeSockets causes a stack
                    // dump to the log. With a context, a start span is sent with a null backend
                    // name and the usual fault handling.
                    if (tlsData == System.IntPtr.Zero)
                    {

                        if (strName.StartsWith("System.Net.Sockets.Socket.InitializeSockets("))
                        {
                            string stack = Environment.StackTrace;
                            Log(ConstantParams.ERROR, "StackTrace dumped:\n" + stack, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3543, "MgdEnteredFunction64");

                        }

                    }
                    else
                    {
                        Log(ConstantParams.ERROR, "HERE tlsdata:" + tlsData.ToString(), "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3550, "MgdEnteredFunction64");
                        int err = 0;
                        IntPtr result = NativeMethods.SendToNDC_Bridge(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_START, "", -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, null, ref err, 0, 0);
                        if (err != 0)
                        {
                            result = NativeMethods.SendToNDC_BridgeCore(tlsData, longFunctionInfo, QUALATRAProfilerInterface.PROGRESS_FAULT_END, "", 503, 0, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, startTime, 0);
                            throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
                        }
                        strspan = Marshal.PtrToStringAnsi(result);
                    }
                }


            }
            catch (Exception ex)
            {
                // HavocException is rethrown unchanged, so injected faults reach the instrumented
                // application. Any other exception is written to the console and the log with the
                // line number of its first frame, which is 0 without symbols, and then swallowed.
                if (ex is HavocException) throw;
                int lineNumber = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                Console.WriteLine("Exception Occurred: For method: [" + strName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + lineNumber);
                Log(ConstantParams.DEBUG_TRACE, "Exception Occurred: For method: [" + strName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + lineNumber, "/home/team/Develop/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperQualatra/ProfilerHelper.cs", 3575, "MgdEnteredFunction64");
            }

        }


    }
}
