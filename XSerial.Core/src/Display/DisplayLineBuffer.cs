/*
 * Keeps the most recent display lines in a fixed array used as a ring. _start marks the oldest
 * line, and logical index i maps to slot (_start + i) modulo capacity.
 */
namespace XSerial.Core.Display;

/// <summary>Fixed-capacity ring of display lines; evicts the oldest when full.</summary>
public sealed class DisplayLineBuffer
{
    private readonly DisplayLine[] _ring;
    private int _start;

    public DisplayLineBuffer(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 16);
        _ring = new DisplayLine[capacity];
    }

    public int Count { get; private set; }

    public int Capacity => _ring.Length;

    public long EvictedLines { get; private set; }

    public long TotalAdded { get; private set; }

    public DisplayLine this[int index]
    {
        get
        {
            ArgumentOutOfRangeException.ThrowIfNegative(index);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Count);
            return _ring[(_start + index) % _ring.Length];
        }
    }

    public void Add(DisplayLine line)
    {
        TotalAdded++;
        if (Count < _ring.Length)
        {
            _ring[(_start + Count) % _ring.Length] = line;
            Count++;
            return;
        }

        // When the ring is full, the new line overwrites the oldest slot and _start advances. With
        // capacity 16, the seventeenth add lands in slot 0, and index 0 then reads slot 1.
        _ring[_start] = line;
        _start = (_start + 1) % _ring.Length;
        EvictedLines++;
    }

    public void Clear()
    {
        Array.Clear(_ring);
        _start = 0;
        Count = 0;
        EvictedLines = 0;
        TotalAdded = 0;
    }
}
