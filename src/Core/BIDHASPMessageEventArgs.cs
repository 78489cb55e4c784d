/*
 * Carries one log message with its level and an optional causing exception, and renders it as text
 * that includes the whole chain of inner exceptions.
 */
namespace RENSAREN.Net.BIDHASP.Core;

public class BIDHASPMessageEventArgs : EventArgs
{
    public string Message { get; }
    public BIDHASPMessageLevel Level { get; }
    public Exception? Cause { get; }

    public BIDHASPMessageEventArgs(BIDHASPMessageLevel level, string message, Exception? cause = null)
    {
        Level = level;
        Message = message;
        Cause = cause;
    }

    public override string ToString()
    {
        string causeDetails;
        if (Cause != null)
        {
            causeDetails = DetailStackTraceRecursively(Cause);
        }
        else
        {
            causeDetails = string.Empty;
        }
        // With no cause the text is just "[Level] Message". Otherwise the cause details follow
        // after " | Cause: ".
        return string.IsNullOrEmpty(causeDetails) ? $"[{Level}] {Message}" : $"[{Level}] {Message} | Cause: {causeDetails}";
    }

    /// <summary>
    /// Each nested InnerException is indented two spaces more than its parent, so depth 2 gets four
    /// spaces. The recursion stops at the first exception that has no inner one.
    /// </summary>
    private string DetailStackTraceRecursively(Exception ex, int indentLevel = 0)
    {
        if (ex == null)
            return string.Empty;

        string indent = new string(' ', indentLevel * 2);
        string details = $"{indent}Exception Type: {ex.GetType().FullName}\n{indent}Message: {ex.Message}\n{indent}Stack Trace: {ex.StackTrace}\n";

        if (ex.InnerException != null)
        {
            details += $"{indent}Inner Exception:\n{DetailStackTraceRecursively(ex.InnerException, indentLevel + 1)}";
        }

        return details;
    }
}
