using System.Text;
 
namespace XSerial.Core.Text;
 
/// <summary>
/// 텍스트 보기용 점진적 UTF-8 해석기. UTF-8 다중 바이트열이 패킷 경계에서 잘려 도착해도
/// 바이트를 저장했다가 이어 붙여 완성한 뒤에 그린다. 불완전하거나 잘못된 UTF-8 바이트는
/// 손실 없이 \xNN 으로 표시한다.
/// </summary>
public sealed class Utf8DisplayDecoder
{
    /// <summary>
    /// Sized for the longest UTF-8 sequence (4 bytes); while bytes are held, _expected is 2, 3 or
    /// 4.
    /// </summary>
    private readonly byte[] _pending = new byte[4];
    private readonly bool _symbolizeControls;
    private int _pendingCount;
    private int _expected;
 
    public Utf8DisplayDecoder(bool symbolizeControls = true)
    {
        _symbolizeControls = symbolizeControls;
    }
 
    /// <summary>새로 도착한 바이트를 해석해 화면 문자열을 output 에 덧붙인다.</summary>
    public void Decode(ReadOnlySpan<byte> input, StringBuilder output)
    {
        foreach (var b in input)
            Push(b, output);
    }
 
    /// <summary>연결 종료 시 남은 미완성 바이트를 표시한다(손실 없음).</summary>
    public void Flush(StringBuilder output) => EmitPendingAsInvalid(output);
 
    /// <summary>
    /// Unlike Flush, this drops any held bytes without displaying them.
    /// </summary>
    public void Reset()
    {
        _pendingCount = 0;
        _expected = 0;
    }
 
    private void Push(byte b, StringBuilder output)
    {
        // Held bytes exist only after a valid lead byte, so each next byte either extends that
        // sequence or ends it as invalid.
        if (_pendingCount > 0)
        {
            if (IsValidContinuation(b))
            {
                _pending[_pendingCount++] = b;
                if (_pendingCount == _expected)
                {
                    EmitCodePoint(Compose(), output);
                    _pendingCount = 0;
                }
                return;
            }
            // 이어질 수 없는 바이트: 쥐고 있던 것은 무효, 새 바이트는 시작으로 재검사
            EmitPendingAsInvalid(output);
        }

        if (b < 0x80)
        {
            EmitAscii(b, output, _symbolizeControls);
            return;
        }

        // The sequence length comes from the lead byte: C2–DF gives 2, E0–EF gives 3, F0–F4 gives
        // 4.
        var expected = (b <= 0xDF && b >= 0xC2) ? 2
            : (b >= 0xE0 && b <= 0xEF) ? 3
            : (b >= 0xF0 && b <= 0xF4) ? 4
            : 0; // 0xC0/0xC1, 0xF5–0xFF 는 시작으로 무효

        if (expected == 0)
        {
            AppendInvalid(b, output);
            return;
        }

        _pending[0] = b;
        _pendingCount = 1;
        _expected = expected;
    }
 
    private bool IsValidContinuation(byte b)
    {
        if (b < 0x80 || b > 0xBF) return false;
        // These limits apply only to the byte right after the lead. Later continuation bytes
        // accept the whole 80–BF range.
        return _pendingCount switch
        {
            1 when _pending[0] == 0xE0 => b >= 0xA0,  // 과긴 인코딩 차단
            1 when _pending[0] == 0xED => b <= 0x9F,  // UTF-16 대리 영역 차단
            1 when _pending[0] == 0xF0 => b >= 0x90,
            1 when _pending[0] == 0xF4 => b <= 0x8F,  // U+10FFFF 초과 차단
            _ => true
        };
    }
 
    /// <summary>
    /// Example: E2 82 AC gives (0x2 &lt;&lt; 12) | (0x02 &lt;&lt; 6) | 0x2C = 0x20AC.
    /// </summary>
    private int Compose() => _expected switch
    {
        2 => ((_pending[0] & 0x1F) << 6) | (_pending[1] & 0x3F),
        3 => ((_pending[0] & 0x0F) << 12) | ((_pending[1] & 0x3F) << 6) | (_pending[2] & 0x3F),
        _ => ((_pending[0] & 0x07) << 18) | ((_pending[1] & 0x3F) << 12) | ((_pending[2] & 0x3F) << 6) | (_pending[3] & 0x3F),
    };
 
    private void EmitPendingAsInvalid(StringBuilder output)
    {
        for (var i = 0; i < _pendingCount; i++)
            AppendInvalid(_pending[i], output);
        _pendingCount = 0;
        _expected = 0;
    }
 
    private static void EmitAscii(byte b, StringBuilder output, bool symbolize)
    {
        switch (b)
        {
            case 0x09: // TAB
            case 0x0A: // LF
            case 0x0D: // CR
                output.Append((char)b);
                return;
        }
 
        // 그 밖의 제어 문자는 그대로 그리면 개행·되돌림이 화면을 흩트린다.
        // symbolize 이면 Unicode 제어 그림(␀…␟)으로, 아니면 바이트를 그대로 덧붙인다.
        if (b < 0x20)
        {
            if (symbolize)
                output.Append((char)(0x2400 + b));          // ␀ ␁ … ␟
            else
                output.Append((char)b);
            return;
        }
 
        if (b == 0x7F)
        {
            if (symbolize) output.Append('␡');              // DEL
            else output.Append((char)b);
            return;
        }
 
        output.Append((char)b);
    }

    /// <summary>단일 제어 문자를 화면 그림으로 바꾼다(선택 보관 텍스트·복사 등 표시 관련 처리).
    /// DEL(U+007F)도 함께 치환한다.</summary>
    public static char Symbolize(char c)
        => c < 0x20 ? (char)(0x2400 + c)
        : c == 0x7F ? '␡'
        : c;
 
    /// <summary>
    /// Only multi-byte sequences reach here, so codePoint is at least 0x80. C2 80 to C2 9F produce
    /// the C1 range.
    /// </summary>
    private static void EmitCodePoint(int codePoint, StringBuilder output)
    {
        // 0x80–0x9F (C1 제어 문자): 단말 제어 시퀀스로 해석될 수 있으므로 이스케이프.
        if (codePoint is >= 0x80 and <= 0x9F)
        {
            output.Append("\\u").Append(codePoint.ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
            return;
        }
        // Surrogates and values above U+10FFFF are already rejected by IsValidContinuation, so
        // this conversion always gets a valid scalar.
        output.Append(char.ConvertFromUtf32(codePoint));
    }
 
    private static void AppendInvalid(byte b, StringBuilder output)
        => output.Append("\\x").Append(b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
}
