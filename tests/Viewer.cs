using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs ViewerWindow as Main does, with logs named as on the command line, and answers its dialogs.
// Mono's WinForms synchronization context belongs to the first UI thread, so all windows run there.
sealed class Viewer : IDisposable
{
    private static readonly BlockingCollection<Action> runs = new BlockingCollection<Action>();

    static Viewer()
    {
        Thread ui = new Thread(delegate () { foreach (Action run in runs.GetConsumingEnumerable()) try { run(); } catch { } }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "tuna-" + Guid.NewGuid().ToString("N"));
    private ViewerWindow window;
    private volatile bool shown;

    internal Viewer(params string[] logs)
    {
        Directory.CreateDirectory(Folder);
        string page = Path.Combine(Folder, "viewer.html");
        File.Copy(Path.Combine(StartTests.Source, "viewer.html"), page);
        runs.Add(delegate {
            window = new ViewerWindow(page, Folder, logs.Select(Log).ToArray());
            window.Shown += delegate { shown = true; };
            Application.Run(window);
        });
    }

    // A log of the given lines in the viewer's folder, named by the text before its first newline.
    internal string Log(string log)
    {
        string[] parts = log.Split(new[] { '\n' }, 2);
        string path = Path.Combine(Folder, parts[0]);
        if (parts.Length > 1) File.WriteAllText(path, parts[1]);
        return path;
    }

    internal T On<T>(Func<T> read) { return (T)window.Invoke(read); }

    internal void Until(Func<bool> done)
    {
        for (int i = 0; i < 300; i++) { if (shown && On(done)) return; Thread.Sleep(100); }
        throw new TimeoutException(shown ? Caption + " / " + Status : "not shown");
    }

    internal string Caption { get { return On(() => window.Text); } }
    internal string Status { get { return On(() => window.Controls.OfType<StatusStrip>().First().Items[0].Text); } }

    internal ToolStripMenuItem Item(string text)
    {
        Func<ToolStripItemCollection, ToolStripMenuItem> find = null;
        find = items => items.OfType<ToolStripMenuItem>().Select(i => i.Text == text ? i : find(i.DropDownItems)).FirstOrDefault(i => i != null);
        return find(window.MainMenuStrip.Items);
    }

    internal void Click(string text) { window.BeginInvoke((Action)delegate { Item(text).PerformClick(); }); }

    // The dialog that the window shows, once it is up.
    internal Form Dialog()
    {
        Form dialog = null;
        Until(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Owner == window && f.Visible)) != null);
        return dialog;
    }

    // Types a name into a file dialog and accepts it.
    internal void Answer(string name)
    {
        Form dialog = Dialog();
        On(delegate {
            dialog.Controls.OfType<ComboBox>().ElementAt(1).Text = name;
            ((Button)dialog.AcceptButton).PerformClick();
            return 0;
        });
    }

    // Exports a report through the save dialog and reads the file where it says.
    internal string Report(string item, string name)
    {
        Click(item);
        Form dialog = Dialog();
        Assert.Equal(name, On(() => dialog.Controls.OfType<ComboBox>().ElementAt(1).Text));
        string path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + "-" + name);
        Answer(path);
        Until(() => File.Exists(path));
        return File.ReadAllText(path);
    }

    // Closes the message box that the window shows and returns its text, which Mono keeps in msgbox_text.
    // The window ignores Close until the box's modal loop has ended and destroyed its handle.
    internal string Dismiss()
    {
        Form box = Dialog();
        string text = On(delegate {
            box.Close();
            return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        });
        Until(() => !box.IsHandleCreated);
        return text;
    }

    public void Dispose()
    {
        window.Invoke((Action)window.Close);
        Directory.Delete(Folder, true);
    }
}
