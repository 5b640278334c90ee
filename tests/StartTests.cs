using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class StartTests
{
    internal static readonly string Source = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src"));

    // Runs the executable as a user starts it, with local application data in a folder of its own,
    // until the page shows up there or the time runs out; then ends it and whatever it started.
    static string Start(string exe)
    {
        string data = Path.Combine(Path.GetTempPath(), "tuna-" + Guid.NewGuid().ToString("N"));
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        using (Process viewer = Process.Start(start)) {
            string page = Path.Combine(data, "Tuna Log Viewer", "viewer.html");
            for (int i = 0; i < 100 && !File.Exists(page); i++) Thread.Sleep(100);
            viewer.Kill();
            viewer.WaitForExit();
        }
        Process.Start("pkill", "-f " + data).WaitForExit();
        return Path.Combine(data, "Tuna Log Viewer");
    }

    [Fact]
    public void StartingUnpacksPageAndLoader()
    {
        string folder = Start(typeof(OfflineViewer).Assembly.Location);
        Assert.Equal(File.ReadAllText(Path.Combine(Source, "viewer.html")), File.ReadAllText(Path.Combine(folder, "viewer.html")));
        Assert.True(File.Exists(Path.Combine(folder, "WebView2-1.0.3537.50", "win-x64", "WebView2Loader.dll")));
    }

    [Fact]
    public void ExecutableWithoutTrailerWritesNoPage()
    {
        byte[] exe = File.ReadAllBytes(typeof(OfflineViewer).Assembly.Location);
        string cut = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
        using (FileStream output = File.Create(cut)) output.Write(exe, 0, exe.Length - 12);
        Assert.False(File.Exists(Path.Combine(Start(cut), "viewer.html")));
    }
}
