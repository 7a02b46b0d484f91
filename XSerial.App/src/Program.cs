/*
 * Runs Velopack's install and update hooks, parses command-line flags into LaunchOptions, then
 * starts the WPF application with a MainWindow that receives those options.
 */
namespace XSerial.App;

using Velopack;

public static class Program
{
    /// <summary>
    /// WPF requires a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack 설치·업데이트 훅을 가장 먼저 처리한다.
        VelopackApp.Build().Run();

        var options = LaunchOptions.Parse(args);
        var app = new App();
        app.InitializeComponent();
        app.Run(new MainWindow(options));
    }
}

public sealed record LaunchOptions(
    bool Preview,
    bool Flood,
    bool Split,
    bool Duplicate,
    bool ResizeTest,
    string? CapturePath)
{
    /// <summary>가짜 포트를 쓰는 옵션인지 여부.</summary>
    public bool UsesFakePort => Preview || Flood || Duplicate;

    public static LaunchOptions Parse(string[] args)
    {
        // The path is the argument after "--capture"; as the last argument it gives null. Flags
        // match exactly, in any order.
        var capture = Array.IndexOf(args, "--capture");
        return new LaunchOptions(
            args.Contains("--preview"),
            args.Contains("--preview-flood"),
            args.Contains("--preview-split"),
            args.Contains("--preview-duplicate"),
            args.Contains("--preview-resize"),
            capture >= 0 && capture + 1 < args.Length ? args[capture + 1] : null);
    }
}
