// The sent half of the unified log: a send is decoded as UTF-8 and split
// into one display line per line of text.
using System.Text;
using XSerial.Core.Records;
using XSerial.Core.Text;

namespace XSerial.Core.Display;

public static class SentText
{
    public const string Prefix = "» ";

    public static List<string> Lines(ReadOnlySpan<byte> data)
    {
        // Controls other than CR, LF and TAB are shown as symbols, and Flush shows a send that ends
        // mid-character as \xNN instead of dropping it.
        var decoder = new Utf8DisplayDecoder(symbolizeControls: true);
        var text = new StringBuilder();
        decoder.Decode(data, text);
        decoder.Flush(text);

        var lines = new List<string>();
        int start = 0;

        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] is '\n' or '\r')
            {
                lines.Add(text.ToString(start, i - start));

                // CR LF counts as one break, while a lone CR or LF each end a line, so "a\r\nb"
                // gives two lines, not three.
                if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                start = i + 1;
            }
        }

        // Text after the last break is a line of its own; a trailing break adds no empty line.
        if (start < text.Length)
        {
            lines.Add(text.ToString(start, text.Length - start));
        }

        // An all-empty send is still one line: the `»` itself says that
        // something was sent.
        if (lines.Count == 0)
        {
            lines.Add(string.Empty);
        }

        return lines;
    }
}
