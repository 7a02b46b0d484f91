/*
 * Checks SendComposer: text goes out as UTF-8 plus the chosen line ending, hex accepts digit pairs
 * with or without spaces and ignores the ending, and malformed hex yields no bytes, an error and
 * the index where it went wrong.
 */
using System.Text;
using XSerial.Core.Sending;

namespace XSerial.Core.Tests;

public sealed class SendComposerTests
{
    [Theory]
    [InlineData(LineEnding.None, "안녕")]
    [InlineData(LineEnding.Lf, "안녕\n")]
    [InlineData(LineEnding.Cr, "안녕\r")]
    [InlineData(LineEnding.CrLf, "안녕\r\n")]
    public void TextIsUtf8WithTheLineEnding(LineEnding ending, string expected)
    {
        ComposedSend composed = SendComposer.Compose("안녕", SendMode.Text, ending);
        Assert.Equal(Encoding.UTF8.GetBytes(expected), composed.Bytes);
        Assert.Equal((null, -1), (composed.Error, composed.ErrorPosition));
    }

    [Theory]
    [InlineData("48 65 6c")]
    [InlineData("48656C")]
    [InlineData(" 4865  6C ")]
    public void HexReadsBytesWithOrWithoutSpacesAndNoEnding(string text)
    {
        ComposedSend composed = SendComposer.Compose(text, SendMode.Hex, LineEnding.CrLf);
        Assert.Equal(new byte[] { 0x48, 0x65, 0x6C }, composed.Bytes);
        Assert.Null(composed.Error);
    }

    /// <summary>
    /// In "41 4G" the G is at index 4, in "41 G4" at 3, a lone trailing 4 is at 3, and in "4 1" the
    /// half byte at 0 fails because a space cannot split a pair.
    /// </summary>
    [Theory]
    [InlineData("41 4G", 4)]
    [InlineData("41 G4", 3)]
    [InlineData("41 4", 3)]
    [InlineData("4 1", 0)]
    public void HexErrorPointsAtTheFirstCharacterOutsideAByte(string text, int position)
    {
        ComposedSend composed = SendComposer.Compose(text, SendMode.Hex, LineEnding.None);
        Assert.NotNull(composed.Error);
        Assert.Equal(position, composed.ErrorPosition);
        Assert.Empty(composed.Bytes);
    }
}
