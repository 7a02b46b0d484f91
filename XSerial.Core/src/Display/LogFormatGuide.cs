/*
 * Builds a Markdown guide, written in Korean, to the rules that the log summary parser uses to
 * group received lines into named rows split into titled cells. Build appends a title, the rule
 * sections and a closing checklist in a fixed order, then returns the text. Sections 4 and 5 are
 * rendered from the static Examples and Rejections lists. Length and count limits are read from
 * the LogLineParser and LogSummary constants, so the stated numbers follow those constants. The
 * example results are fixed data and are never computed by the parser, so they must be kept in
 * step with its behaviour by hand.
 */
namespace XSerial.Core.Display;

/// <summary>
/// 수신 줄을 속성 이름별 한 줄로 모으는 파서에 대한 형식 안내.
/// 파서가 받아들이는 모양은 <see cref="LogLineParser"/>가 기준이며, 이 문서는 그 안내문이다.
/// </summary>
public static class LogFormatGuide
{
  /// <summary>
  /// Line is the raw input, Key the expected row name, and Cells the expected cells as
  /// "title=value" text. Build joins Cells with " | " after the name, and prints Note below the
  /// fenced block.
  /// </summary>
  public sealed record Example(string Line, string Key, IReadOnlyList<string> Cells, string Note);

  /// <summary>
  /// Holds a raw line that is not summarised and the reason why, rendered as one bullet in section
  /// 5.
  /// </summary>
  public sealed record Rejection(string Line, string Reason);

  /// <summary>요약되는 쪽 예시.</summary>
  public static IReadOnlyList<Example> Examples { get; } = new[]
  {
    new Example(
      "[GPS-5 HZ: FIX:3|SATS:11|LAT:37.5665000|LON:126.9780000]",
      "GPS",
      new[] { "FIX=3", "SATS=11", "LAT=37.5665000", "LON=126.9780000" },
      "권장 형식. 모든 칸에 제목이 있다."),

    new Example(
      "[SERVO-400 HZ: MOT:1000,1001|SRV:1500,1501]",
      "SERVO",
      new[] { "MOT 1=1000", "MOT 2=1001", "SRV 1=1500", "SRV 2=1501" },
      "제목 없는 칸은 앞 제목의 묶음으로 센다."),

    new Example(
      "[EULER-400 HZ: 4.5,0.0,83.8]",
      "EULER",
      new[] { "1=4.5", "2=0.0", "3=83.8" },
      "제목이 하나도 없으면 자리 번호가 제목이다."),

    new Example(
      "[RES: CPU:17%(t12+p05)|RAM:8060/16384B(bss:6192,free:8324)|UP:166s]",
      "RES",
      new[] { "CPU=17%(t12+p05)", "RAM=8060/16384B(bss:6192,free:8324)", "UP=166s" },
      "괄호 안의 `,` `|` `:`는 나누지 않는다."),

    new Example(
      "imu:1000-02|EKF:0096-02",
      "imu",
      new[] { "1=1000-02", "EKF=0096-02" },
      "이름 바로 뒤 첫 칸은 제목이 없다. 대괄호는 없어도 된다."),

    new Example(
      "[EKF: accel 9.77m/s2 USED|gate 2.0]",
      "EKF",
      new[] { "1=accel 9.77m/s2 USED", "2=gate 2.0" },
      "공백으로 붙인 낱말은 제목이 아니다. 제목은 `:`로만 붙는다."),

    new Example(
      "boot: zalnoRel node v2.4.1",
      "boot",
      new[] { "1=zalnoRel node v2.4.1" },
      "구분자가 없으면 값 전체가 한 칸이다. 이런 줄도 요약된다."),
  };

  /// <summary>요약되지 않는 줄. 수신 화면에는 그대로 남는다.</summary>
  public static IReadOnlyList<Rejection> Rejections { get; } = new[]
  {
    new Rejection("T=24.8C  P=1013.2hPa", "`:`가 없다."),
    new Rejection("FC> status: ok", "이름에 허용되지 않는 문자(`>`)가 있다."),
    new Rejection("12:34:56 boot", "이름이 영문자로 시작하지 않는다."),
    new Rejection("센서 보정: 완료", "이름이 ASCII 영문자로 시작하지 않는다."),
  };

  /// <param name="product">문서 제목에 쓰는 소프트웨어 이름.</param>
  public static string Build(string product)
  {
    // AppendLine ends each line with Environment.NewLine, so the returned text uses the line
    // endings of the host platform.
    var builder = new System.Text.StringBuilder();
    builder.AppendLine($"# {product} 요약 패널 로그 형식 (파서 규칙)");
    builder.AppendLine();
    builder.AppendLine("xserial은 수신 텍스트 중 아래 규칙에 맞는 줄을 오른쪽 `마지막 로그` 패널에 이름별 한 줄로 모으고,");
    builder.AppendLine("값을 칸(격자)으로 나눠 제목과 함께 보인다. 원본 줄은 수신 화면에 그대로 남는다. 이 규칙은 보기만 바꾼다.");
    builder.AppendLine("장치의 출력 형식을 이 패널에 맞추려면 이 문서를 따른다.");
    builder.AppendLine();

    builder.AppendLine("## 권장 형식");
    builder.AppendLine();
    builder.AppendLine("```");
    // The escaped "\\n" adds a literal backslash-n to the sample line, which shows the LF
    // terminator as visible text without breaking the line.
    builder.AppendLine("[NAME-<Hz> HZ: LABEL:value|LABEL:value|LABEL:v1,v2,v3]" + "\\n");
    builder.AppendLine("```");
    builder.AppendLine();
    builder.AppendLine("- 한 항목은 한 줄이고 LF(`\\n`)로 끝낸다. CR(`\\r`)만 보내면 터미널처럼 같은 줄을 덮어쓴다.");
    builder.AppendLine("- 모든 칸에 LABEL을 붙이면 모든 칸에 제목이 보인다. `-<Hz> HZ`와 대괄호는 없어도 된다.");
    builder.AppendLine();

    builder.AppendLine("## 1. 줄 → 이름과 값");
    builder.AppendLine();
    builder.AppendLine("1. 앞뒤 공백을 떼고, 맨 앞 `[` 하나와 맨 뒤 `]` 하나가 있으면 벗긴다.");
    builder.AppendLine("2. 첫 `:` 앞이 이름, 뒤 전체가 값이다. `:`가 없거나 맨 앞에 있으면 요약하지 않는다.");
    // MaxKeyLength (40) is interpolated, so the stated name length range changes with the
    // constant.
    builder.AppendLine($"3. 이름은 ASCII 영문자로 시작하고 길이 1~{LogLineParser.MaxKeyLength}, " +
                       "허용 문자는 `A-Z a-z 0-9 _ . - /`와 공백이다. 어기면 요약하지 않는다.");
    builder.AppendLine("4. 이름이 `-<정수> HZ`(대소문자 무관)로 끝나면 떼어 내 주기로 쓴다. `EULER-400 HZ` → 이름 `EULER`.");
    builder.AppendLine("   주기가 바뀌어도 같은 줄로 모인다. 화면의 빈도는 실제 도착 간격을 2초 동안 잰 값이고, 적힌 주기는 첫 측정 전까지만 보인다.");
    // MaxKeys (200) comes from LogSummary, the class that enforces the row limit.
    builder.AppendLine($"5. 같은 이름이 다시 오면 그 줄의 값만 바뀐다. 이름은 {LogSummary.MaxKeys}개까지 모은다.");
    builder.AppendLine();

    builder.AppendLine("## 2. 값 → 칸");
    builder.AppendLine();
    builder.AppendLine("- 구분자는 `,`와 `|` 둘뿐이고 같은 뜻이다. 공백은 구분자가 아니다.");
    builder.AppendLine("- 괄호 `( ) [ ] { }` 안의 구분자는 나누지 않는다. 여는 괄호의 짝이 없으면 그 뒤는 한 칸이다.");
    // MaxFields (32) is interpolated, so the stated cell cap always matches the cap used when
    // splitting.
    builder.AppendLine($"- 칸 앞뒤 공백은 뗀다. 한 줄은 최대 {LogSummary.MaxFields}칸이고, 넘는 나머지는 마지막 칸에 통째로 들어간다.");
    builder.AppendLine();

    builder.AppendLine("## 3. 칸 → 제목과 값");
    builder.AppendLine();
    // MaxLabelLength (16) is interpolated, so the stated title length range follows the constant.
    builder.AppendLine($"- 칸의 첫 `:` 앞이 제목, 뒤가 값이다. 제목은 ASCII 영문자로 시작하고 길이 1~{LogLineParser.MaxLabelLength}, " +
                       "허용 문자는 `A-Z a-z 0-9 _ . - /`다.");
    builder.AppendLine("  조건을 어기거나 칸이 `:`로 끝나면 칸 전체가 값이고 제목이 없다.");
    builder.AppendLine("- 제목 없는 칸은 바로 앞 제목의 묶음으로 센다. `MOT:1000,1001` → `MOT 1`, `MOT 2`. 묶음이 한 칸이면 번호 없이 제목만 쓴다.");
    builder.AppendLine("- 앞에 제목이 없으면 자리 번호(`1`, `2`, `3`…)가 제목이다.");
    builder.AppendLine();

    builder.AppendLine("## 4. 예시 — 요약되는 줄");
    builder.AppendLine();
    // Each example becomes a fenced block. For instance, the SERVO entry renders "결과: 이름 SERVO |
    // MOT 1=1000 | MOT 2=1001 | SRV 1=1500 | SRV 2=1501", followed by its note.
    foreach (var example in Examples)
    {
      builder.AppendLine("```");
      builder.AppendLine($"입력: {example.Line}");
      builder.AppendLine($"결과: 이름 {example.Key} | {string.Join(" | ", example.Cells)}");
      builder.AppendLine("```");
      builder.AppendLine(example.Note);
      builder.AppendLine();
    }

    builder.AppendLine("## 5. 예시 — 요약되지 않는 줄");
    builder.AppendLine();
    // Each rejection becomes one bullet, with the raw line in backticks so that characters such as
    // `>` show as written.
    foreach (var rejection in Rejections)
    {
      builder.AppendLine($"- `{rejection.Line}` — {rejection.Reason}");
    }
    builder.AppendLine();

    builder.AppendLine("## 6. 출력 형식을 맞출 때 지킬 것");
    builder.AppendLine();
    builder.AppendLine("- 같은 이름의 줄은 매번 같은 칸 수·같은 순서로 보낸다. 칸이 바뀌면 제목과 칸 너비가 흔들린다.");
    builder.AppendLine("- 값 안에 `,` `|`가 들어가야 하면 괄호로 감싼다. 예: `RAM:8060B(bss:6192,free:8324)`.");
    builder.AppendLine("- 제목에는 공백·`%`·`=`·`>`를 쓰지 않는다. 단위는 값 쪽에 붙인다. 예: `ALT:0.0m`, `SPD:0.00m/s`.");
    builder.AppendLine("- 여러 값을 한 제목으로 묶을 때는 `이름:v1,v2,v3`로 쓴다. 칸마다 제목이 필요하면 `X:1|Y:2|Z:3`으로 쓴다.");
    builder.AppendLine("- 요약에 넣지 않을 문장은 `:`를 쓰지 않거나, 첫 글자를 영문자가 아닌 것으로 시작한다.");

    return builder.ToString();
  }
}
