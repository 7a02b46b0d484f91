namespace XSerial.Core.Records;

/// <summary>A byte range or control event with a sequence number and timestamp.</summary>
public sealed record SessionRecord(long Sequence, RecordKind Kind, DateTimeOffset Time, byte[] Data)
{
    /// <summary>
    /// Shared empty payload for control records that carry no bytes.
    /// </summary>
    public static readonly byte[] NoData = [];
}
