/*
 * Declares four line-ending choices, and None is the zero default.
 */
namespace XSerial.Core.Sending;

public enum LineEnding
{
    None,
    Lf,
    Cr,
    CrLf,
}
