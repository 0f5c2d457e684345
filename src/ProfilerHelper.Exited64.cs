/*
 * Runs when an instrumented method returns and reports that exit to native code. It gets the
 * thread's native data and looks up the method's name and callout kind by function id, caching
 * both in methodNameMap and calloutMap so later exits skip the native calls. It then measures the
 * elapsed time and calls SendToNDC_BridgeCore with arguments chosen by callout kind and by
 * method-name prefix. When a Task is returned, the task goes to TaskCompletionHandler and the exit
 * is reported with flag 0, so the result is reported when the task finishes. Request-entry and
 * some async paths lower the helper depth and free the thread's native data once the depth reaches
 * zero and the native end flag is set.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using ILRewriteProfilerHelper.Native;
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using System.Security;
using ILRewriteProfilerHelper.Callouts;
using System.Data;
using ILRewriteProfilerHelper.Callouts.Implementations;
using System.Diagnostics.Tracing;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using System.Threading.Tasks.Dataflow;
using ILRewriteProfilerHelper.cHelper;

namespace ILRewriteProfilerHelper
{
public partial class ProfilerHelper
{
    // This function is to be called by the on-exit hook after the function leaves.
    [SecuritySafeCritical]
    public static void MgdExitedFunction64(UInt32 methodId, Int64 functionInfo, Int64 starttime, object args0, object args1, object args2, object args3, object args4, string backendName, object returnValue, string query)
    {
        // A zero pointer means this thread has no native tracking data, so nothing is reported and
        // no cache is touched.
        IntPtr tlsData = HelperThreadLocal.getTlsData();
        if(tlsData == IntPtr.Zero) {
           return; 
        }
       string methodName = null;
       // The function id is the key for both caches and is passed to every native call below.
       ulong fId = (UInt64)functionInfo;
       IntPtr methodNamePtr = IntPtr.Zero;
       // This lookup comes before the try block, so an exception in getName or the string
       // conversion is not caught by the handler at the end of the method. Only the first exit of
       // a function asks native code for its name.
       if(methodNameMap.ContainsKey(fId)) {
          methodName = methodNameMap[fId];
       } else {
          methodNamePtr = NativeMethods.getName(fId);	   
          methodName = Marshal.PtrToStringAnsi(methodNamePtr);
	  methodNameMap[fId] = methodName;
       }    
       try {
         // Every report below carries this elapsed time, together with the original starttime.
         long durationTick = PerfCounter.Duration(starttime);
         int calloutInfo = 0;
         // The callout kind is cached the same way. A value of 0 skips the switch and takes the
         // plain report at the end.
         if(calloutMap.ContainsKey(fId)) {
            calloutInfo = calloutMap[fId];
         } else {
           calloutInfo = NativeMethods.isCallOut(fId);
           calloutMap[fId] = calloutInfo;
         }
         // The non-zero value is cast to callouts. A value with no matching case reaches default,
         // which sends the same report as a non-callout method.
         if(calloutInfo != 0) {
           switch((callouts)calloutInfo) {
             
             case callouts.HTTP_ENTRY:
             #region HttpEntry
	       // ASP.NET Core request entry: the exit reports the response status code and then
	       // unwinds the helper depth for this request.
	       if(methodName.StartsWith("Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync(")) {
	          try{
	            int depth = 0;
	            int httpStatusCode = 0;
	    // The hosting context argument exposes HttpContext only through reflection here. Without
	    // one, 0 is sent as the status code, and the depth and TLS data are still released below.
	    var httpContext = args1?.GetType().GetProperty("HttpContext")?.GetValue(args1, null) as HttpContext;
	    if(httpContext == null)
	    {
               Log(ConstantParams.WARNING, "Leave:HttpContext is passed null for method: [" + methodName + "]");
            }
            else
            {
            httpStatusCode = httpContext.Response.StatusCode;
            }
            //fromrequestbridge
            try{
                 // The status code goes in the slot where other branches pass 200 or -1, with flag
                 // 0. If this call fails, the failure is logged and the depth bookkeeping below
                 // still runs.
                 IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, "", httpStatusCode, durationTick, (ulong)Thread.CurrentThread.ManagedThreadId, 0,null, null, starttime, 0);
	         strspan = Marshal.PtrToStringAnsi(ptr);
	         }catch (Exception e)  
                 {
                    Log(ConstantParams.WARNING, "Leave:currentNotification for method: [" + methodName + "]");
		 }
		 //fromrequestbridge
	        try{
		// Depth is lowered after the report. The native data is freed only when depth is 0 or less
		// and getEndfpFlag returns 1. For example, an exit that takes depth from 2 to 1 keeps the
		// block for the outer frame.
		HelperThreadLocal.reduceHelperDepth();
		depth  =  (int)HelperThreadLocal.getHelperDepth();
		int endfpFlag = NativeMethods.getEndfpFlag(tlsData);
		if((depth <= 0) && (endfpFlag == 1))
                {
                    NativeMethods.freeTLSData(tlsData);
		}
	      }catch (Exception e)  
              {
	      }
	    }catch (Exception e)  
            {
               // GetFileLineNumber gives 0 when no symbol information is available, so the logged
               // line number can read 0.
               int line = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
               Log(ConstantParams.WARNING, "Leave:Exception for method: [" + methodName + "] " + e.Message + "---line no=" + line);
            }
            }else if(methodName.StartsWith("System.Web.HttpRuntime.ProcessRequestNoDemand(")){
                        // On the classic ASP.NET path the status code is always sent as 0. There
                        // is no inner try here, so exceptions go to the outer handler.
                        int depth = 0;
	                int httpStatusCode = 0;
	                //fromrequestbridge
	        	IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, "", httpStatusCode, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null,null,starttime, 0);
	                strspan = Marshal.PtrToStringAnsi(ptr);
		        //fromrequestbridge
	              	HelperThreadLocal.reduceHelperDepth();
                        IntPtr helperDepth =  HelperThreadLocal.getHelperDepth();
                        depth  =  helperDepth.ToInt32();
		        int endfpFlag = NativeMethods.getEndfpFlag(tlsData);
                        // The rule is the same as for the ASP.NET Core branch: free only when
                        // depth is at or below zero and the end flag is 1.
                        if(depth <= 0)
                        {
                          if(endfpFlag == 1) {
			  NativeMethods.freeTLSData(tlsData);
                          }
                        }
              }
             #endregion HttpEntry
             break;
            case callouts.ASYNC_CALL:
             #region AsyncCall
             // Request-stream calls are reported with status -1 and flag 0. They do not change the
             // depth.
             if(methodName.StartsWith("System.Net.HttpWebRequest.GetRequestStream(")||methodName.StartsWith("System.Net.HttpWebRequest.BeginGetRequestStream(")){
	                IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, "", -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 0,null, null, starttime, 0);
	        	strspan = Marshal.PtrToStringAnsi(ptr);	
	     }else if(methodName.StartsWith("System.Threading.IThreadPoolWorkItem.ExecuteWorkItem(")){
		 // A thread-pool work item only lowers the depth. Nothing is sent to native code for it.
		 HelperThreadLocal.reduceHelperDepth();
	     } else if(methodName.StartsWith("System.ServiceModel.Activation.HostedHttpRequestAsyncResult.OnBeginRequest(")) {
	        // Here the depth is lowered before the report, not after it as on the request-entry
	        // paths.
	        HelperThreadLocal.reduceHelperDepth();
	        IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, "", -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 0,null, null, starttime, 0);
	        strspan = Marshal.PtrToStringAnsi(ptr);
	     }else if(methodName.StartsWith("NLog.Logger.Error(")) {
                IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, "", -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 0,null, null, starttime, 0);
	        strspan = Marshal.PtrToStringAnsi(ptr);
	     }else if(methodName.StartsWith("Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionManager.HandleException(")) {
                IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, "", -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 0,null, null, starttime, 0);
	        strspan = Marshal.PtrToStringAnsi(ptr);
	     }
	     #endregion AsyncCall
            break;
           case callouts.HTTP_CALLOUT: // HttpClientHandler SendAsync.
               #region HttpCallout
               // The instance's runtime type chooses between the HttpClient path and the
               // HttpWebRequest path. If args0 is null this throws, and the outer handler logs it.
               var instanceType = args0.GetType();
               if (instanceType == null)
               {
                    Log(ConstantParams.WARNING,"Type of args[0] returned as null so breaking.");
                  break;
               }
               bool isHttpClientRequest = false;
               // The match is on the end of the full type name, so HttpClient, HttpClientHandler
               // and SocketsHttpHandler all take the HttpClient path.
               if (instanceType.FullName.EndsWith("System.Net.Http.HttpClient") || instanceType.FullName.EndsWith("System.Net.Http.HttpClientHandler") || instanceType.FullName.EndsWith("System.Net.Http.SocketsHttpHandler")) {
                  isHttpClientRequest = true;
               }
               if(isHttpClientRequest){
                if(methodName.StartsWith("System.Net.Http.HttpClient.SendAsync(") || methodName.StartsWith("System.Net.Http.HttpClientHandler.SendAsync(") || methodName.StartsWith("System.Net.Http.HttpClient.GetAsync(") ||methodName.StartsWith("System.Net.Http.SocketsHttpHandler.SendAsync(")){
		  // A wrong argument type throws InvalidCastException, which is caught by the outer
		  // handler. A null argument passes the cast and leaves the case at the check below.
		  HttpRequestMessage request = (HttpRequestMessage)args1;
		  if (request == null)
		  {
                     Log(ConstantParams.ERROR,"Enter:HttpClient instance is passed null");
		     break;
	          }
		  // When returnValue is a Task, TaskCompletionHandler reports its completion, so this exit
		  // goes out with flag 0. A null returnValue keeps flag 1. For example, SendAsync returns
		  // a Task, which gives 0.
		  int complete = 1;
		  if (returnValue != null) {
		    Task res = (Task)returnValue;
		    TaskCompletionHandler.Handle(res, tlsData, fId, backendName, (ulong)Thread.CurrentThread.ManagedThreadId, null,starttime,0,query);
		    complete = 0;
		  }
	          // Status 200 is a fixed value sent at method exit; it is not read from any response.
	          // The request URI's OriginalString is also passed.
	          IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, backendName, 200, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, complete,request.RequestUri.OriginalString, null, starttime, 0);
	         strspan = Marshal.PtrToStringAnsi(ptr);
                 }
                }else{
                  if(methodName.StartsWith("System.Net.HttpWebRequest.GetResponse(") || methodName.StartsWith("System.Net.HttpWebRequest.BeginGetResponse(")){
                    var hwr = (HttpWebRequest)args0;
                    if(hwr == null)
		    {
	  	      Log(ConstantParams.WARNING, "Leave:HttpWebRequest instance is passed null for System.Net.HttpWebRequest.GetResponse");
		      break;
		    }
		    // The "CallOutDone" header marks the request after the first exit. So only the first
		    // GetResponse or BeginGetResponse exit for the same request object sends flag 1; a
		    // later exit finds the header and sends 0.
		    int first_entry_flag = 0;
	            if(string.IsNullOrEmpty(hwr.Headers.Get("CallOutDone"))){
	              first_entry_flag = 1;
	              hwr.Headers.Add("CallOutDone", "1");
	            }
		    IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, backendName, 200, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, first_entry_flag, hwr.RequestUri.OriginalString,null, starttime, 0);
	            strspan = Marshal.PtrToStringAnsi(ptr);
	          }
	      }
	      #endregion HttpCallout
	      break;
            case callouts.REDIS:
              #region Redis
              // The hash code of args0 goes both to TaskCompletionHandler and to the native call,
              // so both reports carry the same instance hash. A null args0 throws here, and the
              // outer handler catches it.
              int redisComplete = 1;
	      if (returnValue != null) {
	         redisComplete = 0;
	         Task res = (Task)returnValue;
	         TaskCompletionHandler.Handle(res, tlsData, fId, backendName, (ulong)Thread.CurrentThread.ManagedThreadId, null,starttime,args0.GetHashCode(),query);
	      }
	      NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, backendName, -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, redisComplete, null, null, starttime, args0.GetHashCode());
              break;
	      #endregion Redis
	    case callouts.MSSQL_CALLOUT:
              #region MicrosoftDataSqlClientSqlCommand
             // Synchronous SQL command calls always report with flag 1 and the instance hash of
             // args0.
             if(methodName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.RunExecuteReader(")||methodName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReader(") || methodName.StartsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery(")){ 
		
		IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, backendName, -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, args0.GetHashCode());
		strspan = Marshal.PtrToStringAnsi(ptr);
	     }else if (methodName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteNonQueryAsync(") || methodName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReaderAsync(") || methodName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.InternalExecuteReaderAsync(") || methodName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteScalarAsync(") || methodName.StartsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteXmlReaderAsync(")){
                int complete = 1;
                if (returnValue != null) {
                 Task res = (Task)returnValue;
                 TaskCompletionHandler.Handle(res, tlsData, fId, backendName, (ulong)Thread.CurrentThread.ManagedThreadId, null,starttime,args0.GetHashCode(),query);
                 complete = 0;
                }
                IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, backendName, -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, complete, null, null, starttime, args0.GetHashCode());
                strspan = Marshal.PtrToStringAnsi(ptr);
              }
            break;
            #endregion MicrosoftDataSqlClientSqlCommand
	    case callouts.MYSQL_CALLOUT:
              #region MySQL.Data.MySqlClient.MySqlCommand
              // For MySQL the synchronous ExecuteReader reports with flag 1. The pointer returned
              // by the native call is not read, so strspan is not updated on this path.
              if(methodName.StartsWith("MySqlConnector.MySqlCommand.ExecuteReader(")){
		NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, backendName, -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, args0.GetHashCode());
              }else if (methodName.StartsWith("MySqlConnector.MySqlCommand.ExecuteNonQueryAsync(") || methodName.StartsWith("MySqlConnector.MySqlCommand.ExecuteScalarAsync(") || methodName.StartsWith("MySqlConnector.MySqlCommand.ExecuteReaderAsync(") || methodName.StartsWith("MySqlConnector.MySqlCommand.ExecuteDbDataReaderAsync(") || methodName.StartsWith("MySql.Data.MySqlClient.MySqlCommand.ExecuteReaderAsync(")){
                  int complete = 1;
                  if (returnValue != null) {
                    Task res = (Task)returnValue;
                    TaskCompletionHandler.Handle(res, tlsData, fId, backendName, (ulong)Thread.CurrentThread.ManagedThreadId, null,starttime,args0.GetHashCode(),query);
                    complete = 0;
                  }
                  NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, backendName, -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, complete, null, null, starttime, args0.GetHashCode());
               }
            break;
            #endregion MySQL.Data.MySqlClient.MySqlCommand
            // Npgsql uses the same split as MySQL: a synchronous reader with flag 1, and async
            // calls following the Task rule.
            case callouts.PG:
              if(methodName.StartsWith("Npgsql.NpgsqlCommand.ExecuteReader(")){
		NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, backendName, -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, args0.GetHashCode());
              } else if(methodName.StartsWith("Npgsql.NpgsqlCommand.ExecuteNonQueryAsync(") || methodName.StartsWith("Npgsql.NpgsqlCommand.ExecuteScalarAsync(") || methodName.StartsWith("Npgsql.NpgsqlCommand.ExecuteDbDataReaderAsync(") || methodName.StartsWith("Npgsql.NpgsqlCommand.ExecuteReaderAsync(")){
                  int complete = 1;
                  if (returnValue != null) {
                    Task res = (Task)returnValue;
                    TaskCompletionHandler.Handle(res, tlsData, fId, backendName, (ulong)Thread.CurrentThread.ManagedThreadId, null,starttime,args0.GetHashCode(),query);
                    complete = 0;
                  }
                  NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, backendName, -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, complete, null, null, starttime, args0.GetHashCode());
              }
            break;
	    // The MongoDB case works through the shared singleton. Init gets the values that other
	    // branches pass to native code, and it is called before endCallout, which gets the raw
	    // arguments, the return value and the query.
	    case callouts.MONGO_DB: //Call OUT for MongoDb callout
	     QualatraCalloutMongo mongoInstance = QualatraCalloutMongo.Instance;
	     mongoInstance.Init(tlsData, fId, 1, backendName, -1, durationTick, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, 0);
             mongoInstance.endCallout(args0, args1, args2, args3, args4, methodName, returnValue, query);
              break;
            // Cosmos uses the same two-step pattern on its own singleton: Init first, then
            // endCallout.
            case callouts.COSMOS_DB: //Call OUT for Cosmos  callout
	      QualatraCalloutCosmos cosmosInstance = QualatraCalloutCosmos.Instance;
	      cosmosInstance.Init(tlsData, fId, 1, backendName, -1, durationTick, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, 0);
              cosmosInstance.endCallout(args0, args1, args2, args3, args4, methodName, returnValue, query);
              break;
	    case callouts.ORACLE: //OracleClient under "System.Data.OracleClient.OracleCommand" and Oracle.ManagedDataAccess.Client uses "Oracle.ManagedDataAccess.Client.OracleCommand"
	      // System.Data.OracleClient and Oracle.ManagedDataAccess are matched by separate
	      // prefixes. Both synchronous groups report with flag 1.
	      if(methodName.StartsWith("System.Data.OracleClient.OracleCommand.ExecuteReader(") || methodName.StartsWith("System.Data.OracleClient.OracleCommand.ExecuteNonQueryInternal(")){
	      IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, backendName, -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, args0.GetHashCode());
	      strspan = Marshal.PtrToStringAnsi(ptr);
	    } else if(methodName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReader(") || methodName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQuery(")) {
	      IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, backendName, -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, args0.GetHashCode());
	      strspan = Marshal.PtrToStringAnsi(ptr);
	    } else if (methodName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQueryAsync(") || methodName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReaderAsync(") || methodName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteScalarAsync(") || methodName.StartsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteXmlReaderAsync(")) {
	          int complete = 1;
	          if (returnValue != null) {
		    Task res = (Task)returnValue;
		    TaskCompletionHandler.Handle(res, tlsData, fId, backendName, (ulong)Thread.CurrentThread.ManagedThreadId, null,starttime,args0.GetHashCode(),query);
		    complete = 0;
		  }
		  IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, backendName, -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, complete, null, null, starttime, args0.GetHashCode());
	      }
	    break;
	    // A custom-log callout sends nothing at exit.
	    case callouts.CUSTOM_LOG:
	      #region CustomLog
	      break;
	      #endregion CustomLog
            #region RabbitMQConsumeAndPublish
	    // A custom entry passes methodName where other branches pass the backend name, and then
	    // closes the flow with endFP_Bridge. strspan ends up holding the result of the second
	    // call.
	    case callouts.CUSTOM_ENTRY: //only endfp
              IntPtr methodSpanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, methodName, -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, 0);
              strspan = Marshal.PtrToStringAnsi(methodSpanPtr);
              IntPtr endPtr = NativeMethods.endFP_Bridge(tlsData, fId, 0, starttime);
              strspan = Marshal.PtrToStringAnsi(endPtr);

            break;
	    case callouts.RABBITMQ_CALLOUT:
	      // BasicConsume and BasicPublish exits both report with flag 1 and backendName. The
	      // instance hash argument here is 0.
	      if(methodName.StartsWith("RabbitMQ.Client.Impl.ModelBase.BasicConsume(")) {
	      string exchange = args1.ToString();
	      IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, backendName, -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, 0);
	      strspan = Marshal.PtrToStringAnsi(ptr);

              }else if(methodName.StartsWith("RabbitMQ.Client.Impl.ModelBase.BasicPublish(")) {
	      string exchange = args2.ToString();
	      IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, backendName, -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 1, null, null, starttime, 0);
	      strspan = Marshal.PtrToStringAnsi(ptr);
              }
              break;
            #endregion RabbitMQConsumeAndPublish
	    // A transaction exit frees the thread's native data without checking depth or the end
	    // flag, so later exits on this thread find no data.
	    case callouts.TX_EXIT://TlsData free
	      NativeMethods.freeTLSData(tlsData);
	      break;
	    case callouts.MOVENEXT_METHOD:
              #region MoveNext
	      if(tlsData == IntPtr.Zero)
	      {
		break;
	      }
	      // A MoveNext exit is reported with flag 0 before the depth is lowered. The native data
	      // is never freed here, even when the depth reaches zero.
	      IntPtr moveNextSpanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, "", -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 0,null, null, starttime, 0);
	      strspan = Marshal.PtrToStringAnsi(moveNextSpanPtr);
              HelperThreadLocal.reduceHelperDepth();
              break;
            #endregion MoveNext
	    default:
	      // Callout kinds with no case of their own are reported like ordinary methods: empty
	      // backend, status -1, flag 0.
	      IntPtr defaultSpanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, "", -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 0,null, null, starttime, 0);
	      strspan = Marshal.PtrToStringAnsi(defaultSpanPtr);
              break;
          }
         }else {
	  // Methods that are not callouts get this one plain exit report.
	  IntPtr ptr = NativeMethods.SendToNDC_BridgeCore(tlsData, fId, 1, "", -1, durationTick, (UInt64)Thread.CurrentThread.ManagedThreadId, 0,null, null, starttime, 0);
	  strspan = Marshal.PtrToStringAnsi(ptr);
	}
        return;
      }catch (Exception e)  
      {
        // The line number comes from the innermost frame of the exception. The method then returns
        // normally, so the instrumented caller never sees the exception.
        int lineNo = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
        Log(ConstantParams.WARNING, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception in : " + e.Message + "---line no=" + lineNo);

      }
    }
}

}
