/*
 * Shows a Windows Forms dialog where the user picks an install folder, a window mode and a
 * resolution, then installs a game client in one async run. Install downloads two zip archives
 * into a temporary folder made for that run, extracts them, checks each for an expected entry and
 * copies them into the chosen folder, while mapping download progress onto one 0–100 bar. It then
 * writes the display choices to the current user's registry, creates a desktop shortcut that runs
 * a PowerShell launcher script, writes a marker file and closes. Install sets installDir before
 * CreateShortcut reads it, so that order must hold. Log and SetProgress repost themselves onto the
 * UI thread, so download callbacks can call them.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

public sealed class SylaRixInstaller : Form
{
    /// <summary>
    /// Setting the environment variable overrides the default server. Install appends
    /// "/pc-core.zip" and "/data.zip" to this value, so it should have no trailing slash.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("SYLARIX_BASE_URL") ?? "http://203.0.113.10:8080";
    private TextBox pathBox;
    private ComboBox modeBox;
    private ComboBox resolutionBox;
    private Button installButton;
    private ProgressBar progress;
    private TextBox logBox;
    /// <summary>
    /// Install assigns this from the path box, and CreateShortcut reads it afterwards to build the
    /// target, arguments and icon.
    /// </summary>
    private string installDir;

    public SylaRixInstaller()
    {
        Text = "Instalar SylaRix Online";
        Width = 650;
        Height = 470;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        Controls.Add(new Label { Text = "Pasta de instalacao:", Left = 20, Top = 22, Width = 150 });
        pathBox = new TextBox { Left = 20, Top = 45, Width = 500, Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SylaRix") };
        Controls.Add(pathBox);
        var browse = new Button { Text = "...", Left = 530, Top = 43, Width = 55 };
        browse.Click += (s, e) => {
            using (var dialog = new FolderBrowserDialog()) { dialog.SelectedPath = pathBox.Text; if (dialog.ShowDialog() == DialogResult.OK) pathBox.Text = dialog.SelectedPath; }
        };
        Controls.Add(browse);

        Controls.Add(new Label { Text = "Modo:", Left = 20, Top = 85, Width = 80 });
        modeBox = new ComboBox { Left = 20, Top = 108, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        modeBox.Items.AddRange(new object[] { "Modo janela", "Tela cheia" });
        modeBox.SelectedIndex = 0;
        Controls.Add(modeBox);
        Controls.Add(new Label { Text = "Resolucao:", Left = 270, Top = 85, Width = 100 });
        resolutionBox = new ComboBox { Left = 270, Top = 108, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        resolutionBox.Items.AddRange(new object[] { "800x600", "1024x768", "1280x1024", "1366x768", "1440x900", "1680x1050", "1920x1080" });
        // Index 3 is "1366x768", which ConfigureRegistry turns into code 4 through its
        // index-aligned table.
        resolutionBox.SelectedIndex = 3;
        Controls.Add(resolutionBox);

        installButton = new Button { Text = "Instalar SylaRix", Left = 20, Top = 150, Width = 160, Height = 34 };
        // Install catches its own exceptions, so none escapes this async void handler.
        installButton.Click += async (s, e) => await Install();
        Controls.Add(installButton);
        progress = new ProgressBar { Left = 20, Top = 200, Width = 565, Height = 22 };
        Controls.Add(progress);
        logBox = new TextBox { Left = 20, Top = 235, Width = 565, Height = 155, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        Controls.Add(logBox);
    }

    private void Log(string text)
    {
        // A call from a non-UI thread, such as a download progress event, is queued onto the UI
        // thread with BeginInvoke and returns without waiting.
        if (InvokeRequired) { BeginInvoke(new Action<string>(Log), text); return; }
        logBox.AppendText(text + Environment.NewLine);
    }

    private void SetProgress(int value)
    {
        if (InvokeRequired) { BeginInvoke(new Action<int>(SetProgress), value); return; }
        // The value is clamped because ProgressBar throws when Value falls outside its default
        // 0–100 range.
        progress.Value = Math.Max(0, Math.Min(100, value));
    }

    private async Task Install()
    {
        // The inputs are disabled so that a second click cannot start a second install. They are
        // re-enabled only on failure, because success closes the form.
        installButton.Enabled = false;
        pathBox.Enabled = false;
        modeBox.Enabled = false;
        resolutionBox.Enabled = false;
        try
        {
            // Surrounding quotes from a pasted path are stripped. A relative path resolves against
            // the current directory, and an empty path throws, which the catch below reports.
            installDir = Path.GetFullPath(pathBox.Text.Trim().Trim('"'));
            Directory.CreateDirectory(installDir);
            // A fresh GUID folder keeps leftovers from earlier runs out of the way, because
            // ExtractToDirectory throws if a file it extracts already exists.
            string downloadDir = Path.Combine(Path.GetTempPath(), "SylaRixInstaller_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(downloadDir);
            try
            {
                string coreZip = Path.Combine(downloadDir, "pc-core.zip");
                string dataZip = Path.Combine(downloadDir, "data.zip");
                string coreExtract = Path.Combine(downloadDir, "core");
                string dataExtract = Path.Combine(downloadDir, "data");

                // The bar spans 0–12 for the core download and 12–95 for the data download. It
                // then jumps to 97 and finally to 100.
                await Download(BaseUrl + "/pc-core.zip", coreZip, 0, 12);
                ZipFile.ExtractToDirectory(coreZip, coreExtract);
                // Only the contents of the archive's top-level SylaRix-PC folder are copied. If
                // that folder is absent, CopyDirectory throws.
                string coreRoot = Path.Combine(coreExtract, "SylaRix-PC");
                CopyDirectory(coreRoot, installDir);
                // This check runs after the copy, so on failure the copied files stay in
                // installDir.
                if (!File.Exists(Path.Combine(installDir, "Main.exe"))) throw new Exception("Main.exe nao foi encontrado no pacote principal.");

                await Download(BaseUrl + "/data.zip", dataZip, 12, 95);
                ZipFile.ExtractToDirectory(dataZip, dataExtract);
                string dataRoot = Path.Combine(dataExtract, "Data");
                // Unlike the core package, the data package is validated before anything is
                // copied.
                if (!Directory.Exists(Path.Combine(dataRoot, "Local", "Por"))) throw new Exception("Pacote de dados invalido: Data\\Local\\Por ausente.");
                CopyDirectory(dataRoot, Path.Combine(installDir, "Data"));

                SetProgress(97);
                ConfigureRegistry();
                CreateShortcut();
                File.WriteAllText(Path.Combine(installDir, ".sylarix_installed"), DateTime.Now.ToString("s"));
                SetProgress(100);
                Log("Instalacao concluida em: " + installDir);
                Log("Atalho criado na area de trabalho.");
                MessageBox.Show("SylaRix foi instalado com sucesso.\n\nPasta: " + installDir, "SylaRix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            finally { try { Directory.Delete(downloadDir, true); } catch { } }
        }
        catch (Exception ex)
        {
            Log("ERRO: " + ex.Message);
            MessageBox.Show("A instalacao nao foi concluida:\n\n" + ex.Message, "SylaRix - erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            installButton.Enabled = true;
            pathBox.Enabled = true;
            modeBox.Enabled = true;
            resolutionBox.Enabled = true;
        }
    }

    private async Task Download(string url, string target, int start, int end)
    {
        Log("Baixando " + Path.GetFileName(target) + "...");
        using (var client = new WebClient())
        {
            // The product is taken before dividing, to keep integer precision. Example: with start
            // 12, end 95 and 50%, the bar gets 12 + 50*83/100 = 12 + 41 = 53.
            client.DownloadProgressChanged += (s, e) => SetProgress(start + e.ProgressPercentage * (end - start) / 100);
            await client.DownloadFileTaskAsync(new Uri(url), target);
        }
    }

    private void ConfigureRegistry()
    {
        // Each entry lines up by index with the seven resolutionBox items.
        int[] resolutionCodes = { 1, 2, 3, 4, 5, 7, 8 };
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Webzen\Mu\Config"))
        {
            key.SetValue("LangSelection", "Por");
            // Index 0 ("Modo janela") writes 1, and any other choice writes 0.
            key.SetValue("WindowMode", modeBox.SelectedIndex == 0 ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("Resolution", resolutionCodes[resolutionBox.SelectedIndex], RegistryValueKind.DWord);
        }
    }

    private void CreateShortcut()
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string shortcutPath = Path.Combine(desktop, "SylaRix.lnk");
        // Type.GetType returns null unless an interop assembly by that name loads, so the ProgID
        // lookup usually supplies the COM type. The calls below are late-bound through dynamic.
        dynamic shell = Activator.CreateInstance(Type.GetType("WScript.Shell, WScript") ?? Type.GetTypeFromProgID("WScript.Shell"));
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
        // The script path is quoted so that install folders containing spaces still work.
        shortcut.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(installDir, "SylaRixLauncher.ps1") + "\"";
        shortcut.WorkingDirectory = installDir;
        // The ",0" suffix picks the first icon resource in Main.exe.
        shortcut.IconLocation = Path.Combine(installDir, "Main.exe") + ",0";
        shortcut.Description = "SylaRix Online";
        shortcut.Save();
    }

    /// <summary>
    /// Recurses depth-first and overwrites files that share a name. Files already in the target
    /// that are not in the source are left alone.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
        foreach (string directory in Directory.GetDirectories(source)) CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
    }

    /// <summary>
    /// An STA thread is required for Windows Forms, FolderBrowserDialog and the COM shell object
    /// used by CreateShortcut.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SylaRixInstaller());
    }
}
