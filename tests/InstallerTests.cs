using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class InstallerTests
{
    // Runs the window as Main does, lets choose set its fields, clicks "Instalar SylaRix" and closes every message box;
    // returns the log and whether all controls were enabled when the window closed.
    private static (string log, bool enabled) Install(Action<Control[]> choose)
    {
        string log = null;
        bool enabled = false;
        var thread = new Thread(() => {
            var form = new SylaRixInstaller();
            var controls = form.Controls.Cast<Control>().ToArray();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            bool clicked = false;
            form.Shown += (s, e) => { choose(controls); clicked = true; controls.OfType<Button>().First(b => b.Text == "Instalar SylaRix").PerformClick(); };
            timer.Tick += (s, e) => {
                foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) open.Close();
                if (clicked && controls.All(c => c.Enabled)) form.Close();
            };
            form.FormClosing += (s, e) => { timer.Stop(); log = controls.OfType<TextBox>().Last().Text; enabled = controls.All(c => c.Enabled); };
            timer.Start();
            Application.Run(form);
        });
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "the installer did not close");
        return (log, enabled);
    }

    [Fact]
    public void EmptyFolderFailsAndGivesTheControlsBack()
    {
        var result = Install(c => c.OfType<TextBox>().First().Text = "");
        Assert.StartsWith("ERRO:", result.log.Trim().Split('\n').Last());
        Assert.True(result.enabled);
    }
}
