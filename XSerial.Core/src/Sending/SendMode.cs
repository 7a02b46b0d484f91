/*
 * Declares two send modes, and Text is the zero default.
 */
namespace XSerial.Core.Sending;

public enum SendMode
{
    Text,
    Hex,
}
