/*
 * Hosts one serial port session's terminal, send box and summary pane, and binds them to whichever
 * PortSessionViewModel is its DataContext. Bind swaps event subscriptions between sessions, and a
 * roughly 30 Hz timer started on load drives OnFrame, which refreshes the terminal, shows the
 * unseen-line count and periodically re-measures summary column widths. Send-box input goes
 * through SendAsync, which keeps a history that Up and Down replay. The summary column keeps its
 * last width while hidden, so showing it again restores that width.
 */
namespace XSerial.App;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using XSerial.Core.Display;
using XSerial.Core.Sessions;

public partial class PortView : UserControl
{
    /// <summary>
    /// 33 ms gives about 30 frames per second; it runs only between Loaded and Unloaded.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(33),
    };
    /// <summary>
    /// Sent texts in order; consecutive duplicates and empty texts are never added.
    /// </summary>
    private readonly List<string> _history = [];
    private PortSessionViewModel? _vm;
    /// <summary>
    /// Ranges from 0 to _history.Count, where Count means the empty line after the newest entry.
    /// </summary>
    private int _historyIndex;
    /// <summary>
    /// Width restored when the summary is shown again; starts at 420.
    /// </summary>
    private GridLength _summaryWidth = new(420);
    /// <summary>
    /// Frame counter for GrowSummaryWidths.
    /// </summary>
    private int _widthTick;

    public PortView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += (_, _) => _timer.Stop();
        _timer.Tick += (_, _) => OnFrame();
        // Bind ignores a DataContext that is not a session or is the same session, so repeated
        // calls from here and OnLoaded subscribe only once.
        DataContextChanged += (_, _) => Bind();
        KeyDown += OnViewKeyDown;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Bind();
        _timer.Start();
        // When the session is already connected on load, typing can start at once.
        if (_vm?.State == SessionState.Connected)
        {
            SendBox.Focus();
        }
    }

    private void Bind()
    {
        // Returning early for the same instance prevents handlers being added twice.
        if (DataContext is not PortSessionViewModel vm || ReferenceEquals(vm, _vm))
        {
            return;
        }

        // A view handed another session stops listening to the one it showed before.
        if (_vm is not null)
        {
            Terminal.Message -= _vm.ShowMessage;
            _vm.BuilderReset -= Terminal.ResetView;
            _vm.PropertyChanged -= OnSessionPropertyChanged;
        }

        _vm = vm;
        // Index 1 is the hex view and 0 the other view; OnViewChanged maps the selection back the
        // same way.
        ViewBox.SelectedIndex = vm.HexView ? 1 : 0;
        Terminal.ShowTimestamps = vm.Timestamps;
        // A delegate is passed instead of the builder, so each time Terminal calls it, it gets the
        // session's current builder.
        Terminal.Attach(() => vm.Builder, VScroll, HScroll);
        Terminal.Message += vm.ShowMessage;
        vm.BuilderReset += Terminal.ResetView;
        vm.PropertyChanged += OnSessionPropertyChanged;
        ApplySummaryColumn();
    }

    private void OnSessionPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PortSessionViewModel.ShowSummary))
        {
            ApplySummaryColumn();
        }
    }

    private void OnFrame()
    {
        if (_vm is null)
        {
            return;
        }

        // Copied every frame, so a timestamp toggle shows within one frame.
        Terminal.ShowTimestamps = _vm.Timestamps;
        Terminal.Refresh();
        var fresh = Terminal.UnseenLines;
        // The button is hidden once no unseen lines remain.
        NewLinesButton.Visibility = fresh > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (fresh > 0)
        {
            NewLinesButton.Content = $"새 데이터 {fresh}줄 ↓";
        }

        GrowSummaryWidths();
    }

    private void OnViewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter inside SendBox is left to OnSendKeyDown, which sends; Enter elsewhere only moves
        // focus to the send box with the caret at the end.
        if (e.Handled || e.Key != Key.Enter || SendBox.IsKeyboardFocusWithin)
        {
            return;
        }

        SendBox.Focus();
        SendBox.CaretIndex = SendBox.Text.Length;
        e.Handled = true;
    }

    /// <summary>
    /// 표시 행의 가능한 열 폭을 누적 계산한다.
    /// </summary>
    private void GrowSummaryWidths()
    {
        // No measuring while the summary is hidden.
        if (_vm is null || !_vm.ShowSummary)
        {
            return;
        }

        // 8프레임마다 한 번만 폭을 다시 잰다.
        if (_widthTick++ % 8 != 0)
        {
            return;
        }

        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var row in _vm.Summary.Rows)
        {
            // Widths only grow here; OnResetSummaryWidths or a drag changes them otherwise.
            _vm.SummaryLayout.Grow(row.Key, row.HzText, row.AgeText, dpi);
            foreach (var field in row.Fields)
            {
                _vm.SummaryLayout.GrowField(field.Column, field.Title, field.Text, dpi);
            }
        }
    }

    // --- 요약 헤더: 열 폭 조절 ---

    /// <summary>열 경계 드래그 — 핸들 왼쪽 열의 폭을 조절한다(기본은 자동 폭).</summary>
    private void OnColumnDrag(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // The thumb's Tag must be a SummaryColumnKind member name; any other tag is ignored.
        if (_vm is not null
            && sender is System.Windows.Controls.Primitives.Thumb { Tag: string tag }
            && Enum.TryParse(tag, out SummaryColumnKind column))
        {
            _vm.SummaryLayout.Resize(column, e.HorizontalChange);
        }
    }

    /// <summary>동적 필드 열(level 등) 경계 드래그 — 해당 열 폭을 조절한다.</summary>
    private void OnFieldDrag(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Field thumbs are identified by their FieldCell data context, because field columns vary
        // by row.
        if (_vm is not null
            && sender is System.Windows.Controls.Primitives.Thumb { DataContext: FieldCell cell })
        {
            _vm.SummaryLayout.ResizeField(cell.Column, e.HorizontalChange);
        }
    }

    /// <summary>'삭제' 버튼 — 요약을 지운다.</summary>
    private void OnClearSummary(object sender, RoutedEventArgs e) => _vm?.ClearSummary();

    /// <summary>'규칙' 버튼 — 로그 형식 안내 창을 띄운다.</summary>
    private void OnShowParserRules(object sender, RoutedEventArgs e)
    {
        var owner = Application.Current.MainWindow;
        // The guide opens over the window holding this view, falling back to the main window.
        var parent = Window.GetWindow(this) ?? owner;
        // Without a ShellViewModel on the main window, "xserial" is used as the version.
        var version = (owner?.DataContext as ShellViewModel)?.Version ?? "xserial";
        ParserRulesWindow.ShowFor(parent, LogFormatGuide.Build(version));
    }

    /// <summary>width 리셋 — 열 폭을 자동으로 되돌린다.</summary>
    private void OnResetSummaryWidths(object sender, RoutedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        _vm.SummaryLayout.Reset();
        foreach (var column in _vm.Summary.Rows.SelectMany(r => r.Columns))
        {
            SummaryLayout.ResetField(column);
        }
    }

    private void ApplySummaryColumn()
    {
        if (_vm is null)
        {
            return;
        }

        if (_vm.ShowSummary)
        {
            // MinWidth keeps the visible column at least 220 wide; it is set to 0 below because a
            // width of 0 would otherwise be clamped.
            SummaryColumn.MinWidth = 220;
            SummaryColumn.Width = _summaryWidth;
            return;
        }

        // A column that is already zero keeps the saved width, so hiding twice does not lose it.
        if (SummaryColumn.Width.Value > 0)
        {
            _summaryWidth = SummaryColumn.Width;
        }

        SummaryColumn.MinWidth = 0;
        SummaryColumn.Width = new GridLength(0);
    }

    private async void OnToggleConnection(object sender, RoutedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        // Focus moves to the send box only if the session can send afterwards.
        await _vm.ToggleConnectionAsync();
        if (_vm.CanSend)
        {
            SendBox.Focus();
        }
    }

    private async void OnSend(object sender, RoutedEventArgs e) => await SendAsync();

    private async void OnSendKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                e.Handled = true;
                await SendAsync();
                break;
            // With an empty history, Up and Down are not handled and keep their default behaviour.
            case Key.Up when _history.Count > 0:
                e.Handled = true;
                // With history ["a","b"] and index 2, Up shows "b" then "a", then stays at 0; Down
                // goes back through "b" to an empty box at 2.
                _historyIndex = Math.Max(0, _historyIndex - 1);
                ShowHistory();
                break;
            case Key.Down when _history.Count > 0:
                e.Handled = true;
                _historyIndex = Math.Min(_history.Count, _historyIndex + 1);
                ShowHistory();
                break;
        }
    }

    private async Task SendAsync()
    {
        if (_vm is null)
        {
            return;
        }

        // Captured before the await, so history records the text as it was when sending started.
        var sent = _vm.SendText;
        var (ok, errorStart) = await _vm.SendAsync();
        if (ok)
        {
            // Empty text and an exact repeat of the latest entry are not added.
            if (sent.Length > 0 && (_history.Count == 0 || _history[^1] != sent))
            {
                _history.Add(sent);
            }

            // Resetting to Count makes the next Up show the newest entry.
            _historyIndex = _history.Count;
            // 성공한 입력은 비워서 다음 입력을 바로 받게 한다.
            _vm.SendText = string.Empty;
        }
        else if (errorStart >= 0)
        {
            // 오류가 난 위치를 선택해 보여 준다.
            SendBox.Focus();
            // The start is clamped to the text length, then one character is selected.
            SendBox.Select(Math.Min(errorStart, SendBox.Text.Length), 1);
        }
    }

    private void ShowHistory()
    {
        if (_vm is null)
        {
            return;
        }

        // An index equal to Count shows an empty box.
        _vm.SendText = _historyIndex < _history.Count ? _history[_historyIndex] : string.Empty;
        SendBox.CaretIndex = SendBox.Text.Length;
    }

    private void OnViewChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm is not null)
        {
            _vm.HexView = ViewBox.SelectedIndex == 1;
        }
    }

    private void OnClear(object sender, RoutedEventArgs e) => _vm?.Clear();

    private void OnScrollToEnd(object sender, RoutedEventArgs e) => Terminal.ScrollToEnd();
}
