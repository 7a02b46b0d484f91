using System;
using System.IO;
using System.Text.Json;
using XSerial.Core.Sending;

namespace XSerial.App;

/// <summary>포트 탭 하나의 연결·표시 설정.</summary>
public sealed record PortTabSettings
{
    /// <summary>
    /// A new Id is generated whenever the JSON omits one, so a tab read without an Id gets a
    /// different Id on each load.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string? PortName { get; init; }
    public int BaudRate { get; init; } = 115200;
    public string Frame { get; init; } = "8N1";
    public string Flow { get; init; } = "없음";
    public bool Dtr { get; init; } = true;
    public bool Rts { get; init; } = true;
    public bool HexView { get; init; }
    public bool Timestamps { get; init; } = true;
    public bool ShowSummary { get; init; } = true;
    public bool AutoReconnect { get; init; } = true;
    public LineEnding LineEnding { get; init; } = LineEnding.Lf;
    public SendMode SendMode { get; init; }
}

/// <summary>앱 전체 설정 — 탭 목록과 도킹 레이아웃.</summary>
public sealed record AppSettings
{
    public PortTabSettings[] Tabs { get; init; } = [];
    public string? Layout { get; init; }
}

/// <summary>사용자 데이터 폴더의 설정 파일 읽기·쓰기.</summary>
public static class AppSettingsFile
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string PathName { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "xserial", "settings.json");

    public static (AppSettings Settings, string? Error) Load()
    {
        try
        {
            if (!File.Exists(PathName))
                return (new AppSettings(), null);
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(PathName));
            // A file containing only the literal null deserializes to null and falls back to
            // defaults here.
            AppSettings settings = document.Deserialize<AppSettings>(Json) ?? new AppSettings();
            // A saved empty tab list is kept as it is, with its layout.
            if (settings.Tabs.Length != 0 || document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("Tabs", out _))
                return (settings, null);
            // 탭 목록이 없으면 단일 탭 형식으로 저장된 파일로 보고 다시 읽는다.
            PortTabSettings? single = document.Deserialize<PortTabSettings>(Json);
            // Any JSON object here deserializes to a non-null tab with defaults for absent fields.
            // So a file without a Tabs list, even "{}", always yields exactly one tab.
            return (single is null ? settings : new AppSettings { Tabs = [single] }, null);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return (new AppSettings(), "저장된 설정을 읽지 못해 기본값으로 시작했습니다 — 설정 파일이 손상됐을 수 있습니다.");
        }
    }

    public static string? Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            // Writing to a temporary file and then moving it over the original means a failed
            // write leaves the previous settings.json intact.
            string temp = PathName + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
            File.Move(temp, PathName, true);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "설정을 저장하지 못했습니다 — 사용자 데이터 폴더에 쓸 수 없습니다.";
        }
    }
}
