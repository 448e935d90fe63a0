// Stand-in for the Windows shell's WScript.Shell, where there is no Windows shell (Mono on Linux).
// Save writes the shortcut as plain text, one Name=value line for each property, not as a binary .lnk file.
using System.IO;

namespace WScript
{
    public sealed class Shell
    {
        public Shortcut CreateShortcut(string path)
        {
            // Any path is accepted here; Windows requires a .lnk or .url ending.
            return new Shortcut(path);
        }
    }

    public sealed class Shortcut
    {
        private readonly string path;

        public Shortcut(string path)
        {
            this.path = path;
        }

        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation, "Description=" + Description });
        }
    }
}
