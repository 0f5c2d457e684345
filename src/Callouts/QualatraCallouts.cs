/*
 * Base class for reporting one instrumented call to the native bridge. A subclass's
 * beginCalloutImp and endCalloutImp decide whether to report, and this class keeps the record
 * fields and sends them through SendToNDC_Bridge. Init fills the record, beginCallout reports the
 * start and endCallout reports the end. When the call returns a Task, endCallout reports at once
 * with isCallOutDone 0 and reports twice more after the task finishes.
 */
using System;
using System.Threading.Tasks;
using ILRewriteProfilerHelper.Native;

namespace ILRewriteProfilerHelper.Callouts
{
  public abstract class QualatraCallouts
  {
    public IntPtr tlsData;
    public ulong finfo;
    public int eventType;
    public string query;
    public int statuscode;
    public Int64 methodWallTime;
    public ulong threadId;
    public int isCallOutDone;
    public string RequestNotificationPhase;
    public string DBQueryParam;
    public Int64 methodStartTime;
    public int hashCode;
    public string backendName;
    public abstract bool beginCalloutImp(object? args0, object? args1, object? args2, object? args3, object? args4, string methodName, ref string backendName, ref string query);
    public abstract bool endCalloutImp(object? args0, object? args1, object? args2, object? args3, object? args4, string methodName);

    /// <summary>
    /// Copies the call's values into the fields and clears backendName, so a name left from an
    /// earlier call never carries over.
    /// </summary>
    public void Init(IntPtr tlsData, ulong finfo, int eventType, string query, int statuscode, Int64 methodWallTime, ulong threadId, int isCallOutDone, string requestNotificationPhase,string dbQueryParam,Int64 methodStartTime,int hashCode)
    {
        this.tlsData = tlsData;
        this.finfo = finfo;
        this.eventType = eventType;
        this.query = query;
        this.statuscode = statuscode;
        this.methodWallTime = methodWallTime;
        this.threadId = threadId;
        this.isCallOutDone = isCallOutDone;
        this.RequestNotificationPhase = requestNotificationPhase;
        this.DBQueryParam = dbQueryParam;
        this.methodStartTime = methodStartTime;
        this.hashCode = hashCode;
        this.backendName = null;
    }

    /// <summary>
    /// Two defaults are not zero: statuscode becomes -1 and isCallOutDone becomes 1.
    /// </summary>
    public void Reset()
    {
        tlsData = IntPtr.Zero;
        finfo = 0;
        eventType = 0;
        query = null;
        statuscode = -1;
        methodWallTime = 0;
        threadId = 0;
        isCallOutDone = 1;
        RequestNotificationPhase = null;
        DBQueryParam = null;
        methodStartTime = 0;
        hashCode = 0;
        backendName = null;
    }

    public void beginCallout(object? args0, object? args1, object? args2, object? args3, object? args4, string methodName, ref string backendName, ref string query)
    {
      if(beginCalloutImp(args0, args1, args2, args3, args4, methodName,ref backendName, ref query))
      {
        // Keeps the name the subclass may have set through the ref parameter, so later sends for
        // this call carry it.
        this.backendName = backendName;
        sendToNDC();
      }
    }

    public void endCallout(object? args0, object? args1, object? args2, object? args3, object? args4, string methodName, object? returnValue, string query)
    {
      // onDone sends one report with the wall time since methodStartTime. For a Task result it
      // marks the call not done and keeps the fields for the report made after completion.
      Action onDone = () =>
      {
        methodWallTime = PerfCounter.Duration(methodStartTime);
        if (returnValue is Task)
        {
          isCallOutDone = 0;
        }
        sendToNDC();
        if (returnValue is not Task) // Dont clear the delayed callout
        {
          Reset();
        }
      };
      // onTaskSuccess sends a start-style report (eventType 0, wall time 0), then a final one
      // (eventType 1, isCallOutDone 1, measured time), then resets.
      Action onTaskSuccess = () =>
      {
        eventType = 0;
        //backendName and query are inverted
        backendName = this.query;
        this.query = query;
        methodWallTime = 0;
        sendToNDC();
        isCallOutDone = 1;

        this.query = backendName;
        eventType = 1;
        methodWallTime = PerfCounter.Duration(methodStartTime);
        sendToNDC();
        Reset();
      };
      if(endCalloutImp(args0, args1, args2, args3, args4, methodName))
      {
        onDone();
      }
      var task = returnValue as Task;
      if (task != null)
      {
        int hashCode = (args0 != null) ? args0.GetHashCode() : 0;
        if(endCalloutImp( args0,  args1,  args2,  args3,  args4, methodName))
        {
          // onTaskSuccess is passed as the completion action, so it runs after the task ends
          // whether it succeeded, faulted or was cancelled. A failure also goes to the default
          // error logger.
          TaskCompletionHandler.Handle(task, null,null,onTaskSuccess);
        }
      }
    }

    /// <summary>
    /// Logs the fields at warning level, then hands them to the native bridge; returnVal starts at
    /// 0 on each call, and callers ignore the result.
    /// </summary>
    private IntPtr sendToNDC()
    {
      ProfilerHelper.Log(ConstantParams.WARNING, $"[QualatraCallouts] sendToNDC invoked with tlsData: {tlsData}, finfo: {finfo}, eventType: {eventType}, query/backendName: {query}, statuscode: {statuscode}, methodWallTime: {methodWallTime}, threadId: {threadId}, isCallOutDone: {isCallOutDone}, RequestNotificationPhase: {RequestNotificationPhase}, DBQueryParam: {DBQueryParam}, hashCode: {hashCode}");
      int returnVal = 0;
      return NativeMethods.SendToNDC_Bridge(tlsData, finfo, eventType, query, statuscode, methodWallTime, threadId, isCallOutDone, RequestNotificationPhase, DBQueryParam, methodStartTime, backendName, ref returnVal, 1, hashCode);
    }
  }
}
