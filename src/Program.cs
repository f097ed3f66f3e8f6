/*
 * Starts the launcher. Its window brings the client folder, the launcher's own folder beside
 * Main.exe, up to the signed release on UpdateCore.Origin in the background, then opens the
 * graphics settings and starts the game.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

public static class Program {
    [STAThread]
    public static void Main() {
        Application.EnableVisualStyles();
        Application.Run(new Launcher(AppDomain.CurrentDomain.BaseDirectory));
    }
}

public class Launcher : Form {
    /// <summary>
    /// The public half of the release key, in XML; Verify checks every manifest against it.
    /// </summary>
    public const string ReleaseKey = "<RSAKeyValue><Modulus>yvMIswTwonopgsyFloxNtiQgS6V9Xv/DGgUiVsWB6yXPpnmHp0Ab2NSDKktyI4lhzHhn870an6vjO8vhTF3hTO81KFru2ex0qIJSBpOFL2RqJAK4w6+4ZnPGhx69N/6PK7ItYV8CUfLJNX0JXdrRbcSPPwP4Oo3/ay/qf5paykUOHUrpwdE51uwAmRYpThfM/nfkvjAN0z/BAp9G6w7fYwdA9cLI0KU0xJw6V1duGNZVEY8pNdMuuCvWNajmA2jEdhp7l4LLBOJ2ToDd3VxB1NgUmiDz4P9pnHrNXfPH5tJjj8JnNqODyZkqoJIbfbadCNJftpe6h2kHF3LEPrcVKw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private readonly string folder;
    private readonly Label status = new Label { Text = "Buscando actualizaciones..." };
    private readonly ProgressBar bar = new ProgressBar();
    private readonly Button settings = new Button { Text = "Configuración gráfica", BackColor = Color.FromArgb(34, 46, 62), FlatStyle = FlatStyle.Flat, Enabled = false };
    private readonly Button play = new Button { Text = "Jugar", BackColor = Color.FromArgb(225, 182, 106), ForeColor = Color.FromArgb(15, 20, 28), FlatStyle = FlatStyle.Flat, Enabled = false };
    public Launcher(string folder) {
        this.folder = folder;
        Text = "MU LEALTAD";
        ClientSize = new Size(550, 250);
        BackColor = Color.FromArgb(12, 18, 26);
        ForeColor = Color.FromArgb(235, 228, 213);
        Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Label title = new Label { Text = "MU LEALTAD", Font = new Font("Segoe UI", 16F, FontStyle.Bold) };
        title.SetBounds(23, 20, 505, 30); Controls.Add(title);
        status.SetBounds(24, 80, 500, 40); Controls.Add(status);
        bar.SetBounds(24, 125, 500, 25); Controls.Add(bar);
        settings.SetBounds(24, 190, 209, 35); settings.Click += delegate { new GraphicsSettings(folder).ShowDialog(this); }; Controls.Add(settings);
        play.SetBounds(312, 190, 209, 35); play.Click += delegate { Play(); }; Controls.Add(play);
        Shown += delegate { new Thread(Run) { IsBackground = true }.Start(); };
    }
    /// <summary>
    /// Runs the update off the UI thread; progress and the outcome reach the window through
    /// BeginInvoke, and an error only shows its message.
    /// </summary>
    private void Run() {
        string error = null;
        try { UpdateClient(folder, (text, percent) => BeginInvoke((Action)delegate { status.Text = text; bar.Value = percent; })); }
        catch (Exception ex) { error = "No se pudo actualizar: " + ex.Message; }
        BeginInvoke((Action)delegate { if (error != null) status.Text = error; settings.Enabled = play.Enabled = true; });
    }
    /// <summary>
    /// Gets the manifest and its signature into a new temporary folder, verifies them against the
    /// release key and installs the listed files that differ; returns how many were installed.
    /// </summary>
    public static int UpdateClient(string folder, Action<string, int> progress) {
        UpdateCore.PublicKey = ReleaseKey;
        string temp = Path.Combine(Path.GetTempPath(), "mu-lealtad-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try {
            string list = Path.Combine(temp, "lista.json"), signature = Path.Combine(temp, "lista.json.firma");
            UpdateCore.Fetch("lista.json", list, 4000000);
            UpdateCore.Fetch("lista.json.firma", signature, 1024);
            Release release = UpdateCore.Verify(File.ReadAllBytes(list), File.ReadAllBytes(signature), UpdateCore.PublicKey);
            return UpdateCore.Apply(folder, release, f => { string file = Path.Combine(temp, Guid.NewGuid().ToString("N")); UpdateCore.Fetch(f.path, file, f.size); return file; }, progress);
        }
        finally { Directory.Delete(temp, true); }
    }
    private void Play() {
        try { Process.Start(new ProcessStartInfo(Path.Combine(folder, "Main.exe")) { WorkingDirectory = folder, UseShellExecute = false }); }
        catch (Exception ex) { status.Text = "No se pudo iniciar MU: " + ex.Message; }
    }
}
