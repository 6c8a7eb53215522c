using ESC_POS_USB_NET.Printer;

internal static class PrinterHelpers
{
    /// <summary>
    /// Width of a printed line in characters.
    /// </summary>
    private const int LineWidth = 42;

    /// <summary>
    /// Builds one line with left at its start and right at its end, padded with spaces to the
    /// line width. When the two don't fit with a space between them, both are kept whole, one
    /// space apart.
    /// </summary>
    public static string TextoExtremos(this Printer printer, string left, string right)
    {
        int spaces = LineWidth - (left ?? "").Length - (right ?? "").Length;
        return left + new string(' ', spaces > 0 ? spaces : 1) + right;
    }
}
