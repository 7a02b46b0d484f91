using System.Globalization;
using System.Text;

namespace XSerial.Core.Sending;

/// <summary>
/// The bytes of one send, or why the input cannot be sent. ErrorPosition indexes the input text
/// and is -1 when there is no error.
/// </summary>
public sealed record ComposedSend(byte[] Bytes, string? Error, int ErrorPosition);

/// <summary>Turns the send box's text into the bytes to send.</summary>
public static class SendComposer
{
    /// <summary>
    /// Text mode sends UTF-8 plus the line ending. Hex mode reads two-digit hex bytes with optional
    /// spaces between them and adds no line ending.
    /// </summary>
    public static ComposedSend Compose(string text, SendMode mode, LineEnding ending)
    {
        if (mode == SendMode.Text)
        {
            return new ComposedSend(Encoding.UTF8.GetBytes(text + EndingText(ending)), null, -1);
        }

        var bytes = new List<byte>();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == ' ')
            {
                continue;
            }

            // A byte needs two hex digits side by side; the error points at the first character
            // that cannot be part of one: a non-hex character, or a digit standing alone.
            int bad = !Uri.IsHexDigit(text[i]) ? i
                : i + 1 < text.Length && text[i + 1] != ' ' && !Uri.IsHexDigit(text[i + 1]) ? i + 1
                : -1;
            if (bad >= 0)
            {
                return Fail($"HEX 입력에 16진수가 아닌 글자 `{text[bad]}`가 있습니다 ({bad + 1}번째 글자).", bad);
            }

            if (i + 1 == text.Length || text[i + 1] == ' ')
            {
                return Fail($"HEX 바이트는 두 자리여야 합니다 ({i + 1}번째 글자).", i);
            }

            bytes.Add(byte.Parse(text.AsSpan(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            i++;
        }

        return new ComposedSend(bytes.ToArray(), null, -1);
    }

    /// <summary>The label the line-ending choice shows.</summary>
    public static string EndingLabel(LineEnding ending) => ending switch
    {
        LineEnding.Lf => "LF (\\n)",
        LineEnding.Cr => "CR (\\r)",
        LineEnding.CrLf => "CR+LF (\\r\\n)",
        _ => "없음",
    };

    private static string EndingText(LineEnding ending) => ending switch
    {
        LineEnding.Lf => "\n",
        LineEnding.Cr => "\r",
        LineEnding.CrLf => "\r\n",
        _ => string.Empty,
    };

    private static ComposedSend Fail(string error, int position) => new([], error, position);
}
