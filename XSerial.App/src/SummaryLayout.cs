using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using XSerial.Core.Display;

namespace XSerial.App;

/// <summary>The summary panel's fixed columns, in the order the header shows them.</summary>
public enum SummaryColumnKind
{
    Key,
    Hz,
    Age,
}

/// <summary>
/// Widths of the summary panel's columns. A column grows to fit the widest text measured in it
/// until the user drags its edge; from then on it keeps the dragged width until it is reset.
/// </summary>
public sealed class SummaryLayout : INotifyPropertyChanged
{
    /// <summary>A header cell's margin and drag handle around its text.</summary>
    private const double CellPadding = 12;
    private const double MinWidth = 24;
    private const double FieldWidth = 44;
    /// <summary>Starting widths, wide enough for the header titles "키", "Hz" and "경과".</summary>
    private static readonly double[] Defaults = [64, 48, 64];

    private readonly double[] _widths = (double[])Defaults.Clone();
    private readonly bool[] _fixed = new bool[Defaults.Length];

    public event PropertyChangedEventHandler PropertyChanged;

    public double KeyWidth => _widths[(int)SummaryColumnKind.Key];

    public double HzWidth => _widths[(int)SummaryColumnKind.Hz];

    public double AgeWidth => _widths[(int)SummaryColumnKind.Age];

    /// <summary>Widens the automatic fixed columns to fit one row's texts.</summary>
    public void Grow(string key, string hz, string age, double dpi)
    {
        string[] texts = [key, hz, age];
        for (int i = 0; i < texts.Length; i++)
        {
            if (!_fixed[i])
            {
                double needed = Measure(texts[i], dpi) + CellPadding;
                if (needed > _widths[i])
                {
                    SetWidth((SummaryColumnKind)i, needed);
                }
            }
        }
    }

    /// <summary>Widens an automatic field column to fit its title and text.</summary>
    public void GrowField(FieldColumn column, string title, string text, double dpi)
    {
        if (!column.IsFixed)
        {
            column.Width = Math.Max(column.Width, Math.Max(Measure(title, dpi), Measure(text, dpi)) + CellPadding);
        }
    }

    /// <summary>Sets a fixed column's width by a drag of its edge.</summary>
    public void Resize(SummaryColumnKind kind, double delta)
    {
        _fixed[(int)kind] = true;
        SetWidth(kind, Math.Max(MinWidth, _widths[(int)kind] + delta));
    }

    /// <summary>Sets a field column's width by a drag of its edge.</summary>
    public void ResizeField(FieldColumn column, double delta)
    {
        column.IsFixed = true;
        column.Width = Math.Max(MinWidth, column.Width + delta);
    }

    /// <summary>Returns the fixed columns to automatic widths.</summary>
    public void Reset()
    {
        for (int i = 0; i < Defaults.Length; i++)
        {
            _fixed[i] = false;
            SetWidth((SummaryColumnKind)i, Defaults[i]);
        }
    }

    /// <summary>Returns a field column to its automatic width.</summary>
    public static void ResetField(FieldColumn column)
    {
        column.IsFixed = false;
        column.Width = FieldWidth;
    }

    private void SetWidth(SummaryColumnKind kind, double width)
    {
        _widths[(int)kind] = width;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(kind + "Width"));
    }

    private static double Measure(string text, double dpi)
        => new FormattedText(text ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            SystemFonts.MessageFontSize, Brushes.Black, dpi).WidthIncludingTrailingWhitespace;
}
