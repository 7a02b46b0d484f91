using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace XSerial.Core.Display;

/// <summary>
/// 수신 줄 중 앞부분에 이름을 붙인 줄을 이름별 한 줄로 모아 표시하기 위한 파서다.
/// 수신 화면의 원본 줄은 그대로 두고, 이 모듈은 그 위에 올라가는 표시 계층만 만든다.
/// </summary>
public static class LogLineParser
{
  /// <summary>이름의 최대 글자 수. 길이가 넘는 줄은 요약하지 않는다.</summary>
  public const int MaxKeyLength = 40;

  /// <summary>값 한 칸 제목의 최대 글자 수.</summary>
  public const int MaxLabelLength = 16;

  /// <summary>
  /// 한 줄에서 이름과 값을 뽑는다. 이름이 없거나 속성 이름 규칙에 맞지 않으면 false.
  /// </summary>
  public static bool TryParse(string line, out string key, out int? reportedHz, out string value)
  {
    // Outputs are set before any early return so every false result leaves key and value empty and
    // the rate null.
    key = string.Empty;
    reportedHz = null;
    value = string.Empty;
    if (string.IsNullOrWhiteSpace(line)) return false;

    var work = line.Trim();

    // 출력 형식이 `[이름: 값]`인 장치와 `이름: 값`인 장치 모두 받는다.
    if (work.StartsWith('['))
    {
      // Only one leading bracket and one trailing bracket are stripped, each independently, so
      // "[A: 1" and "A: 1]" both parse like "[A: 1]".
      work = work[1..];
    }
    // 끝 `]` 하나도 있으면 벗긴다.
    if (work.EndsWith(']'))
    {
      work = work[..^1];
    }

    var separator = work.IndexOf(':');
    // A separator at index 0 means an empty name; -1 means no colon at all. Both reject the line.
    if (separator <= 0) return false;

    var name = work[..separator].Trim();
    if (name.Length == 0 || name.Length > MaxKeyLength) return false;
    // The first character must be an ASCII letter, which rejects time stamps such as "12:34:56"
    // and non-ASCII names.
    if (!char.IsAsciiLetter(name[0])) return false;
    foreach (var ch in name)
    {
      var ok = char.IsAsciiLetterOrDigit(ch) || ch is ' ' or '-' or '.' or '/' or '_';
      if (!ok) return false;
    }

    // The value may be empty; "A:" still yields a row whose value is an empty string.
    value = work[(separator + 1)..].Trim();
    key = name;

    // 이름 끝 `-400 HZ`는 떼어 주기로 둔다. 공백은 떼어 쓰는 경우도 같은 줄로 모은다.
    var dash = name.LastIndexOf('-');
    // For "SERVO-400 HZ", dash is 5 and numberText is "400", so the key becomes "SERVO" and the
    // rate 400. NumberStyles.None rejects signs and decimals, so "X-1.5 HZ" keeps the full name as
    // key.
    if (dash > 0 && name.EndsWith("HZ", StringComparison.OrdinalIgnoreCase))
    {
      var numberText = name[(dash + 1)..^2].Trim();
      if (numberText.Length > 0 &&
          int.TryParse(numberText, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
      {
        // The rate suffix is dropped from the key so a device that changes its stated rate keeps
        // feeding the same row.
        key = name[..dash].Trim();
        reportedHz = number;
      }
    }
    // A name like "-5 HZ" cannot reach here because the dash must be past index 0, so the key is
    // non-empty whenever the name was.
    return key.Length > 0;
  }

  /// <summary>
  /// 값을 칸으로 나눈다. `,`와 `|`가 구분자이고, `(` `[` `{` 안과 마지막 칸에서는 나누지 않는다.
  /// </summary>
  public static List<string> SplitFields(string value, int maxFields)
  {
    var fields = new List<string>();
    if (string.IsNullOrEmpty(value)) return fields;

    var depth = 0;
    var start = 0;
    for (var i = 0; i < value.Length; i++)
    {
      var ch = value[i];
      if (ch is '(' or '[' or '{')
      {
        depth++;
        continue;
      }
      if (ch is ')' or ']' or '}')
      {
        // Unmatched closing brackets clamp depth at zero instead of going negative, so a stray ")"
        // does not disable splitting afterwards.
        depth = Math.Max(0, depth - 1);
        continue;
      }
      // An unclosed opening bracket keeps depth above zero to the end, so everything after it
      // stays in one cell.
      if (depth > 0) continue;
      if (ch is not ',' and not '|') continue;

      // 마지막 칸에는 나머지를 통째로 담는다.
      if (fields.Count == maxFields - 1) break;
      fields.Add(value[start..i].Trim());
      start = i + 1;
    }
    // The final segment is always added, so a non-empty value gives at least one cell and a
    // trailing separator gives an empty last cell.
    fields.Add(value[start..].Trim());
    return fields;
  }

  /// <summary>칸이 `제목:값`이면 제목과 값을 나눈다. 제목 규칙에 맞지 않으면 칸 전체를 값으로 둔다.</summary>
  public static bool TrySplitLabel(string field, out string label, out string value)
  {
    label = string.Empty;
    value = field;

    var separator = field.IndexOf(':');
    // A colon at the end means no value, so "MOT:" stays a whole-value cell with no label.
    if (separator <= 0 || separator == field.Length - 1) return false;

    var name = field[..separator];
    // Unlike the line name, a label may not contain spaces, so "accel 9.77" never becomes a label.
    if (name.Length > MaxLabelLength) return false;
    if (!char.IsAsciiLetter(name[0])) return false;
    foreach (var ch in name)
    {
      var ok = char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '/' or '_';
      if (!ok) return false;
    }

    label = name;
    value = field[(separator + 1)..].Trim();
    return true;
  }
}

/// <summary>요약 패널의 값 칸 하나. 제목(이름 또는 번호)과 값.</summary>
public sealed class FieldCell : INotifyPropertyChanged
{
  internal FieldCell(FieldColumn column) => Column = column;

  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>세로로 줄 맞추는 데 쓰는 칸 자리. 너비를 공유한다.</summary>
  public FieldColumn Column { get; }

  /// <summary>장치가 붙인 이 칸의 제목. 없으면 빈 글.</summary>
  public string Label { get; private set; } = string.Empty;

  /// <summary>칸 제목의 보일 글. 묶음 안의 칸이면 번호가 붙는다.</summary>
  public string Title { get => _title; private set { if (_title != value) { _title = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title))); } } }

  /// <summary>칸의 값 글.</summary>
  public string Text { get => _text; private set { if (_text != value) { _text = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text))); } } }

  private string _title = string.Empty;
  private string _text = string.Empty;

  internal void Set(string label, string title, string value)
  {
    // Label is compared and raised by hand because it has no backing setter that raises its own
    // change event.
    if (Label != label)
    {
      Label = label;
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
    }
    Title = title;
    Text = value;
  }
}

/// <summary>칸 자리 하나. 자리 번호별로 폭을 기억한다.</summary>
public sealed class FieldColumn : INotifyPropertyChanged
{
  private double _width = 44d;

  internal FieldColumn(int index) => Index = index;

  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>칸 번호 (0부터). 자리가 바뀌어도 폭은 이 번호에 남는다.</summary>
  public int Index { get; }

  /// <summary>제목 칸의 보일 글. 0 없이 1부터 센다.</summary>
  public string NumberText => (Index + 1).ToString(CultureInfo.InvariantCulture);

  /// <summary>너비가 고정된 칸인지.</summary>
  public bool IsFixed { get; set; }

  /// <summary>칸 폭 (pixel). 1 미만의 변화는 무시한다.</summary>
  public double Width
  {
    get => _width;
    set
    {
      // Changes under one pixel are dropped to avoid a stream of width notifications from layout
      // rounding.
      if (Math.Abs(_width - value) < 1d) return;
      _width = value;
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Width)));
    }
  }
}

/// <summary>이름 하나의 현재 값. 값만 바뀌고 이름은 그대로인 줄이 이 항목을 갱신한다.</summary>
public sealed class LogRow : INotifyPropertyChanged
{
  private static readonly TimeSpan RateWindow = TimeSpan.FromSeconds(2);
  private DateTimeOffset _windowStart;
  private long _windowCount;

  internal LogRow(string key, DateTimeOffset time)
  {
    Key = key;
    _time = time;
    // The rate window starts at the row's creation time, so the first measured rate appears on the
    // first line at least two seconds later.
    _windowStart = time;
  }

  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>칸 자리들. 자리 번호별로 폭을 기억한다.</summary>
  public ObservableCollection<FieldColumn> Columns { get; } = new();

  /// <summary>값 칸들. 장치별로 칸 수가 다르니 항목마다 길이를 가진다.</summary>
  public ObservableCollection<FieldCell> Fields { get; } = new();

  /// <summary>이름.</summary>
  public string Key { get; }

  /// <summary>가장 최근 값.</summary>
  public string Value { get => _value; private set => Set(ref _value, value); }
  private string _value = string.Empty;

  /// <summary>가장 최근에 수신한 시각.</summary>
  public DateTimeOffset Time
  {
    get => _time;
    private set => Set(ref _time, value);
  }
  private DateTimeOffset _time;

  /// <summary>이 줄로 받은 줄 수.</summary>
  public long Count { get => _count; private set => Set(ref _count, value); }
  private long _count;

  /// <summary>
  /// 2초 동안 받은 줄 수로 잰 빈도. 장치가 적은 주기는 첫 측정 전까지만 이 값으로 쓰인다.
  /// </summary>
  public double? Hz { get => _hz; private set => Set(ref _hz, value); }
  private double? _hz;

  /// <summary>가장 최근 수신 시각의 현지 시간 글.</summary>
  public string TimeText => Time.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);

  /// <summary>표시용 Hz 글. 10 Hz 이상이면 소수 없이.</summary>
  public string HzText => Hz is not { } rate ? string.Empty
    : rate >= 10 ? $"{rate:0} Hz"
    : $"{rate:0.0} Hz";

  /// <summary>마지막 수신에서 지난 시간. <see cref="Refresh"/>가 채운다.</summary>
  public string AgeText
  {
    get => _ageText;
    private set => Set(ref _ageText, value);
  }
  private string _ageText = "0:00:00";

  /// <summary>새 값을 받아 수신 시각, 줄 수, 빈도를 갱신한다.</summary>
  internal void Update(string value, DateTimeOffset time, int? reportedHz)
  {
    Value = value;
    Time = time;
    Count++;

    var elapsed = time - _windowStart;
    if (elapsed >= RateWindow)
    {
      // The count excludes the current line, which opens the next window. Example: 800 lines over
      // 2.0 s gives 400 Hz.
      Hz = _windowCount / elapsed.TotalSeconds;
      _windowStart = time;
      _windowCount = 0;
    }
    else if (Hz is null && reportedHz is { } rate)
    {
      // 첫 측정 전까지는 장치가 적은 빈도를 보인다.
      Hz = rate;
    }
    // Counting after the window check makes the line that closes a window the first count of the
    // next one.
    _windowCount++;

    Refresh(time);
    OnPropertyChanged(nameof(TimeText));
    OnPropertyChanged(nameof(HzText));
  }

  /// <summary>경과 시간 글과, 값이 바뀐 경우에만 줄의 칸들을 맞춘다.</summary>
  internal void Refresh(DateTimeOffset now)
  {
    var age = now - Time;
    // A clock step backwards would give a negative age, so it is clamped to zero.
    if (age < TimeSpan.Zero) age = TimeSpan.Zero;
    AgeText = string.Create(CultureInfo.InvariantCulture,
      $"{(int)age.TotalHours}:{age.Minutes:00}:{age.Seconds:00}");

    // 같은 값이 반복되면 칸을 나누지 않는다.
    if (_shownValue == Value) return;
    _shownValue = Value;
    UpdateFields();
  }
  private string _shownValue = string.Empty;

  private void UpdateFields()
  {
    var parts = LogLineParser.SplitFields(Value, LogSummary.MaxFields);

    // The cell list shrinks or grows to match the new split while existing cells are reused in
    // place.
    while (Fields.Count > parts.Count)
    {
      Fields.RemoveAt(Fields.Count - 1);
    }
    while (Fields.Count < parts.Count)
    {
      // Columns are created only by index and never removed, so a column's width survives when a
      // row briefly has fewer cells.
      Fields.Add(new FieldCell(ColumnAt(Fields.Count)));
    }

    // All labels are collected before any title is set because a cell's title depends on the
    // labels of later cells.
    var labels = new string[parts.Count];
    var values = new string[parts.Count];
    for (var i = 0; i < parts.Count; i++)
    {
      LogLineParser.TrySplitLabel(parts[i], out labels[i], out values[i]);
    }
    for (var i = 0; i < parts.Count; i++)
    {
      Fields[i].Set(labels[i], TitleAt(labels, i), values[i]);
    }
  }

  /// <summary>칸이 보일 글. 제목 없는 칸은 앞 제목의 묶음으로 센다 — MOT:1000,1001 은 MOT 1, MOT 2.</summary>
  private string TitleAt(string[] labels, int index)
  {
    var head = index;
    while (head >= 0 && labels[head].Length == 0) head--;
    if (head < 0) return Fields[index].Column.NumberText;

    var tail = head + 1;
    while (tail < labels.Length && labels[tail].Length == 0) tail++;
    // For "MOT:1000,1001", cell 0 has head 0 and tail 2, so the cells become "MOT 1" and "MOT 2".
    // A label with no unlabeled followers keeps its bare name.
    return tail - head == 1 ? labels[head] : $"{labels[head]} {index - head + 1}";
  }

  private FieldColumn ColumnAt(int index)
  {
    while (Columns.Count <= index) Columns.Add(new FieldColumn(Columns.Count));
    return Columns[index];
  }

  private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
  {
    if (EqualityComparer<T>.Default.Equals(field, value)) return;
    field = value;
    OnPropertyChanged(name);
  }

  private void OnPropertyChanged([CallerMemberName] string? name = null)
    => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// 켜진 직렬 포트로 들어오는 텍스트를 속성 이름별 한 줄로 모은다.
/// 이름을 붙이지 않은 줄은 건드리지 않고, 수신 화면에는 원본이 그대로 남는다.
/// 이 모듈은 표시만 다루며 명령이나 장치 설정을 보내지 않는다.
/// </summary>
public sealed class LogSummary
{
  /// <summary>요약 줄은 이 개수까지만 생기고, 넘는 새 이름은 무시한다 (원본 줄은 화면에 남는다).</summary>
  public const int MaxKeys = 200;

  /// <summary>한 줄에서 나누는 칸의 최대 수. 넘는 나머지는 마지막 칸에 통째로 들어간다.</summary>
  public const int MaxFields = 32;

  private readonly Dictionary<string, LogRow> _byKey = new(StringComparer.Ordinal);
  private readonly HashSet<string> _refused = new(StringComparer.Ordinal);

  /// <summary>요약 줄. 이름이 처음 나타난 순서를 유지해 표시 순서가 흔들리지 않는다.</summary>
  public ObservableCollection<LogRow> Rows { get; } = new();

  /// <summary><see cref="MaxKeys"/> 제한에 걸려 만들지 못한 이름의 수.</summary>
  public int DroppedKeys => _refused.Count;

  /// <summary>줄을 받아 요약에 반영한다. 요약 대상이 된 줄이면 true.</summary>
  public bool Ingest(string line, DateTimeOffset time)
  {
    if (!LogLineParser.TryParse(line, out var key, out var reportedHz, out var value)) return false;

    // Existing keys are always updated, even when the key limit has been reached.
    if (_byKey.TryGetValue(key, out var row))
    {
      row.Update(value, time, reportedHz);
      return true;
    }
    // Once 200 keys exist, new names are refused and each is counted once; the return value is
    // false just as for an unparsed line.
    if (_byKey.Count >= MaxKeys)
    {
      _refused.Add(key);
      return false;
    }

    row = new LogRow(key, time);
    _byKey.Add(key, row);
    Rows.Add(row);
    // Update runs after the row is added so the first value, count and stated rate raise change
    // notices on a row already shown.
    row.Update(value, time, reportedHz);
    return true;
  }

  /// <summary>경과 시간을 맞춘다.</summary>
  public void Refresh(DateTimeOffset now)
  {
    foreach (var row in Rows) row.Refresh(now);
  }

  /// <summary>새 연결을 열 때처럼 요약을 비울 때 쓴다.</summary>
  public void Clear()
  {
    _byKey.Clear();
    // Rows are dropped without resetting their columns, so a cleared key that returns starts with
    // default widths.
    Rows.Clear();
    _refused.Clear();
  }
}
