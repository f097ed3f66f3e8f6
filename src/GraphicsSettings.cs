/*
 * Shows a fixed-size dialog that edits display resolution and window mode, stored as DWORD values
 * under a per-user key in the 32-bit registry view, plus effect size and brightness stored through
 * EffectsSettings in the client folder. The constructor builds the controls and loads the current
 * values. It wires the preset combo and the size slider so each follows the other, using
 * UpdateLabels and the init flag. Save refuses to run while a process named Main is open. It backs
 * up the old file and registry values into a timestamped folder, writes and reads back each
 * change, and on any failure restores whatever it had already changed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

public class GraphicsSettings : Form {
    /// <summary>
    /// Both loading and saving open this key in the 32-bit registry view, so they read and write
    /// the same values.
    /// </summary>
    private const string KeyPath = @"SOFTWARE\Webzen\Mu\Config";
    private readonly string root;
    private readonly GraphicsChoice resolution = new GraphicsChoice();
    private readonly GraphicsChoice mode = new GraphicsChoice();
    private readonly GraphicsChoice preset = new GraphicsChoice();
    private readonly TrackBar scale = new TrackBar();
    private readonly TrackBar brightness = new TrackBar();
    private readonly Label scaleValue = new Label();
    private readonly Label brightnessValue = new Label();
    private readonly Label feedback = new Label();
    /// <summary>
    /// True while the constructor loads values and while UpdateLabels moves the preset combo
    /// itself; the preset handler pushes a size to the slider only when this is false, so
    /// selections made in code never overwrite the slider.
    /// </summary>
    private bool init = true;
    /// <summary>
    /// Holds the stored Resolution values, one for each resolution combo item at the same index.
    /// Entry 0 pairs with the keep-current item and is never written, because Save writes only for
    /// an index above 0. On load, a registry value that is not in this array leaves index 0
    /// selected.
    /// </summary>
    private readonly int[] resolutions = new int[] { -1, 5, 6, 7, 8, 9, 10, 11 };
    public GraphicsSettings(string folder) {
        root = folder;
        Text = "MU LEALTAD · Configuración gráfica";
        ClientSize = new Size(550, 470);
        BackColor = Color.FromArgb(12, 18, 26);
        ForeColor = Color.FromArgb(235, 228, 213);
        Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AddLabel("CONFIGURACIÓN GRÁFICA", 23, 20, 505, 30).Font = new Font("Segoe UI", 16F, FontStyle.Bold);
        AddLabel("Resolución", 24, 72, 170, 24);
        resolution.SetBounds(205, 69, 316, 30);
        resolution.Items.AddRange(new object[] { "Mantener resolución actual", "1280 × 720", "1280 × 800", "1366 × 768", "1440 × 900", "1680 × 1050", "1920 × 1080", "1920 × 1200" });
        resolution.SelectedIndex = 0;
        Controls.Add(resolution);
        AddLabel("Pantalla", 24, 118, 170, 24);
        mode.SetBounds(205, 115, 316, 30);
        mode.Items.AddRange(new object[] { "Mantener modo actual", "Ventana", "Pantalla completa" });
        mode.SelectedIndex = 0;
        Controls.Add(mode);
        AddLabel("Efectos de poderes", 24, 166, 170, 24);
        preset.SetBounds(205, 163, 316, 30);
        preset.Items.AddRange(new object[] { "Suaves · 50%", "Equilibrados · 75%", "Completos · 100%", "Personalizado" });
        // The preset combo gets no starting selection here; it stays at -1 until UpdateLabels at
        // the end of the constructor picks an item from the slider value.
        Controls.Add(preset);
        AddLabel("Tamaño de efectos", 24, 216, 170, 25);
        scale.SetBounds(195, 206, 270, 45); scale.Minimum = 50; scale.Maximum = 100; scale.TickFrequency = 25;
        // Read receives a fallback and the slider's own range. The ValueChanged handlers are
        // attached further down, so setting Value here does not yet update any label.
        scale.Value = EffectsSettings.Read(root, "Tamano", 75, 50, 100); Controls.Add(scale);
        scaleValue.SetBounds(465, 216, 65, 26); Controls.Add(scaleValue);
        AddLabel("Brillo de poderes", 24, 267, 170, 25);
        brightness.SetBounds(195, 257, 270, 45); brightness.Minimum = 10; brightness.Maximum = 100; brightness.TickFrequency = 30;
        brightness.Value = EffectsSettings.Read(root, "Brillo", 35, 10, 100); Controls.Add(brightness);
        brightnessValue.SetBounds(465, 267, 65, 26); Controls.Add(brightnessValue);
        AddLabel("Los cambios se aplican al volver a abrir MU.\nLos efectos no cambian el daño ni la velocidad de ataque.",
            24, 313, 500, 43).ForeColor = Color.FromArgb(147, 163, 181);
        feedback.SetBounds(24, 363, 500, 40); Controls.Add(feedback);
        Button save = new Button { Text = "Guardar cambios", BackColor = Color.FromArgb(225, 182, 106), ForeColor = Color.FromArgb(15, 20, 28), FlatStyle = FlatStyle.Flat };
        save.SetBounds(312, 415, 209, 35); save.Click += delegate { Save(); }; Controls.Add(save);
        Button cancel = new Button { Text = "Cancelar", BackColor = Color.FromArgb(34, 46, 62), ForeColor = ForeColor, FlatStyle = FlatStyle.Flat };
        cancel.SetBounds(173, 415, 126, 35); cancel.Click += delegate { Close(); }; Controls.Add(cancel);
        CancelButton = cancel;
        scale.ValueChanged += delegate { UpdateLabels(); };
        brightness.ValueChanged += delegate { UpdateLabels(); };
        preset.SelectedIndexChanged += delegate {
            // Indexes 0 to 2 map to 50, 75 and 100, while index 3 (custom) leaves the slider
            // alone. Setting scale.Value raises ValueChanged and calls UpdateLabels again, but the
            // combo already matches by then, so nothing more changes.
            if (!init && preset.SelectedIndex < 3) { int[] values = { 50, 75, 100 }; scale.Value = values[preset.SelectedIndex]; }
            UpdateLabels();
        };
        // Loading is best effort: a missing key leaves both combos on their keep-current items,
        // and any exception only shows a note.
        try {
            using (RegistryKey outer = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32)) {
                using (RegistryKey key = outer.OpenSubKey(KeyPath)) {
                    if (key != null) {
                        object r = key.GetValue("Resolution");
                        if (r is int) { int index = Array.IndexOf(resolutions, (int)r); if (index >= 0) resolution.SelectedIndex = index; }
                        object m = key.GetValue("WindowMode");
                        // A registry value of 1 selects the windowed item (index 1) and 0 selects
                        // the full-screen item (index 2); any other value keeps index 0.
                        if (m is int && ((int)m == 0 || (int)m == 1)) mode.SelectedIndex = (int)m == 1 ? 1 : 2;
                    }
                }
            }
        }
        catch { feedback.Text = "Se conservará el modo actual si no elegís otro."; }
        init = false;
        UpdateLabels();
    }
    private Label AddLabel(string text, int x, int y, int width, int height) {
        Label label = new Label { Text = text }; label.SetBounds(x, y, width, height); Controls.Add(label); return label;
    }
    private void UpdateLabels() {
        scaleValue.Text = scale.Value + "%"; brightnessValue.Text = brightness.Value + "%";
        // Maps the slider back to a preset, for example 75 gives 1 and 60 gives 3 (custom).
        // Brightness plays no part in this mapping.
        int wanted = scale.Value == 50 ? 0 : scale.Value == 75 ? 1 : scale.Value == 100 ? 2 : 3;
        // init is raised around the assignment so that the preset handler does not push the
        // preset's size back onto the slider.
        if (preset.SelectedIndex != wanted) { init = true; preset.SelectedIndex = wanted; init = false; }
    }
    private void Save() {
        // Both guards return with a message before any file or registry value is touched.
        if (Process.GetProcessesByName("Main").Length > 0) { feedback.Text = "Cerrá MU antes de guardar la configuración."; return; }
        if (!File.Exists(Path.Combine(root, "Main.exe"))) { feedback.Text = "Colocá el launcher junto a Main.exe antes de guardar."; return; }
        // These locals record what existed before and which writes have started, so the catch
        // block can undo exactly those steps and no others.
        string effectsPath = Path.Combine(root, "Efectos.ini"), backup = null; byte[] oldEffects = null;
        RegistryKey outer = null, key = null; object oldResolution = null, oldMode = null;
        RegistryValueKind oldResolutionKind = RegistryValueKind.DWord, oldModeKind = RegistryValueKind.DWord;
        bool wroteEffects = false, changedResolution = false, changedMode = false;
        try {
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("Usá una carpeta normal del cliente.");
            // The new effects content is computed before any write, so a failure at this point
            // leaves everything unchanged.
            byte[] updated = EffectsSettings.Prepare(root, scale.Value, brightness.Value);
            oldEffects = File.Exists(effectsPath) ? File.ReadAllBytes(effectsPath) : null;
            string backupRoot = Path.Combine(root, "Respaldos-cliente");
            if (Directory.Exists(backupRoot) && (File.GetAttributes(backupRoot) & FileAttributes.ReparsePoint) != 0) throw new IOException("La carpeta de respaldos es un enlace.");
            // A millisecond timestamp gives each save its own backup folder.
            backup = Path.Combine(backupRoot, "Calidad-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(backup);
            if (oldEffects != null) File.WriteAllBytes(Path.Combine(backup, "Efectos.ini"), oldEffects);
            // The registry key is opened, and the old values are saved to JSON together with their
            // value kinds, only when a display option changes; otherwise key stays null, and the
            // finally block allows for that.
            if (resolution.SelectedIndex > 0 || mode.SelectedIndex > 0) {
                outer = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
                key = outer.CreateSubKey(KeyPath);
                oldResolution = key.GetValue("Resolution"); oldMode = key.GetValue("WindowMode");
                if (oldResolution != null) oldResolutionKind = key.GetValueKind("Resolution");
                if (oldMode != null) oldModeKind = key.GetValueKind("WindowMode");
                string displayBackup = new JavaScriptSerializer().Serialize(new { Resolution = oldResolution, ResolutionType = oldResolutionKind.ToString(), WindowMode = oldMode, WindowModeType = oldModeKind.ToString() });
                File.WriteAllText(Path.Combine(backup, "Pantalla-antes.json"), displayBackup);
            }
            // The flag is set before SetValue so that a write which fails partway is still rolled
            // back. Reading the value back as a boxed int and comparing it confirms the write.
            if (resolution.SelectedIndex > 0) { changedResolution = true; key.SetValue("Resolution", resolutions[resolution.SelectedIndex], RegistryValueKind.DWord); if (!object.Equals(key.GetValue("Resolution"), resolutions[resolution.SelectedIndex])) throw new IOException("No se verificó la resolución."); }
            // Combo index 1 stores 1 and index 2 stores 0, which is the inverse of the mapping
            // used when loading.
            if (mode.SelectedIndex > 0) { changedMode = true; int value = mode.SelectedIndex == 1 ? 1 : 0; key.SetValue("WindowMode", value, RegistryValueKind.DWord); if (!object.Equals(key.GetValue("WindowMode"), value)) throw new IOException("No se verificó el modo de pantalla."); }
            // wroteEffects is set before the write for the same reason: a partly written file is
            // either replaced with the old bytes or deleted.
            wroteEffects = true; File.WriteAllBytes(effectsPath, updated);
            // The fallback -1 can never equal a slider value, whose minimums are 50 and 10, so a
            // fallback result fails the check.
            if (EffectsSettings.Read(root, "Tamano", -1, 50, 100) != scale.Value || EffectsSettings.Read(root, "Brillo", -1, 10, 100) != brightness.Value) throw new IOException("No se verificó la configuración.");
            // This line is reached only after every write has been verified.
            DialogResult = DialogResult.OK; Close();
        }
        catch (Exception ex) {
            // Undo runs in the order effects, resolution, mode, and a value that did not exist
            // before is deleted instead of being restored. If the undo itself throws, the message
            // points to the backup folder and the original error text is not shown.
            try {
                if (wroteEffects) { if (oldEffects != null) File.WriteAllBytes(effectsPath, oldEffects); else if (File.Exists(effectsPath)) File.Delete(effectsPath); }
                if (changedResolution) { if (oldResolution == null) key.DeleteValue("Resolution", false); else key.SetValue("Resolution", oldResolution, oldResolutionKind); }
                if (changedMode) { if (oldMode == null) key.DeleteValue("WindowMode", false); else key.SetValue("WindowMode", oldMode, oldModeKind); }
            }
            catch { feedback.Text = "No se pudo recuperar una preferencia. Revisá el respaldo: " + backup; return; }
            feedback.Text = "No se guardó: " + ex.Message;
        }
        finally { if (key != null) key.Dispose(); if (outer != null) outer.Dispose(); }
    }
}
