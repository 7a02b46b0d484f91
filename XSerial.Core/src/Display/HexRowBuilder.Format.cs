using System.Globalization;
using System.Text;

namespace XSerial.Core.Display;

public sealed partial class HexRowBuilder
{
    /// <summary>
    /// One row as hex pairs padded to 16 columns, then the bytes as ASCII with '.' for
    /// unprintables: "48 65 6C" then 13 empty columns, then "Hel".
    /// </summary>
    private static string Format(ReadOnlySpan<byte> row)
    {
        var text = new StringBuilder(BytesPerRow * 4 + 1);
        for (int i = 0; i < BytesPerRow; i++)
        {
            text.Append(i < row.Length ? row[i].ToString("X2", CultureInfo.InvariantCulture) : "  ").Append(' ');
        }

        text.Append(' ');
        foreach (byte value in row)
        {
            text.Append(value is >= 0x20 and < 0x7F ? (char)value : '.');
        }

        return text.ToString();
    }
}
