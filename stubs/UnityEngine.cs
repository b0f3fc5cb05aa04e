// Stand-in for the Unity engine (UnityEngine): objects, coroutine waits and the
// Debug log, which goes through DebugLogHandler to the console.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine {
/// <summary>
/// Every Debug call reaches one handler that prints to the console, with the context's name in
/// brackets; WaitForSeconds ignores its delay, unlike Unity.
/// </summary>
public class Object {
    public string name;
}

public class MonoBehaviour : Object { }

public sealed class WaitForSeconds {
    public WaitForSeconds(float seconds) { }
}

public enum LogType { Error, Assert, Warning, Log, Exception }

public static class Debug {
    private static readonly DebugLogHandler handler = new();

    public static void Log(object message, Object context = null) =>
        handler.LogFormat(LogType.Log, context, "{0}", new[] { message });

    public static void LogError(object message, Object context = null) =>
        handler.LogFormat(LogType.Error, context, "{0}", new[] { message });

    public static void LogException(Exception exception, Object context = null) =>
        handler.LogException(exception, context);
}

internal sealed class DebugLogHandler {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LogFormat(LogType logType, Object context, string format, object[] args) {
        Console.WriteLine("[Unity " + logType + "] " + string.Format(format, args) + Of(context));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LogException(Exception exception, Object context) {
        Console.WriteLine("[Unity Exception] " + exception.GetType().Name + ": " + exception.Message +
                          Of(context));
    }

    private static string Of(Object context) => context == null ? "" : " (" + context.name + ")";
}
} // namespace UnityEngine
