/// <summary>
/// Extracts a line number from the text after the last space in an exception's stack trace.
/// </summary>
internal static class ExceptionHelpers
{
    public static int LineNumber(this System.Exception ex)
    {
        int ln;
        int p = ex.StackTrace.LastIndexOf(" ");
        if (p > -1)
        {
            string s = ex.StackTrace.Substring(p + 1);
            if (int.TryParse(s, out ln)) return ln;
        }
        // Reached when the trace has no space or its final token isn't an integer.
        return -1;
    }
}
