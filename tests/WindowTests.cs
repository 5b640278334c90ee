using System;
using System.Linq;
using Xunit;

// The window's jobs, through the page on the WebView2 stand-in; each log is its name, then its lines.
public class WindowTests
{
    /// <summary>
    /// The first column, time, is not counted as a channel, so this log has 4 rows and 2 channels.
    /// Gaps leave speed with 10, 30 and 20, giving mean 20. rpm keeps 1000, 1500 and 2000, giving
    /// mean 1500.
    /// </summary>
    const string Drive = "drive.csv\ntime,speed,rpm\n0,10,1000\n1,,1500\n2,30,n/a\n3,20,2000\n";
    /// <summary>
    /// rpm is the only channel this log shares with drive.csv. Its means are 1000 for rpm and 82.5
    /// for temp.
    /// </summary>
    const string Lap = "lap.csv\ntime,rpm,temp\n0,900,80\n1,1100,85\n";

    static Viewer Open(params string[] logs)
    {
        Viewer viewer = new Viewer(logs);
        // Any status beginning with "Loaded" means the first log has been read. Until times out
        // after about 30 seconds.
        viewer.Until(() => viewer.Status.StartsWith("Loaded"));
        return viewer;
    }

    [Fact]
    public void OpenNamesTheLogInCaptionAndStatus()
    {
        using (Viewer viewer = Open(Drive)) {
            Assert.StartsWith("drive.csv — Tuna Log Viewer ", viewer.Caption);
            Assert.Equal("Loaded drive.csv: 4 rows, 2 channels", viewer.Status);
            Assert.True(viewer.On(() => viewer.Item("&View").Enabled));
        }
    }

    [Fact]
    public void CompareAddsComparisonLogs()
    {
        using (Viewer viewer = Open(Drive)) {
            viewer.Click("Add comparison logs...");
            viewer.Answer(viewer.Log(Lap));
            viewer.Until(() => viewer.Status == "Loaded lap.csv: 2 rows, 2 channels");
            Assert.StartsWith("drive.csv — ", viewer.Caption);
        }
    }

    [Fact]
    public void CloseLeavesNoLogOpen()
    {
        using (Viewer viewer = Open(Drive)) {
            viewer.Click("Close log");
            viewer.Until(() => viewer.Status == "Ready");
            Assert.StartsWith("Tuna Log Viewer ", viewer.Caption);
            // After Close log, every item that needs an open log must be disabled again.
            Assert.False(viewer.On(() => new[] { "&View", "Close log", "Add comparison logs...", "Export HTML report...", "Export Markdown report..." }.Any(i => viewer.Item(i).Enabled)));
        }
    }

    // The HTML report holds the charts of the view chosen; comparison logs overlay the channels of
    // the same name only.
    [Fact]
    public void ViewsShowTheirCharts()
    {
        using (Viewer viewer = Open(Drive, Lap)) {
            viewer.Click("Histograms");
            string html = viewer.Report("Export HTML report...", "drive-report.html");
            Assert.Contains("<h3>speed (10 to 30)</h3>", html);
            Assert.Equal(40, html.Split(new[] { "<rect" }, StringSplitOptions.None).Length - 1);
            viewer.Click("Compare");
            string[] charts = viewer.Report("Export HTML report...", "drive-report.html").Split(new[] { "<h3>" }, StringSplitOptions.None);
            // speed is only in drive.csv, so its chart carries no lap.csv label. rpm is in both
            // logs, so lap.csv is drawn over it.
            Assert.DoesNotContain(">lap.csv</text>", charts.Single(c => c.StartsWith("speed</h3>")));
            Assert.Contains(">lap.csv</text>", charts.Single(c => c.StartsWith("rpm</h3>")));
            viewer.Click("Graphs");
            html = viewer.Report("Export HTML report...", "drive-report.html");
            Assert.Contains("<h3>rpm</h3>", html);
            // The Graphs view leaves comparison logs out altogether.
            Assert.DoesNotContain(">lap.csv</text>", html);
        }
    }

    // Gaps, empty or not a number, are left out of each channel's minimum, maximum and mean.
    [Fact]
    public void ReportsHoldEachLogsStatistics()
    {
        using (Viewer viewer = Open(Drive, Lap)) {
            string table = "\n\n| Channel | Minimum | Maximum | Mean |\n| --- | ---: | ---: | ---: |\n";
            Assert.Equal("# drive.csv report\n\n## drive.csv\n\nRows: 4" + table + "| speed | 10 | 30 | 20 |\n| rpm | 1000 | 2000 | 1500 |\n\n" +
                "## lap.csv\n\nRows: 2" + table + "| rpm | 900 | 1100 | 1000 |\n| temp | 80 | 85 | 82.5 |\n", viewer.Report("Export Markdown report...", "drive-report.md"));
            string html = viewer.Report("Export HTML report...", "drive-report.html");
            Assert.StartsWith("<!DOCTYPE html>", html);
            Assert.Contains("<h2>lap.csv</h2><p>Rows: 2</p>", html);
            Assert.Contains("<tr><td>speed</td><td>10</td><td>30</td><td>20</td></tr>", html);
        }
    }

    [Fact]
    public void FileThatIsNoLogLeavesTheOpenLogAndSaysWhy()
    {
        using (Viewer viewer = Open(Drive)) {
            viewer.Click("&Open logs...");
            viewer.Answer(viewer.Log("numbers.csv\n1,2\n3,4\n"));
            // A first row that is all numbers is refused as a header. A header followed only by
            // empty cells leaves no rows of numbers. In both cases the log already open stays
            // open.
            viewer.Until(() => viewer.Status == "Could not open: numbers.csv has no header row of channel names.");
            viewer.Click("&Open logs...");
            viewer.Answer(viewer.Log("header.csv\ntime,speed\n,\n"));
            viewer.Until(() => viewer.Status == "Could not open: header.csv has no rows of numbers.");
            Assert.StartsWith("drive.csv — ", viewer.Caption);
        }
    }

    [Fact]
    public void MissingFileOpensNothing()
    {
        // The name has no newline, so Log writes no file, and the window starts on a path that
        // does not exist.
        using (Viewer viewer = new Viewer("missing.csv")) {
            Assert.Equal("Log file not found.", viewer.Dismiss());
            Assert.StartsWith("Tuna Log Viewer ", viewer.Caption);
            Assert.Equal("Ready", viewer.Status);
        }
    }
}
