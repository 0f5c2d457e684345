/*
 * Reflection-based helpers that turn objects from data-access, logging and exception code into
 * strings or native calls without referencing their assemblies at compile time. One part reads
 * SqlCommand parameters and connection strings. One part passes thread-local data to a native
 * bridge and appends the string it returns to an application string. Another part builds a
 * pipe-separated Redis backend descriptor. SendExceptionData unpacks an exception into fields for
 * a native sender, and SerilogGetValue renders a Serilog event's template text with its property
 * values. Most failures are logged and turned into a null result rather than rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using ILRewriteProfilerHelper.Native;
using System.Diagnostics;
using System.Linq;




namespace ILRewriteProfilerHelper
{
  public partial class ProfilerHelper
  {

    #region ADO analysis
    private static string GetParameterValueForSql(object obj0)
    {
      Type type;
      PropertyInfo parametersProperty;
      ICollection collection;
      StringBuilder stringBuilder;
      string returnString;
      try
      {

        if (obj0 == null)
        {
          return null;
        }

        type = obj0.GetType();

        // Only the simple type name is compared, so any type called SqlCommand passes this check
        // whatever its namespace.
        if (!"SqlCommand".Equals(type.Name))
        {
          return null;
        }

        parametersProperty = type.GetProperties().First(p => p.Name == "Parameters");

        if (parametersProperty == null)
        {
          return null;
        }

        if (!"Microsoft.Data.SqlClient.SqlParameterCollection".Equals(parametersProperty.PropertyType.ToString()))
        {
          // A type can expose more than one property named Parameters, for instance when a derived
          // type hides a base one. The last match is tried before the type is given up on.
          parametersProperty = type.GetProperties().Last(p => p.Name == "Parameters");

          if (!"Microsoft.Data.SqlClient.SqlParameterCollection".Equals(parametersProperty.PropertyType.ToString()))
          {
            return null;
          }
        }

        collection = (ICollection)parametersProperty.GetValue(obj0);

        stringBuilder = new StringBuilder();
        returnString = null;

        foreach (object parameter in collection)
        {
          Type parameterType = parameter.GetType();
          PropertyInfo parameterNameProperty = parameterType.GetProperty("ParameterName");
          PropertyInfo parameterValueProperty = parameterType.GetProperty("Value");

          if (parameterNameProperty != null && parameterValueProperty != null)
          {
            string name = (string)parameterNameProperty.GetValue(parameter);
            object value = parameterValueProperty.GetValue(parameter);

            if (value == null)
            {
              // Only a real null becomes "NULL". DBNull.Value is not null here, and its ToString
              // gives an empty string.
              value = "NULL";
            }
            else
            {
              value = value.ToString();
            }

            returnString = String.Format("{0}: {1}", name, value);

            // The newline goes before every entry except the first, so the result never ends with
            // a separator.
            if (stringBuilder.Length != 0)
            {
              stringBuilder.AppendFormat("\n{0}", returnString);
            }
            else
            {
              stringBuilder.AppendFormat("{0}", returnString);
            }

          }
        }

        return stringBuilder.ToString();
      }
      catch (Exception ex)
      {
        StackTrace st = new StackTrace(ex, true);
        // Frame 0 of a trace built from the exception is the method that threw. Its line number is
        // 0 when no debug symbols are loaded.
        int line_no = st.GetFrame(0).GetFileLineNumber();
        Log(ConstantParams.ERROR, $"Exception Occurred: for thread id: [{Thread.CurrentThread.ManagedThreadId.ToString()}] Exception: [{ex.Message}---line no={line_no}");
        return null;
      }
    }
    #endregion

    #region backendName

    /// <summary>
    /// Hands this thread's TLS data to the native bridge and appends the ANSI string it returns to
    /// s1. The returned buffer is released with freePtr_Bridge after it has been copied. A zero
    /// pointer makes the whole call return null, not s1. A nonzero check puts back the newline that
    /// stringvalidatorfortopofp removed.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    public static String getTopoFP(String s1, int check)
    {
      IntPtr data_ptr = HelperThreadLocal.getTlsData();

      IntPtr ptr = NativeMethods.NDNF_Bridge(data_ptr);

      string result = "";

      if (ptr == IntPtr.Zero)
        return null;

      result = Marshal.PtrToStringAnsi(ptr);

      NativeMethods.freePtr_Bridge(ptr);

      if (check != 0)
      {
        return s1 + result + "\n";
      }
      else
      {
        return s1 + result;
      }
    }

    /// <summary>
    /// Strips one trailing "\n" and records that in check, so getTopoFP can restore it after
    /// appending its text. For example, "abc\n" becomes "abc" with check set to 1.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    public static String stringvalidatorfortopofp(String s,ref int check)
    {
      // Check if the string ends with "\n" and remove it if true
      if (s.EndsWith("\n"))
      {
        check = 1;
        return s.Substring(0, s.Length - 1);
      }

      return s;
    }

    /// <summary>
    /// Null or empty input returns null without calling the native bridge. Otherwise "abc\n" comes
    /// back as "abc" + native text + "\n".
    /// </summary>
    public static string getapplicationtstring(string origstr)
    {
      if(!String.IsNullOrEmpty(origstr))
      { 
        int check = 0;

        String valid_string;

        valid_string = ProfilerHelper.stringvalidatorfortopofp(origstr,ref check);

        string result = getTopoFP(valid_string, check);

        return result;
      }
      return null;
    }
    /// <summary>
    /// Follows Connection and then ConnectionString by reflection, and returns null at the first
    /// missing step.
    /// </summary>
    public static string getBackendNameCommandInstance(object args0)
    {
      Type type0 = args0.GetType();



      // DeclaredOnly limits the search to a Connection property declared on the runtime type
      // itself, so one inherited from a base class is not found.
      var connProperty = type0.GetProperty(
                      "Connection",
                      BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);


      if (connProperty == null)
        return null;



      var connectionObj = connProperty.GetValue(args0, null);


      if (connectionObj == null)
        return null;



      var csProperty = connectionObj.GetType().GetProperty("ConnectionString");


      if (csProperty == null)
        return null;



      string connectionString = csProperty.GetValue(connectionObj, null) as string;


      if (string.IsNullOrEmpty(connectionString))
        return null;



      return getBackendNameForSql(connectionString);
    }


    /// <summary>
    /// Builds a ten-field pipe-separated descriptor in which only the second and third fields (host
    /// and port) are filled.
    /// </summary>
    public static string getBackendNameRedis(object args0)
    {
      if (args0 == null)
      {
        Log(ConstantParams.WARNING, $"Input argument 'arg0' is null, Returning null.");
        return null;
      }


      string backendname = null;
      try
      {
        string hostname = "NA";
        string port = "NA";

        Type type0 = args0.GetType();

        PropertyInfo info = type0.GetProperty("Configuration", BindingFlags.Public | BindingFlags.Instance);

        // Without a Configuration property, the descriptor is still returned with host and port
        // left as "NA".
        if (info != null)
        {
          Object value = info.GetValue(args0);

          if (value == null)
          {
            Log(ConstantParams.WARNING, $"Configuration value is null, Returning null.");
            return null;
          }

          // "cache:6379" gives host "cache" and port "6379". Any further colon-separated parts are
          // ignored, and a value with no colon leaves both as "NA".
          string[] parts = ((String)value).Split(':');
          if (parts.Length >= 2)
          {
            hostname = parts[0];
            port = parts[1];
          }
        }
        // A failure inside the try, such as a Configuration value that is not a string, skips this
        // line, so null is returned.
        backendname = $"NA|{hostname}|{port}|NA|NA|NA|NA|NA|NA|NA";

      }
      catch (Exception ex)
      {
        Log(ConstantParams.ERROR, $"Failed to get Redis backendName Exception: {ex.Message}");
      }

      return backendname;
    }
    /// <summary>
    /// Backslash-escapes double quotes, backslashes, CR and LF, so a"b becomes a\"b. All other
    /// characters are copied unchanged.
    /// </summary>
    private static string EscapeCharacter(string s)
    {
      // The extra 10 characters of capacity cover a few escapes before the builder has to grow.
      StringBuilder sb = new StringBuilder(s.Length + 10); // little buffer

      foreach (char c in s)
      {
        switch (c)
        {
          case '"':
            sb.Append("\\\"");
            break;

          case '\n':
            sb.Append("\\n");
            break;

          case '\r':
            sb.Append("\\r");
            break;

          case '\\':
            sb.Append("\\\\");
            break;

          default:
            sb.Append(c);
            break;
        }
      }

      return sb.ToString();
    }

    #endregion End function

    #region exception analysis

    /// <summary>
    /// Reads everything through reflection so that any exception-shaped object works. The results
    /// go to the native sender along with the caller's TLS pointer.
    /// </summary>
    public static void SendExceptionData(nint tlsData, object args4)
    {
      try
      {
        Type type0 = args4.GetType();

        // Get message and stack trace from the exception
        string message = (string)type0.GetProperty("Message")!.GetValue(args4);
        string stackTrace = (string)type0.GetProperty("StackTrace")!.GetValue(args4);

        // Get the inner exception message (root cause) using reflection
        object innerException = args4.GetType().GetProperty("InnerException")?.GetValue(args4);
        // Only the message of the direct inner exception is used. Deeper nesting is not followed.
        string rootCause = innerException != null ? (string)innerException.GetType().GetProperty("Message")?.GetValue(innerException) : null;

        // If no root cause is found, use a placeholder text
        if (rootCause == null)
        {
          rootCause = "Root cause not found";
          Log(ConstantParams.WARNING, $"Root cause not found");
        }

        // Get the StackTrace object using reflection
        var stackTraceType = Type.GetType("System.Diagnostics.StackTrace");  // Get StackTrace type reflectively
        // The true argument asks for file and line information. Frame 0 is the throw site, and an
        // exception that was never thrown has no frames.
        var stackTraceInstance = Activator.CreateInstance(stackTraceType, args4, true);  // Create StackTrace instance
        var getFrameMethod = stackTraceType.GetMethod("GetFrame");  // Get the GetFrame method of StackTrace
        var frame = getFrameMethod.Invoke(stackTraceInstance, new object[] { 0 });  // Invoke GetFrame on StackTrace

        if (frame == null)
        {
          Log(ConstantParams.WARNING, $"No stack frame info available");
          return;
        }

        // Get file name, line number, method name, and class name using reflection
        var frameType = frame.GetType();
        string fileName = (string)frameType.GetMethod("GetFileName")?.Invoke(frame, null);
        int lineNumber = (int)frameType.GetMethod("GetFileLineNumber")?.Invoke(frame, null);

        string methodName = null;
        string fullClassName = null;

        var method = frameType.GetMethod("GetMethod")?.Invoke(frame, null);
        if (method != null)
        {
          var methodType = method.GetType();
          methodName = (string)methodType.GetProperty("Name")?.GetValue(method);

          object declaringType = methodType.GetProperty("DeclaringType")?.GetValue(method);
          fullClassName = declaringType?.GetType().GetProperty("FullName")?.GetValue(declaringType)?.ToString();
        }

        // The exception type name comes from the runtime type of args4. The class name comes from
        // the method in the first frame.
        NativeMethods.sendStackTraceDetails(tlsData, stackTrace, fileName, type0.FullName.ToString(), fullClassName, message, methodName, lineNumber, rootCause);
      }
      catch (Exception ex)
      {
        Log(ConstantParams.ERROR, $"Failed to capture exception {ex.Message}");
      }
    }
    #endregion End Function

    #region Serilog

    /// <summary>
    /// Returns the event's template text with each property token replaced by the property's string
    /// value. For example, "User {Name} left" with Name "bob" gives "User bob left". It returns
    /// null when there is no template text.
    /// </summary>
    public static string SerilogGetValue(object args1)
    {
      try
      {
        if (args1 == null)
          return null;

        object logEntry = args1;
        Type logType = logEntry.GetType();

        // Text Message Only (NO serialization)
        string template = null;

        // Reads the compiler-generated backing field behind an auto-property named
        // MessageTemplate, so the template is reached without the Serilog types.
        FieldInfo messageTemplateField = logType.GetField(
            "<MessageTemplate>k__BackingField",
            BindingFlags.NonPublic | BindingFlags.Instance);

        if (messageTemplateField != null)
        {
          object messageTemplateObj = messageTemplateField.GetValue(logEntry);
          if (messageTemplateObj != null)
          {
            PropertyInfo textProperty = messageTemplateObj.GetType().GetProperty(
                "Text",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            // Falls back to the template object's own ToString when there is no readable Text
            // property.
            template = textProperty?.GetValue(messageTemplateObj)?.ToString()
                       ?? messageTemplateObj.ToString();
          }
        }

        if (string.IsNullOrEmpty(template))
          return null;

        // Replace Properties manually (only scalar values)
        var properties = logType.GetProperty(
            "Properties",
            BindingFlags.Public | BindingFlags.Instance)?.GetValue(logEntry) as IDictionary;

        string result = template;

        if (properties != null)
        {
          foreach (DictionaryEntry entry in properties)
          {
            string key = entry.Key?.ToString();
            if (string.IsNullOrEmpty(key))
              continue;

            string valueString = "null";

            try
            {
              if (entry.Value != null)
              {
                Type valueType = entry.Value.GetType();

                // Serilog internal value type (avoid serialization)
                if (valueType.FullName == "Serilog.Events.ScalarValue")
                {
                  // A ScalarValue is unwrapped to its raw value so that its ToString formatting is
                  // not used. A null raw value renders as "null".
                  PropertyInfo valueProperty = valueType.GetProperty("Value");
                  object raw = valueProperty?.GetValue(entry.Value);
                  valueString = raw as string ?? raw?.ToString() ?? "null";
                }
                else
                {
                  // DO NOT serialize complex values
                  valueString = entry.Value.ToString();
                }
              }
            }
            catch
            {
              // If reading a value fails, its tokens are replaced with an empty string and the
              // other properties are still processed.
              valueString = "";
            }

            // Replace {@Key}, {$Key}, {Key}
            result = result
                .Replace("{@" + key + "}", valueString)
                .Replace("{$" + key + "}", valueString)
                .Replace("{" + key + "}", valueString);
          }
        }

        return result;
      }
      catch (Exception ex)
      {
        string functionName = "SerilogGetValue";
        int? lineNumber = new StackTrace(ex, true)
                            .GetFrame(0)?.GetFileLineNumber();

        Log(ConstantParams.ERROR,
            $"Exception in [{functionName}] thread [{Thread.CurrentThread.ManagedThreadId}] " +
            $"Exception: {ex.Message} --- line no={lineNumber}");

        return null;
      }
    }

    #endregion End
  }
}
