// Stand-in for the installer that the release site serves: it installs nothing, and only notes
// that it ran and with what arguments, in TunaLogViewerSetup.log in the temporary folder.
using System.IO;

static class Setup
{
    static void Main(string[] args) { File.WriteAllText(Path.Combine(Path.GetTempPath(), "TunaLogViewerSetup.log"), string.Join(" ", args)); }
}
