using XSerial.Abstractions;
 
namespace XSerial.Core.Sessions;
 
/// <summary>
/// 단일 포트에 부착된 모든 탭에서 우연히 달라지지 않도록, 데이터 형식 문자열은 확정 시점에
/// 부착된 모든 탭에 동일하게 전파해 탭별 해석을 막는다.
/// </summary>
public static class FrameFormat
{
    /// <summary>설정 대화상자의 데이터 형식 드롭다운 옵션.</summary>
    public static readonly string[] Common = ["8N1", "8E1", "8O1", "8N2", "7E1", "7O1", "7N1", "7E2"];
 
    /// <summary>"8N1" 등을 해석한다. 지원 범위는 데이터 비트 5–8, 패리티 None/Odd/Even/Mark/Space, 정지 비트 1/1.5/2.</summary>
    public static bool TryParse(string? text, out int dataBits, out SerialParity parity, out SerialStopBits stopBits)
    {
        // The outputs are set to 8N1 even when parsing fails.
        dataBits = 8;
        parity = SerialParity.None;
        stopBits = SerialStopBits.One;
        if (string.IsNullOrWhiteSpace(text)) return false;
 
        // Surrounding whitespace and case are ignored, so " 7e2 " parses.
        var normalized = text.Trim().ToUpperInvariant();
        if (normalized.Length < 3) return false;
        if (normalized[0] is < '5' or > '8') return false;
 
        dataBits = normalized[0] - '0';
        // The fallback arm only fills the out value. The next line rejects any other letter.
        parity = normalized[1] switch
        {
            'N' => SerialParity.None,
            'E' => SerialParity.Even,
            'O' => SerialParity.Odd,
            'M' => SerialParity.Mark,
            'S' => SerialParity.Space,
            _ => SerialParity.None
        };
        if (normalized[1] is not ('N' or 'E' or 'O' or 'M' or 'S')) return false;
 
        // Everything after the parity letter is the stop-bit text: "8N1.5" is accepted, while
        // "8N3" and "8N15" fail.
        stopBits = normalized[2..] switch
        {
            "1" => SerialStopBits.One,
            "1.5" => SerialStopBits.OnePointFive,
            "2" => SerialStopBits.Two,
            _ => SerialStopBits.One
        };
        return normalized[2..] is "1" or "1.5" or "2";
    }
 
    public static SerialSettings Apply(SerialSettings settings, string frame)
    {
        // Unlike TryParse, this throws, and the settings are left unchanged.
        if (!TryParse(frame, out var dataBits, out var parity, out var stopBits))
            throw new FormatException($"데이터 형식 `{frame}`를 해석할 수 없습니다. 예: 8N1");
        return settings with { DataBits = dataBits, Parity = parity, StopBits = stopBits };
    }
}
