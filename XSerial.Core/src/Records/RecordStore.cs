/*
 * Holds session records in arrival order under one lock. It numbers them from 1 and drops the
 * oldest once their data bytes exceed the capacity. Readers track the last sequence they saw, then
 * call CopySince to get newer records and to learn whether any they missed were evicted.
 */
namespace XSerial.Core.Records;

/// <summary>
/// Bounded store of session records with monotonic sequence numbers.
/// </summary>
public sealed class RecordStore
{
    private readonly long _capacityBytes;
    private readonly object _gate = new();
    private readonly Queue<SessionRecord> _records = new();
    private long _heldBytes;
    /// <summary>
    /// Clear never resets this, so sequence numbers keep rising across clears.
    /// </summary>
    private long _nextSequence = 1;

    public RecordStore(long capacityBytes)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacityBytes, 1024);
        _capacityBytes = capacityBytes;
    }

    public long CapacityBytes => _capacityBytes;

    public long EvictedBytes { get; private set; }

    public long EvictedRecords { get; private set; }

    public long FirstSequence
    {
        get
        {
            lock (_gate)
            {
                // An empty store reports the next sequence, which is one past LastSequence.
                return _records.TryPeek(out SessionRecord? first) ? first.Sequence : _nextSequence;
            }
        }
    }

    public long LastSequence
    {
        get
        {
            lock (_gate)
            {
                return _nextSequence - 1;
            }
        }
    }

    public SessionRecord Append(RecordKind kind, DateTimeOffset time, byte[] ownedData)
    {
        lock (_gate)
        {
            // The data array is stored as given, not copied.
            SessionRecord record = new(_nextSequence++, kind, time, ownedData);
            _records.Enqueue(record);
            _heldBytes += ownedData.Length;

            // The newest record is always kept, even when it alone is over capacity. With capacity
            // 1024 holding records of 600 and 400 bytes, appending 300 gives 1300 and evicts the
            // 600-byte record, leaving 700.
            while (_heldBytes > _capacityBytes && _records.Count > 1)
            {
                SessionRecord evicted = _records.Dequeue();
                _heldBytes -= evicted.Data.Length;
                EvictedBytes += evicted.Data.Length;
                EvictedRecords++;
            }

            return record;
        }
    }

    /// <summary>
    /// Copies records after <paramref name="afterSequence"/> into
    /// <paramref name="destination"/>, up to <paramref name="maxCount"/>.
    /// Returns true when a requested record was already evicted.
    /// </summary>
    public bool CopySince(long afterSequence, List<SessionRecord> destination, int maxCount = int.MaxValue)
    {
        lock (_gate)
        {
            // Asking for records after 5 while the oldest held is 9 means 6 to 8 were lost. An
            // empty store reports no gap.
            bool gap = _records.TryPeek(out SessionRecord? oldest) && oldest.Sequence > afterSequence + 1;
            int copied = 0;
            foreach (SessionRecord record in _records)
            {
                if (record.Sequence <= afterSequence)
                {
                    continue;
                }

                if (copied++ >= maxCount)
                {
                    break;
                }

                // Records are appended to destination, which is not cleared first.
                destination.Add(record);
            }

            return gap;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _records.Clear();
            _heldBytes = 0;
            EvictedBytes = 0;
            EvictedRecords = 0;
        }
    }
}
