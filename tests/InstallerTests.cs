/*
 * Drives the SylaRixInstaller window end to end against a local HTTP server. The static
 * constructor starts that server over the Served folder and a single STA thread that runs every
 * queued window. Serve fills the folder with zip packages before a test. Install runs the form on
 * that thread, sets its fields, clicks install and waits for the controls to come back. Tests then
 * check the last log line, the installed files, the registry values and the shortcut text.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class InstallerTests
{
    /// <summary>
    /// One random temp folder is shared by all tests in the process, and Serve empties it before
    /// each use.
    /// </summary>
    private static readonly string Served = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    // Serves the files of Served on a free port of 127.0.0.1, and points the installer at it.
    static InstallerTests()
    {
        // Port 0 makes the OS pick a free port; it is released again so that HttpListener can bind
        // the same number.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        Environment.SetEnvironmentVariable("SYLARIX_BASE_URL", url);
        // Windows Forms needs an STA thread; as a background thread it does not keep the test
        // process alive once tests end.
        var ui = new Thread(() => { foreach (var run in Ui.GetConsumingEnumerable()) run(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Task.Run(() => {
            while (true)
            {
                // GetContext blocks, so requests are answered one at a time.
                var context = listener.GetContext();
                // A request for /data.zip maps to Served/data.zip; a missing file gets a 404 with
                // an empty body.
                string file = Path.Combine(Served, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(file)) { byte[] body = File.ReadAllBytes(file); context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length); }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }

    // Serves pc-core.zip holding the empty entries under SylaRix-PC/ and data.zip holding the others; no entry, no package.
    private static void Serve(params string[] entries)
    {
        foreach (string file in Directory.GetFiles(Served)) File.Delete(file);
        // Serve("SylaRix-PC/Main.exe", "Data/Local/Por/Text.bmd") yields pc-core.zip holding one
        // entry and data.zip holding the other.
        foreach (var package in entries.GroupBy(e => e.StartsWith("SylaRix-PC/") ? "pc-core.zip" : "data.zip"))
            using (var zip = ZipFile.Open(Path.Combine(Served, package.Key), ZipArchiveMode.Create))
                foreach (string entry in package) zip.CreateEntry(entry);
    }

    // Mono posts every async continuation of Windows Forms to the first thread that ran a window: all windows run on this one.
    private static readonly BlockingCollection<Action> Ui = new BlockingCollection<Action>();

    // Runs the window as Main does, lets choose set its fields, clicks "Instalar SylaRix" and closes every message box;
    // returns the log and whether all controls were enabled when the window closed.
    private static (string log, bool enabled) Install(Action<Control[]> choose)
    {
        // FormClosing writes these on the UI thread, and they are only read after closed.Wait
        // returns.
        string log = null;
        bool enabled = false;
        var closed = new ManualResetEventSlim();
        Ui.Add(() => {
            var form = new SylaRixInstaller();
            var controls = form.Controls.Cast<Control>().ToArray();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            bool clicked = false;
            // Setting clicked before the click stops the timer from closing the form while the
            // controls are still enabled from the start.
            form.Shown += (s, e) => { choose(controls); clicked = true; controls.OfType<Button>().First(b => b.Text == "Instalar SylaRix").PerformClick(); };
            timer.Tick += (s, e) => {
                // Every 100 ms any other open form, such as a message box, is closed; the form
                // closes once all controls are enabled again after the click.
                foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) open.Close();
                if (clicked && controls.All(c => c.Enabled)) form.Close();
            };
            // The first TextBox is the install folder and the last one holds the log.
            form.FormClosing += (s, e) => { timer.Stop(); log = controls.OfType<TextBox>().Last().Text; enabled = controls.All(c => c.Enabled); };
            timer.Start();
            Application.Run(form);
            closed.Set();
        });
        Assert.True(closed.Wait(TimeSpan.FromSeconds(60)), "the installer did not close");
        return (log, enabled);
    }

    [Fact]
    public void EmptyFolderFailsAndGivesTheControlsBack()
    {
        var result = Install(c => c.OfType<TextBox>().First().Text = "");
        // Trim drops trailing newlines, so Last returns the final written log line.
        Assert.StartsWith("ERRO:", result.log.Trim().Split('\n').Last());
        Assert.True(result.enabled);
    }

    [Theory]
    [InlineData("SylaRix-PC/SylaRixLauncher.ps1", "Data/Local/Por/Text.bmd")]
    [InlineData("SylaRix-PC/Main.exe", "Data/Local/Eng/Text.bmd")]
    [InlineData()]
    public void BadPackageFailsAndGivesTheControlsBack(params string[] entries)
    {
        Serve(entries);
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var result = Install(c => c.OfType<TextBox>().First().Text = folder);
        Assert.StartsWith("ERRO:", result.log.Trim().Split('\n').Last());
        Assert.True(result.enabled);
    }

    [Fact]
    public void InstallsFilesSettingsAndShortcut()
    {
        Serve("SylaRix-PC/Main.exe", "SylaRix-PC/SylaRixLauncher.ps1", "Data/Local/Por/Text.bmd");
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // The Desktop folder may not exist on Linux; any old shortcut is removed so the test reads
        // the one written by this run.
        string shortcut = Path.Combine(Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)).FullName, "SylaRix.lnk");
        File.Delete(shortcut);
        // Passing false means no error is raised when the key is absent.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Webzen\Mu\Config", false);

        Install(c => {
            c.OfType<TextBox>().First().Text = folder;
            c.OfType<ComboBox>().First().SelectedItem = "Tela cheia";
            c.OfType<ComboBox>().Last().SelectedItem = "1920x1080";
        });

        // Entries under SylaRix-PC/ are expected at the folder root, while the others keep their
        // paths.
        foreach (string file in new[] { "Main.exe", "SylaRixLauncher.ps1", "Data/Local/Por/Text.bmd", ".sylarix_installed" }) Assert.True(File.Exists(Path.Combine(folder, file)), file);
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Webzen\Mu\Config"))
        {
            Assert.Equal("Por", key.GetValue("LangSelection"));
            Assert.Equal(0, key.GetValue("WindowMode"));
            Assert.Equal(8, key.GetValue("Resolution"));
        }
        // The stub Shortcut writes plain Name=value lines, so the shortcut can be read as text.
        string[] lines = File.ReadAllLines(shortcut);
        Assert.Contains(lines, l => l.StartsWith("Arguments=") && l.Contains(Path.Combine(folder, "SylaRixLauncher.ps1")));
        Assert.Contains("WorkingDirectory=" + folder, lines);
    }
}
