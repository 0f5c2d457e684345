/*
 * Exit hook for 32-bit processes: it is called when an instrumented method returns and reports
 * that exit to the native profiler through SendToNDC_BridgeCore. MgdExitedFunction32 first fetches
 * the native TLS block and does nothing without it. It then resolves the function id to a method
 * name and callout kind, caching both in the 32-bit maps so the native side is asked only on a
 * first sight. The method name picks the handling inside each callout kind, and each kind reads
 * its own arguments: HTTP response codes, backend names, connection strings or header markers.
 * Some branches also lower the helper depth and free the TLS block, so entry and exit hooks must
 * stay paired on a thread.
 */
using System.Security;
using System.Net;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Loader;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using ILRewriteProfilerHelper.Native;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using System.Linq;

namespace ILRewriteProfilerHelper
{
    public partial class ProfilerHelper
    {
        // For 32 bit processes we need seperate callouts and method names map as method calls can be completely different for a method ID
        // For 32 bit calls methods names and callout Maps are separate
        public static ConcurrentDictionary<UInt32, int> calloutMap32 = new ConcurrentDictionary<UInt32, int>();
        /// <summary>
        /// Function id to method name, filled the first time an id exits so that later exits skip
        /// the native name lookup and the ANSI string conversion.
        /// </summary>
        public static ConcurrentDictionary<UInt32, string> methodNameMap32 = new ConcurrentDictionary<UInt32, string>();

        // Maps for 64 bit
        public static ConcurrentDictionary<ulong, int> calloutMap = new ConcurrentDictionary<ulong, int>();
        /// <summary>
        /// Same caches as above but keyed by ulong, for 64-bit function ids.
        /// </summary>
        public static ConcurrentDictionary<ulong, string> methodNameMap = new ConcurrentDictionary<ulong, string>();

        //Adding this for async logic disable performance
        private static Dictionary<long, IntPtr> async_op_hashmap = new Dictionary<long, IntPtr>();

        //Adding lock object for making dictionary thread safe
        private static readonly object lockObject = new object();

        /// <summary>
        /// Holds a response object and its type for one thread; an instance is reached through
        /// threadLocalData below.
        /// </summary>
        private class MyThreadLocalData
        {
            public object responseObject { get; set; }
            public int responseType { get; set; }
        }

        /// <summary>
        /// Backend name shared by all threads. Redis Connect and the SQL and Oracle Open exits set
        /// it, or clear it to "" when DB backend naming is off. Cache, SQL command, Mongo and
        /// Oracle command exits then pass the most recent value, whichever thread set it.
        /// </summary>
        public static string ND_BE_NAME = "";
        static int logLevel = -1;
        static int helperDepth = -1;
        static int httpReqFlag = -1;
        static int httpRespFlag = -1;
        [ThreadStatic]
        private static LocalDataStoreSlot helperDepthSlot = null;
        private static LocalDataStoreSlot stackTraceFlagSlot = null;
        private static LocalDataStoreSlot httpReqRespFlagSlot = null;
        static int configBackendName = -1;
        /// <summary>
        /// Holds the span string returned by the most recent native send or endFP call on any
        /// thread; each branch below overwrites it.
        /// </summary>
        static string strspan = null;
        static int enableNVNDSession = -1;
        static int enableDBBackendName = -1;
        static IntPtr NDCookieNamePtr = IntPtr.Zero;
        static IntPtr NVCookieNamePtr = IntPtr.Zero;

        // Use a ThreadLocal<MyThreadLocalData>
        static ThreadLocal<MyThreadLocalData> threadLocalData = new ThreadLocal<MyThreadLocalData>(() => new MyThreadLocalData());

        /// <summary>
        /// Runs on the return of an instrumented method. functionInfo is the function id used for
        /// both caches and every native call, and aLocalVar is passed to PerfCounter.Duration and
        /// also read as the address of a 64-bit value. args0 to args4 hold the instance and
        /// arguments that each branch picks from by position.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        public static unsafe void MgdExitedFunction32(uint methodId, int functionInfo, int aLocalVar, object args0, object args1, object args2, object args3, object args4)
        {
            IntPtr tls_data;
            String methodNameStr = null;
            // Get the TLS data pointer once and then use it in exit
            tls_data = HelperThreadLocal.getTlsData();

            // With no native TLS block there is nothing to attach the exit to, so the method
            // returns without touching the caches or calling native code.
            if(tls_data == IntPtr.Zero)
            {
            }
            else
            {

            // The id is the int functionInfo reinterpreted as unsigned, so a negative int maps to
            // a large uint key; the same value goes to every native call below.
            uint functionId = (UInt32)functionInfo;
            IntPtr methodNamePtr = IntPtr.Zero;
            
            // Check and write are separate steps, so two threads seeing a new id at once can both
            // ask the native side; both store the same name, and the last write wins.
            if(methodNameMap32.ContainsKey(functionId))
            {
              methodNameStr = methodNameMap32[functionId];
            }
            else
            {
              // The native side returns a pointer to an ANSI string that is copied into a managed
              // string. Later exits of this id read only the cached copy.
              methodNamePtr = NativeMethods.getName(functionId);
              methodNameStr = Marshal.PtrToStringAnsi(methodNamePtr);
              methodNameMap32[functionId] = methodNameStr;
            }

           	try
           	{
              // Duration is derived from aLocalVar by PerfCounter; the result is passed unchanged
              // as the duration argument of every send below.
              long duration = PerfCounter.Duration(aLocalVar);
              long val = 0;
              // aLocalVar is treated as a native address, and eight bytes are read from it. The
              // value is passed as val to every send and to endFP_Bridge.
              val = *(long*)aLocalVar;
              int callout = 0;

              // A cached 0 still counts as a result: it marks a plain method, so the native
              // isCallOut check runs once per id however the id is classified.
              if(calloutMap32.ContainsKey(functionId))
              {
                callout = calloutMap32[functionId];
              }
              else
              {
                // Check if its callout, So that we don't need to call these timer in method Enter
                callout = NativeMethods.isCallOut(functionId);
                calloutMap32[functionId] = callout;
              }
             
              // Zero goes to the generic send in the else branch; any non-zero value is cast to
              // the callouts enum. Values with no matching case fall to default, which sends the
              // same generic record.
              if(callout != 0)
              {
              switch((callouts)callout)
              {
                  // ASP.Net Core 
                  case callouts.HTTP_ENTRY: // which method it is
                           // Each case compares only the end of the full method name, so the
                           // namespace-qualified suffix must match exactly, including the type
                           // name.
                           if(methodNameStr.EndsWith("Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync"))
                           {
                                   // This try keeps failures in the ASP.NET Core request exit
                                   // local. They are logged with the method name, and the return
                                   // below still skips the rest of the method.
                                   try
                                   {
                                       // depth is only filled in after the helper depth is reduced
                                       // below; respCode stays 0 when no HttpContext is found.
                                       int depth = 0;
                                       int respCode = 0;
                                       // The context is read through reflection from args1. Without
                                       // one, 0 is sent as the response code, as on the System.Web
                                       // path, and the depth and TLS data are still released below.
                                       HttpContext httpContext = args1?.GetType().GetProperty("HttpContext")?.GetValue(args1, null) as HttpContext;
                                       // For example, if args1 has no HttpContext property,
                                       // GetProperty yields null, the ?. chain gives null, and a
                                       // warning is logged instead of an exception.
                                       if (httpContext == null)
                                       {
                                         Log(ConstantParams.WARNING, "Leave:HttpContext is passed null for method: [" + methodNameStr + "]");
                                       }
                                       else
                                       {
                                         // For example, a handled request with StatusCode 404
                                         // sends 404 as the response code; this is the only branch
                                         // that sends a real status code.
                                         respCode = httpContext.Response.StatusCode;
                                       }

                                       try
                                       {
                                          // The span is sent while tls_data is still live. Freeing
                                          // the block below depends on this send having already
                                          // used it.
                                          IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, "", respCode , duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                                          strspan = Marshal.PtrToStringAnsi(spanPtr);
                                       }
                                       catch(Exception e)
                                       {
                                          // A failed send is only logged. The depth reduction in
                                          // the next try still runs, so the helper depth stays
                                          // balanced with the entry hook.
                                          Log(ConstantParams.WARNING, "Leave:currentNotification for method: [" + methodNameStr + "]");
                                       }

                                       try
                                       {
                                          // The depth is lowered first and then read back. A
                                          // request that entered at depth 1 reads 0 here, so it is
                                          // treated as the outermost exit.
                                          HelperThreadLocal.reduceHelperDepth();
                                          depth = (int)HelperThreadLocal.getHelperDepth();
                                          // Get if its Endfp disable
                                          int flag = NativeMethods.getEndfpFlag(tls_data);

                                          // Two conditions must both hold to free the block: the
                                          // outermost exit (depth at or below 0) and an endfp flag
                                          // of exactly 1. Any other flag value keeps the TLS
                                          // block.
                                          if(depth <= 0)
                                          {
                                              // Free the TLS here in case of external requests after the Tls is used to send data to ndc
                                                if(flag == 1)
                                                NativeMethods.freeTLSData(tls_data);
                                          }
                                       }
                                       catch(Exception e)
                                       {
                                       }
                                   }
                                   catch(Exception e)
                                   {
                                       // Catches failures outside the inner tries, such as the
                                       // reflection lookup or reading Response.StatusCode. The
                                       // exit is then logged but not sent.
                                       Log(ConstantParams.WARNING, "Leave:Exception for method: [" + methodNameStr + "] " + e.Message);
                                   }
                              
                               // Returning here skips the remaining switch cases and the outer
                               // else, because the ASP.NET Core exit has already sent its record.
                               return;
                           }
                          // For NetFx in AspNet.. get response code in Exit method
                          else if(methodNameStr.EndsWith("System.Web.HttpRuntime.ProcessRequestNoDemand")) 
                          {
                              // In the System.Web pipeline no context is read in this hook, so 0
                              // is sent as the response code.
                              int depth = 0;
                              int respCode = 0;              
                              // The steps match the ASP.NET Core branch: send first, then lower
                              // and read the depth, then free the TLS block only when outermost
                              // with flag 1. Here there is no inner try, so a throw goes straight
                              // to the outer catch.
                              IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, "", respCode , duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                              strspan = Marshal.PtrToStringAnsi(spanPtr);

                              HelperThreadLocal.reduceHelperDepth();
                              IntPtr helperPtr = HelperThreadLocal.getHelperDepth();
                              // getHelperDepth returns an IntPtr; ToInt32 takes its value as the
                              // depth count.
                              depth = helperPtr.ToInt32();
                              int flag = NativeMethods.getEndfpFlag(tls_data);

                              if (depth <= 0)
                              {
                                   if(flag == 1)
                                   NativeMethods.freeTLSData(tls_data);
                              }
                            }
            // An HTTP_ENTRY exit whose name matches neither pipeline sends nothing.
            break;
          
          // ASYNC_CALL covers several unrelated methods picked by name. A name that matches none
          // of them sends nothing and leaves the helper depth as it is.
          case callouts.ASYNC_CALL:
                 // For HttpWebRequest
                 if(methodNameStr.EndsWith("System.Net.HttpWebRequest.GetRequestStream") || methodNameStr.EndsWith("System.Net.HttpWebRequest.BeginGetRequestStream"))
                 {
                   // -1 is sent as the response code, as in every record here that has no HTTP
                   // status.
                   IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, "", -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                   strspan = Marshal.PtrToStringAnsi(spanPtr);
                 }
                 else if(methodNameStr.EndsWith("System.Threading.IThreadPoolWorkItem.ExecuteWorkItem"))
                 {                                         
                     // A thread-pool work item exit only unwinds the helper depth; no span is sent
                     // for it.
                     HelperThreadLocal.reduceHelperDepth();
                 }
                 else if(methodNameStr.EndsWith("System.ServiceModel.Activation.HostedHttpRequestAsyncResult.OnBeginRequest")) // WCF
                 {
                   // Lowering the depth comes before the send here, the opposite of the HTTP_ENTRY
                   // branches.
                   HelperThreadLocal.reduceHelperDepth();
                   IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, "", -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                   strspan = Marshal.PtrToStringAnsi(spanPtr);

                 }else if(methodNameStr.EndsWith("NLog.Logger.Error"))
                 {
                      // The logger Error exit is reported with an empty backend name and the
                      // default -1 code.
                      IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, "", -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                      strspan = Marshal.PtrToStringAnsi(spanPtr);
                 }
                 else if(methodNameStr.EndsWith("Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionManager.HandleException"))
                 {
                      // Exception handler exits are sent the same way as the logger exit above.
                      IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, "", -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                      strspan = Marshal.PtrToStringAnsi(spanPtr);
                 }
                 break;
          case callouts.HTTP_CALLOUT:
                 {
                   // If args0 is null, GetType throws a NullReferenceException and the outer catch
                   // logs it; nothing is sent.
                   Type t = args0.GetType();
               
                   if(t == null)
                   {
                     Log(ConstantParams.WARNING,"Type of args[0] returned as null so breaking.");
                     break;
                   }
                   
                   // The HttpClient path runs only when the instance in args0 is one of the three
                   // client or handler types. Any other instance goes to the HttpWebRequest path
                   // in the else.
                   bool exitSucceeded = false;
                   if(t.FullName.EndsWith("System.Net.Http.HttpClient") || t.FullName.EndsWith("System.Net.Http.HttpClientHandler") || t.FullName.EndsWith("System.Net.Http.SocketsHttpHandler"))
                   {
                        exitSucceeded = true;
                   }

                   if(exitSucceeded)
                   {
                      // Names are checked as well as the instance type. A client-type instance
                      // whose method name is none of these four sends nothing.
                      if (methodNameStr.EndsWith("System.Net.Http.HttpClient.SendAsync") || methodNameStr.EndsWith("System.Net.Http.HttpClientHandler.SendAsync") || methodNameStr.EndsWith("System.Net.Http.HttpClient.GetAsync") || methodNameStr.EndsWith("System.Net.Http.SocketsHttpHandler.SendAsync"))
                      {

                         // A direct cast throws InvalidCastException when args1 is some other
                         // type, ending in the outer catch; a null passes the cast and is caught
                         // by the check below.
                         HttpRequestMessage request = (HttpRequestMessage)args1;

                         if(request == null)
                         {
                           Log(ConstantParams.ERROR, "Enter:HttpClient instance is passed null");
                           break;
                         }

                        // The local hides the static field of the same name inside this block, so
                        // the value just fetched is what the backend helpers receive.
                        int configBackendName = get_configBackendName();
                        String backendName = null;
                        // HttpClient.SendAsync builds the backend name from the client and the
                        // request. The handler methods and GetAsync use only the request.
                        if(methodNameStr.EndsWith("System.Net.Http.HttpClient.SendAsync"))
                        {
                         // HttpClient.get_BaseAddress() - For each request we are getting base address and then appending relative path
                          backendName = getBackendNameForHttpClient((System.Net.Http.HttpClient)args0, request, configBackendName);
                        }
                        else
                        {
                          backendName = getBackendNameForHttpClientHandler(request, configBackendName);
                        }
                        /* IIS related start */  

                        int IIS_ADD_HEADER = 0;
                        // The CallOutDone header marks a request that has already been counted.
                        // Example: HttpClient.SendAsync exits with no header, so it adds it and
                        // sends 1. If the same request object then exits
                        // HttpClientHandler.SendAsync, the header is present and 0 is sent.
                        if (!request.Headers.Contains("CallOutDone"))
                        {
                           IIS_ADD_HEADER = 1;
                           request.Headers.Add("CallOutDone", "1");
                        }
                        /* IIS code end */  

                        IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, backendName, 200, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, IIS_ADD_HEADER, request.RequestUri.OriginalString, null, val, 0);
                        // The request's original URI string is sent alongside the backend name,
                        // and 200 is sent as the response code.
                        strspan = Marshal.PtrToStringAnsi(spanPtr);
                     }
                  }
                  else
                  {
                      // This path covers the older HttpWebRequest API, where args0 is the request
                      // itself, not a client.
                      if (methodNameStr.EndsWith("System.Net.HttpWebRequest.GetResponse") || methodNameStr.EndsWith("System.Net.HttpWebRequest.BeginGetResponse"))
                      {
                         // The cast throws InvalidCastException for any non-HttpWebRequest
                         // instance, and the outer catch logs it.
                         HttpWebRequest request = (HttpWebRequest)args0;
                         if(request == null)
                         {
                             Log(ConstantParams.WARNING, "Leave:HttpWebRequest instance is passed null for System.Net.HttpWebRequest.GetResponse");
                            break;
                         }
                        int configBackendName = get_configBackendName();
                        String backendName = getBackendName(request, configBackendName);
                        /* IIS related start */  
                        int IIS_ADD_HEADER = 0;
                        // Headers.Get returns null for an absent header, so only the first exit
                        // for a given request adds the marker and sends IIS_ADD_HEADER as 1.
                        if (string.IsNullOrEmpty(request.Headers.Get("CallOutDone")))
                        {
                           IIS_ADD_HEADER = 1;
                           request.Headers.Add("CallOutDone", "1");
                        }
                        // Apart from taking the request from args0, this is sent like the
                        // HttpClient record: backend name, 200, header flag and original URI.
                        IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, backendName, 200, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, IIS_ADD_HEADER, request.RequestUri.OriginalString, null, val, 0);
                        strspan = Marshal.PtrToStringAnsi(spanPtr);
                      } /* IIS code end */  
                   }

                 }
                 break;
          case callouts.REDIS:  
                   // Connect only records a backend name for later cache exits; it sends no span
                   // itself.
                   if (methodNameStr.EndsWith("StackExchange.Redis.ConnectionMultiplexer.Connect"))
                   {
                        // When the native flag is anything other than 1, the else branch clears
                        // ND_BE_NAME, so later cache exits send an empty backend name.
                        int enableDBBackendNameBridge = NativeMethods.enableDBBackendName_Bidge();
                        if(enableDBBackendNameBridge == 1) // For sql connections        
                        {
                          //argcheck
                          Type t = args0.GetType();
                          if(t == null)
                          {
                              Log(ConstantParams.WARNING,"Enter:RedisCache  instance is passed null ");
                              break;
                          }
                          // Only the text before the first colon of the instance's string form is
                          // kept. For example "cachehost:6379" gives "cachehost", and a string
                          // with no colon is kept whole.
                          string strName = args0.ToString();
                          string[] strArray = strName.Split(':');
                          ND_BE_NAME = strArray[0];
                        }
                        else
                        {
                          ND_BE_NAME = "";
                        }
                   }
                   else if(methodNameStr.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") || methodNameStr.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") || methodNameStr.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
                   {           
                      // The backend name is whatever the most recent Connect or Open exit left in
                      // ND_BE_NAME.
                      IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, ND_BE_NAME, -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                      strspan = Marshal.PtrToStringAnsi(spanPtr);
                   }
                   break;
          case callouts.MSSQL_CALLOUT:
                  // These exits only read the connection string and pass it to
                  // getBackendNameForSql; no span is sent here. Query timing is sent from the
                  // command exits further down.
                  if(methodNameStr.EndsWith("Microsoft.Data.SqlClient.SqlConnection.Open") || methodNameStr.EndsWith("Microsoft.Data.SqlClient.SqlConnection.OpenAsync") || methodNameStr.EndsWith("Microsoft.EntityFrameworkCore.Storage.RelationalConnection.OpenAsync"))
                  {  /* using sqlserver (Microsoft.EntityFrameworkCore.SqlServer) also as design not possible to 
                        hook reader ExecuteReader method so, hooking this function  to get time and pop on exit*/  
                        int enableDBBackendNameBridge = NativeMethods.enableDBBackendName_Bidge();
                        if(enableDBBackendNameBridge == 1) // For sql connections        
                        {
                          //argcheck for the sqlConnection
                          Type t = args0.GetType();
                          if(t == null)
                          {
                              Log(ConstantParams.WARNING,"Enter:SqlConnection instance is passed null for [" + methodNameStr + "]");
                              break;
                          }
                                           
                          // If the type has no ConnectionString property, GetProperty returns
                          // null, the call throws, and the outer catch logs it.
                          string connectionString = (String)t.GetProperty("ConnectionString").GetValue(args0, null);
                          Log(ConstantParams.WARNING,"ConnectionString read for: " + methodNameStr);
                          String backendName = getBackendNameForSql(connectionString);
                        }
                        else
                        {
                           ND_BE_NAME = "";
                        }
                  }
                  else if(methodNameStr.EndsWith("RabbitMQ.Client.Impl.ModelBase.QueueDeclare") || methodNameStr.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicGet"))
                  {
                          //argcheck
                          Type t = args0.GetType();
                          if(t == null)
                          {
                              Log(ConstantParams.WARNING,"Exit :BasicGet instance is passed null ");
                              break;
                          }
                          // The RabbitMQ declare and get exits send a single space as the backend
                          // name, not the shared ND_BE_NAME.
                          IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, " ", -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                          strspan = Marshal.PtrToStringAnsi(spanPtr);
                  }
                  else if(methodNameStr.EndsWith("Microsoft.Data.SqlClient.SqlConnection.OpenAsync"))
                  {  
                        Log(ConstantParams.WARNING,"OpenAsync Enter:SqlConnection instance is passed  for [" + methodNameStr + "]");
                        int enableDBBackendNameBridge = NativeMethods.enableDBBackendName_Bidge();
                        if(enableDBBackendNameBridge == 1) // For sql connections        
                        {
                          Log(ConstantParams.WARNING,"OpenAsync Get enableDBBackendName_Bidge = 1 : ");
                          //argcheck for the sqlConnection
                          Type t = args0.GetType();
                                         
                          if(t == null)
                          {
                              Log(ConstantParams.WARNING,"OpenAsync Get Enter:SqlConnection instance is passed null for [" + methodNameStr + "]");
                              break;
                          }
                          string connectionString = (String)t.GetProperty("ConnectionString").GetValue(args0, null);
                          Log(ConstantParams.WARNING,"ConnectionString read for: " + methodNameStr);
                          String backendName = getBackendNameForSql(connectionString);
                          Log(ConstantParams.WARNING,"OpenAsync Get: MgdExited64 BackendName after tokenize " + backendName);

                        }
                        else
                        {
                           Log(ConstantParams.WARNING," OpenAsync Get ND_BE_NAME  ");
                           ND_BE_NAME = "";
                        }
                  }
                  else if(methodNameStr.EndsWith("System.Data.SqlClient.SqlConnection.OpenAsync"))
                  {  
                        int enableDBBackendNameBridge = NativeMethods.enableDBBackendName_Bidge();
                        if(enableDBBackendNameBridge == 1) // For sql connections        
                        {
                          //argcheck for the sqlConnection
                          Type t = args0.GetType();
                                         
                          if(t == null)
                          {
                              // This break ends the case silently, with nothing logged and nothing
                              // sent.
                              break;
                          }
                          string connectionString = (String)t.GetProperty("ConnectionString").GetValue(args0, null);
                          Log(ConstantParams.WARNING,"ConnectionString read for: " + methodNameStr);
                          String backendName = getBackendNameForSql(connectionString);
                          Log(ConstantParams.WARNING,"OpenAsync Get: MgdExited64 BackendName after tokenize " + backendName);

                        }
                        else
                        {
                          ND_BE_NAME = "";
                        }
                  }
                  else if(methodNameStr.EndsWith("Microsoft.Data.SqlClient.SqlCommand.RunExecuteReader") || methodNameStr.EndsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReader") || methodNameStr.EndsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery"))
                  {
                          // The hash code of args1 is passed as the last argument, so the native
                          // side can tell the exit of one command apart from another.
                          IntPtr  spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, ND_BE_NAME, -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, args1.GetHashCode());
                          strspan = Marshal.PtrToStringAnsi(spanPtr);
                  }
                  else if(methodNameStr.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") || methodNameStr.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") || methodNameStr.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
                  {           
                        // The key is taken from args1 with a direct cast, so a non-string args1
                        // throws InvalidCastException.
                        Type keyType = args1.GetType();
                        string strGetKey = (string) args1;               
                        // From task (out param) find local result 
                        byte[] getBytes = ((IDistributedCache)args0).Get(strGetKey);
                        string strGetValue = getBytes == null ? null : System.Text.Encoding.UTF8.GetString(getBytes);
                        // GetType on a null args1 would already have thrown above, so the send in
                        // the else branch handles every exit that gets this far.
                        if (keyType == null)
                        {
                             Log(ConstantParams.ERROR, "Enter:RedisCache object is passed null ");
                             break;
                        }
                        else
                        {
                              // The cache exit is sent with the shared ND_BE_NAME as its backend
                              // and -1 as its code.
                              IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, ND_BE_NAME, -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                              strspan = Marshal.PtrToStringAnsi(spanPtr);
                        }
                   }
                   break;
                  case callouts.MONGO_DB:
                   // The six Mongo collection write methods all send the same record, tagged with
                   // the shared ND_BE_NAME.
                   if(methodNameStr.EndsWith("MongoDB.Driver.MongoCollectionBase`1.InsertOneAsync") || methodNameStr.EndsWith("MongoDB.Driver.MongoCollectionBase`1.ReplaceOneAsync") || methodNameStr.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateOneAsync") ||          methodNameStr.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteOneAsync") || methodNameStr.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteManyAsync") || methodNameStr.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateManyAsync"))
                   {    
                        IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, ND_BE_NAME, -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                        strspan = Marshal.PtrToStringAnsi(spanPtr);
                   }
                   break;
          case callouts.ORACLE:
                  // The Oracle Open exits work like the SQL ones: when DB backend naming is on,
                  // the connection string goes to getBackendNameForOracle; when it is off,
                  // ND_BE_NAME is cleared.
                  if(methodNameStr.EndsWith("System.Data.OracleClient.OracleConnection.Open"))
                  {  
                        int enableDBBackendNameBridge = NativeMethods.enableDBBackendName_Bidge();
                        if(enableDBBackendNameBridge == 1) // For sql connections        
                        {
                          //argcheck for the OracleConnection
                          Type t = args0.GetType();                  
                          if(t == null)
                          {
                              Log(ConstantParams.ERROR,"Enter:OracleConnection instance is passed null for [" + methodNameStr + "]");
                              break;
                          }                                
                          string connectionString = (String)t.GetProperty("ConnectionString").GetValue(args0, null);
                          Log(ConstantParams.WARNING,"ConnectionString read for: " + methodNameStr);
                          String backendName = getBackendNameForOracle(connectionString);
                        }
                        else
                        {
                          ND_BE_NAME = "";
                        }
                  }
                  else if(methodNameStr.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteReader") || methodNameStr.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteNonQueryInternal"))
                  {
                          // Oracle command exits send the shared ND_BE_NAME with a last argument
                          // of 0. Unlike the SQL command exits, they pass no hash code.
                          IntPtr  spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, ND_BE_NAME, -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                          strspan = Marshal.PtrToStringAnsi(spanPtr);
                  }
                  else if(methodNameStr.EndsWith("Oracle.ManagedDataAccess.Client.OracleConnection.Open"))
                  {  
                        // The managed Oracle driver's Open exit follows the same steps as the
                        // System.Data.OracleClient branch above.
                        int enableDBBackendNameBridge = NativeMethods.enableDBBackendName_Bidge();
                        if(enableDBBackendNameBridge == 1) // For sql connections        
                        {
                          //argcheck for the OracleConnection
                          Type t = args0.GetType();                  
                          if(t == null)
                          {
                              Log(ConstantParams.ERROR,"Enter:OracleConnection instance is passed null for [" + methodNameStr + "]");
                              break;
                          }                                
                          string connectionString = (String)t.GetProperty("ConnectionString").GetValue(args0, null);
                          Log(ConstantParams.WARNING,"ConnectionString read for: " + methodNameStr);
                          String backendName = getBackendNameForOracle(connectionString);
                        }
                        else
                        {
                          ND_BE_NAME = "";
                        }
                  }
                  else if(methodNameStr.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReader") || methodNameStr.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQuery"))
                  {
                          // The managed driver's reader and non-query exits are sent the same way
                          // as the System.Data ones.
                          IntPtr  spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, ND_BE_NAME, -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                          strspan = Marshal.PtrToStringAnsi(spanPtr);
                  }
                  break;
          case callouts.CUSTOM_LOG:
                   // Custom log points send a plain record with no backend name.
                   IntPtr logSpanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, "", -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                   strspan = Marshal.PtrToStringAnsi(logSpanPtr);
                   break;
          case callouts.CUSTOM_ENTRY:
                // Custom entry points send the method name as the backend argument and then call
                // endFP_Bridge with the same TLS block and val. strspan ends up holding the endFP
                // result, not the send result.
                IntPtr methodSpanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, methodNameStr, -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                strspan = Marshal.PtrToStringAnsi(methodSpanPtr);
                IntPtr endPtr = NativeMethods.endFP_Bridge(tls_data, functionId, 0, val);
                strspan = Marshal.PtrToStringAnsi(endPtr);
                break;
          case callouts.RABBITMQ_CALLOUT:
                  // Both RabbitMQ branches send 1 as the header flag and a name built by
                  // getConnectionStringForMQ from the channel's string form in args0.
                  if(methodNameStr.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicConsume"))
                  { 
                       string mChannelString = args0.ToString(); // checking for queue name
                       string connectionString =  getConnectionStringForMQ(mChannelString);
                       //For Accessing ConsumerTag
                       string mConsumerTag = args1.ToString();
                       IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, connectionString, -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 1 , null, null,val, 0);
                       strspan = Marshal.PtrToStringAnsi(spanPtr);
                  }
                  else if(methodNameStr.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicPublish"))
                  {
                       string mChannelString = args0.ToString(); // checking for queue name
                       string connectionString =  getConnectionStringForMQ(mChannelString);
                       string mConsumerTag = args2.ToString(); 
                       IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, connectionString, -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 1 , null, null,val, 0);
                       strspan = Marshal.PtrToStringAnsi(spanPtr);
                  }
                  break;
          case callouts.TX_EXIT:
                  // A transaction exit frees the TLS block regardless of helper depth or the endfp
                  // flag, and sends no span.
                  NativeMethods.freeTLSData(tls_data);
                  break;
          case callouts.MOVENEXT_METHOD:
                  if(tls_data == IntPtr.Zero)
                  {
                  }
                  else
                  {
                    // An iterator MoveNext exit sends its record and then lowers the helper depth,
                    // in that order.
                    IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, "", -1 , duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                    strspan = Marshal.PtrToStringAnsi(spanPtr);
                    HelperThreadLocal.reduceHelperDepth();
                  }
                   break;
            default:
                 // Any callout id not handled above is reported as a plain exit with an empty
                 // backend name.
                 IntPtr defaultSpanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, "", -1 , duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
                 strspan = Marshal.PtrToStringAnsi(defaultSpanPtr);
                 break;
          }
        }
        else
        {
             // For all non-callouts continue, it can be event or partial instrumentation
             IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tls_data, functionId, 1, "", -1 , duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 , null, null, val, 0);
             // Plain methods are sent with an empty backend and -1, with the same duration and val
             // as any callout.
             strspan = Marshal.PtrToStringAnsi(spanPtr);
        }
     }
     catch ( Exception e )
     {
           // Failures from any branch, such as null arguments, bad casts or missing reflection
           // members, end here. They are logged with the top frame's file line number, which is 0
           // when no symbol information is loaded.
           int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
           Log(ConstantParams.WARNING, "Exception Occurred: For method: [" + methodNameStr + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception in : " + e.Message + "---line no=" + lineNo);
     }
    }
  }
}
}
