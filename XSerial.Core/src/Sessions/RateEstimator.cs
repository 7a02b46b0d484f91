namespace XSerial.Core.Sessions;
 
/// <summary>
/// 실제 입출력 바이트의 최근 이동 평균 속도. 끊김 구간은 새 표본이 없으므로
/// 구간이 창에서 밀려나며 속도가 0으로 떨어진다(수신 없음은 오판이 아니다).
/// </summary>
public sealed class RateEstimator
{
    private readonly TimeSpan _window;
    private readonly Queue<(TimeSpan At, long TotalBytes)> _samples = new();

    public RateEstimator(TimeSpan? window = null)
    {
        _window = window ?? TimeSpan.FromSeconds(1);
    }

    /// <summary>누적 바이트를 갱신하고 이동한 바이트/초를 반환한다.</summary>
    public double Update(long totalBytes, TimeSpan now)
    {
        _samples.Enqueue((now, totalBytes));
        // At least two samples are always kept, so there is a span to divide by. Example with a 1
        // s window: (0 s, 0), (0.5 s, 500), (1.5 s, 1500) drops the first sample, giving (1500 −
        // 500) / 1.0 = 1000 B/s.
        while (_samples.Count > 2 && now - _samples.Peek().At > _window)
            _samples.Dequeue();
        var oldest = _samples.Peek();
        var seconds = (now - oldest.At).TotalSeconds;
        // A first sample or a repeated timestamp yields 0. A total that went down is clamped to 0
        // rather than going negative.
        return seconds <= 0 ? 0 : Math.Max(0, totalBytes - oldest.TotalBytes) / seconds;
    }

    public void Reset() => _samples.Clear();
}
