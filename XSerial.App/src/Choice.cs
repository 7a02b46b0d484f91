namespace XSerial.App;

/// <summary>A value offered in a list, shown by its label.</summary>
public sealed record Choice<T>(T Value, string Label)
{
    public override string ToString() => Label;
}
