/*
 * The launcher's tests: each runs the program's own classes as the launcher joins them, against
 * the stand-in release server on localhost and Mono's per-user registry (run with a temporary
 * HOME, as the README's command does). Ends with the line "N passed, N failed".
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Runs every test in the array and turns any exception into a failure, so a test passes just by
/// returning. Tests build throwaway temporary folders with Folder, assert with Check and expect
/// InvalidDataException refusals through Refused. The update tests start ReleaseServer on a free
/// loopback port and point UpdateCore.Origin at it. The dialog tests share one per-user registry
/// key through Display, and the rollback test sets the static UpdateCore.TestBeforeCopy hook, so
/// that state outlives each test unless the test resets it.
/// </summary>
public static class Tests {
    /// <summary>
    /// WinForms dialogs are created and shown by the graphics tests, so the thread must be
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main() {
        // The array order is the run order; a new test method runs only once it is added here.
        Action[] tests = { UpdateInstallsChangedFilesOnly, VerifyRefusesBadManifests, SafePathRefusesUnsafePaths, ApplyRollsBackWhenACopyFails,
            DialogLoadsStoredValues, PresetAndSliderFollowEachOther, SaveWritesEffectsAndRegistryWithBackup, SaveRefusesWithoutMainExe, EffectsFileRules };
        int passed = 0, failed = 0;
        foreach (Action test in tests) {
            // passed is counted only after test() returns, because a failing Check throws and
            // jumps to the catch.
            try { test(); passed++; Console.WriteLine("ok   " + test.Method.Name); }
            catch (Exception ex) { failed++; Console.WriteLine("FAIL " + test.Method.Name + ": " + ex); }
        }
        Console.WriteLine(passed + " passed, " + failed + " failed");
        // The exit code is 0 only when no test failed, so a script can act on it.
        return failed == 0 ? 0 : 1;
    }
    static void Check(bool condition, string what) { if (!condition) throw new Exception("expected: " + what); }
    /// <summary>
    /// Only InvalidDataException counts as a refusal; any other exception escapes and fails the
    /// test, and normal completion fails it too.
    /// </summary>
    static void Refused(Action action, string what) {
        try { action(); } catch (InvalidDataException) { return; }
        throw new Exception("expected a refusal: " + what);
    }
    /// <summary>
    /// Arguments come in pairs of relative path and text, so the count must be even or files[i + 1]
    /// goes out of range; Folder() with none gives an empty folder.
    /// </summary>
    static string Folder(params string[] files) {
        string folder = Path.Combine(Path.GetTempPath(), "prueba-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        for (int i = 0; i < files.Length; i += 2) { string path = Path.Combine(folder, files[i]); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, files[i + 1]); }
        return folder;
    }
    /// <summary>
    /// Gives uppercase hex without dashes, the form ReleaseServer.Sha256 writes, and it matches a
    /// file written by Folder because File.WriteAllText writes UTF-8 without a BOM.
    /// </summary>
    static string Sha(string text) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", ""); }

    static void UpdateInstallsChangedFilesOnly() {
        string release = Folder("Leeme.txt", "nuevo", "Data/Igual.txt", "igual", "Data/Nuevo.txt", "otro");
        string client = Folder("Leeme.txt", "viejo", "Data/Igual.txt", "igual");
        // An old timestamp on the unchanged file lets the test see whether the update rewrote it.
        DateTime old = new DateTime(2020, 1, 1); File.SetLastWriteTime(Path.Combine(client, "Data/Igual.txt"), old);
        // Binding port 0 makes the OS choose a free port, which is read and released for the
        // server to take.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        HttpListener server = ReleaseServer.Start(release, port);
        try {
            UpdateCore.Origin = "http://127.0.0.1:" + port + "/";
            int last = -1;
            // Two installs are expected: Leeme.txt differs in content and Data/Nuevo.txt is new,
            // while Data/Igual.txt has the same hash and is skipped.
            Check(Launcher.UpdateClient(client, (text, percent) => last = percent) == 2, "two files installed");
            Check(last == 100, "progress ends at 100");
            Check(File.ReadAllText(Path.Combine(client, "Leeme.txt")) == "nuevo" && File.ReadAllText(Path.Combine(client, "Data/Nuevo.txt")) == "otro", "changed and new files installed");
            Check(File.GetLastWriteTime(Path.Combine(client, "Data/Igual.txt")) == old, "unchanged file left alone");
            // A second run against the same release finds every file already matching.
            Check(Launcher.UpdateClient(client, (text, percent) => { }) == 0, "nothing left to install");
        }
        finally { server.Stop(); }
    }
    static void VerifyRefusesBadManifests() {
        using (var rsa = new RSACryptoServiceProvider(1024)) {
            string key = rsa.ToXmlString(false);
            // Signs with a fresh 1024-bit key and passes its public XML, so Verify is tested apart
            // from ReleaseKey.
            Func<string, Release> verify = json => { byte[] data = Encoding.UTF8.GetBytes(json); return UpdateCore.Verify(data, rsa.SignData(data, "SHA256"), key); };
            string good = "{\"format\":1,\"version\":3,\"title\":\"t\",\"files\":[{\"path\":\"Data/a.txt\",\"sha256\":\"" + Sha("a") + "\",\"size\":1}]}";
            Check(verify(good).files[0].path == "Data/a.txt", "a good manifest passes");
            byte[] signed = Encoding.UTF8.GetBytes(good), signature = rsa.SignData(signed, "SHA256");
            // The signature was made over the unchanged bytes, so flipping one bit near the end
            // makes the pair disagree.
            signed[signed.Length - 2] ^= 1;
            Refused(() => UpdateCore.Verify(signed, signature, key), "a changed manifest");
            Refused(() => verify(good.Replace("\"format\":1", "\"format\":2")), "format 2");
            Refused(() => verify(good.Replace("Data/a.txt", "../a.txt")), "a path outside the client");
            // data/A.TXT differs from Data/a.txt only in case, so this refusal shows duplicates
            // are compared regardless of case.
            Refused(() => verify(good.Replace("]}", ",{\"path\":\"data/A.TXT\",\"sha256\":\"" + Sha("a") + "\",\"size\":1}]}")), "a path listed twice");
        }
    }
    static void SafePathRefusesUnsafePaths() {
        string root = Folder("Real/a.txt", "a");
        Check(UpdateCore.SafePath(root, "Real/a.txt") == Path.Combine(root, "Real", "a.txt"), "a plain path resolves inside the client");
        // Each of these must be refused, from empty and parent-escaping paths to device names and
        // entries the launcher keeps for itself.
        foreach (string path in new[] { "", "../a", "a/../../b", "/etc/passwd", "a\\b", "C:x", "a/./b", "a./b", "Data/nul.txt", "COM1", "Efectos.ini", "Respaldos-cliente/x", ".mu-actualizacion/x", "Launcher-MU-LEALTAD.exe" })
            Refused(() => UpdateCore.SafePath(root, path), "'" + path + "'");
        // ln -s makes Enlace a symbolic link to Real, which needs a Unix-like system.
        System.Diagnostics.Process.Start("ln", "-s " + Path.Combine(root, "Real") + " " + Path.Combine(root, "Enlace")).WaitForExit();
        Refused(() => UpdateCore.SafePath(root, "Enlace/a.txt"), "a path through a link");
    }
    static void ApplyRollsBackWhenACopyFails() {
        string client = Folder("Viejo.txt", "viejo");
        var release = new Release { format = 1, version = 1, files = new[] {
            new ReleaseFile { path = "Nuevo.txt", sha256 = Sha("nuevo"), size = 5 }, new ReleaseFile { path = "Viejo.txt", sha256 = Sha("cambio"), size = 6 } } };
        string source = Folder("Nuevo.txt", "nuevo", "Viejo.txt", "cambio");
        int copies = 0;
        // On the second copy the hook leaves a half-written file and throws, imitating a failure
        // partway through Apply.
        UpdateCore.TestBeforeCopy = local => { if (++copies == 2) { File.WriteAllText(local, "a medias"); throw new IOException("copia fallida"); } };
        try {
            UpdateCore.Apply(client, release, f => Path.Combine(source, f.path), (text, percent) => { });
            throw new Exception("expected the failed copy to be thrown");
        }
        catch (IOException ex) { Check(ex.Message == "copia fallida", "the original error is thrown"); }
        finally { UpdateCore.TestBeforeCopy = null; }
        // After the failure, a file that did not exist before must be gone and a replaced one must
        // hold its old text.
        Check(!File.Exists(Path.Combine(client, "Nuevo.txt")), "the new file is removed");
        Check(File.ReadAllText(Path.Combine(client, "Viejo.txt")) == "viejo", "the changed file is restored");
    }

    /// <summary>
    /// Opens or creates the key in the 32-bit view of the current user hive, which is where the
    /// dialog is expected to read and write.
    /// </summary>
    static RegistryKey Display() { return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).CreateSubKey(@"SOFTWARE\Webzen\Mu\Config"); }
    /// <summary>
    /// Indexes follow the order the dialog adds its controls: per the checks, [0] resolution, [1]
    /// window mode, [2] effect preset.
    /// </summary>
    static GraphicsChoice[] Choices(Form dialog) { return dialog.Controls.OfType<GraphicsChoice>().ToArray(); }
    static TrackBar[] Sliders(Form dialog) { return dialog.Controls.OfType<TrackBar>().ToArray(); }
    static void DialogLoadsStoredValues() {
        using (RegistryKey key = Display()) { key.SetValue("Resolution", 8, RegistryValueKind.DWord); key.SetValue("WindowMode", 0, RegistryValueKind.DWord); }
        using (var dialog = new GraphicsSettings(Folder("Efectos.ini", "Tamano=60\r\nBrillo=80\r\n"))) {
            // The mapping is not one to one: stored Resolution 8 selects index 4 and WindowMode 0
            // selects index 2.
            Check(Choices(dialog)[0].SelectedIndex == 4 && Choices(dialog)[1].SelectedIndex == 2, "resolution 8 and full screen selected");
            Check(Sliders(dialog)[0].Value == 60 && Sliders(dialog)[1].Value == 80, "size 60 and brightness 80");
            // 60 matches no preset value, so the preset shows Personalizado at index 3.
            Check(Choices(dialog)[2].SelectedIndex == 3, "size 60 shows Personalizado");
        }
        using (RegistryKey key = Display()) { key.DeleteValue("Resolution"); key.DeleteValue("WindowMode"); }
        // With no stored values the dialog falls back to index 0 for both choices, size 75 and
        // Equilibrados at index 1.
        using (var dialog = new GraphicsSettings(Folder())) Check(Choices(dialog)[0].SelectedIndex == 0 && Choices(dialog)[1].SelectedIndex == 0 && Sliders(dialog)[0].Value == 75 && Choices(dialog)[2].SelectedIndex == 1, "defaults without stored values");
    }
    static void PresetAndSliderFollowEachOther() {
        using (var dialog = new GraphicsSettings(Folder())) {
            GraphicsChoice preset = Choices(dialog)[2]; TrackBar scale = Sliders(dialog)[0];
            // Each step checks one direction of the link, including that choosing Personalizado
            // leaves the slider where it is.
            preset.SelectedIndex = 0; Check(scale.Value == 50, "Suaves moves the slider to 50");
            scale.Value = 90; Check(preset.SelectedIndex == 3, "90 picks Personalizado");
            preset.SelectedIndex = 3; Check(scale.Value == 90, "Personalizado leaves the slider");
            scale.Value = 75; Check(preset.SelectedIndex == 1, "75 picks Equilibrados");
        }
    }
    static Button SaveButton(Form dialog) { return dialog.Controls.OfType<Button>().First(b => b.Text == "Guardar cambios"); }
    static void SaveWritesEffectsAndRegistryWithBackup() {
        string root = Folder("Main.exe", "", "Efectos.ini", "Otro=1\r\nTamano=60\r\n");
        using (var dialog = new GraphicsSettings(root)) {
            // Button.PerformClick does nothing unless the button can be selected, so the dialog
            // must be shown first.
            dialog.Show();
            // Per the checks below, resolution index 6 stores 10 and preset index 2 sets Tamano to
            // 100.
            Choices(dialog)[0].SelectedIndex = 6; Choices(dialog)[1].SelectedIndex = 1; Choices(dialog)[2].SelectedIndex = 2; Sliders(dialog)[1].Value = 40;
            SaveButton(dialog).PerformClick();
            Check(dialog.DialogResult == DialogResult.OK, "the dialog closes with OK");
        }
        // Otro stays first, Tamano is replaced where it stood and Brillo, absent before, is
        // appended.
        Check(File.ReadAllText(Path.Combine(root, "Efectos.ini")) == "Otro=1\r\nTamano=100\r\nBrillo=40\r\n", "Efectos.ini written");
        using (RegistryKey key = Display()) Check(object.Equals(key.GetValue("Resolution"), 10) && object.Equals(key.GetValue("WindowMode"), 1), "registry written");
        // Single also asserts that exactly one Calidad-* backup folder was made.
        string backup = Directory.GetDirectories(Path.Combine(root, "Respaldos-cliente"), "Calidad-*").Single();
        Check(File.ReadAllText(Path.Combine(backup, "Efectos.ini")) == "Otro=1\r\nTamano=60\r\n" && File.Exists(Path.Combine(backup, "Pantalla-antes.json")), "backup of the old values");
    }
    static void SaveRefusesWithoutMainExe() {
        string root = Folder("Efectos.ini", "Tamano=60\r\n");
        using (var dialog = new GraphicsSettings(root)) {
            dialog.Show();
            Choices(dialog)[2].SelectedIndex = 0;
            SaveButton(dialog).PerformClick();
            Check(dialog.Controls.OfType<Label>().Any(l => l.Text == "Colocá el launcher junto a Main.exe antes de guardar."), "the refusal is shown");
        }
        // A refused save must neither rewrite Efectos.ini nor create the backup folder.
        Check(File.ReadAllText(Path.Combine(root, "Efectos.ini")) == "Tamano=60\r\n" && !Directory.Exists(Path.Combine(root, "Respaldos-cliente")), "nothing touched");
    }
    static void EffectsFileRules() {
        string none = Folder();
        Check(EffectsSettings.Read(none, "Tamano", 75, 50, 100) == 75, "missing file gives the fallback");
        // Both entries are ASCII, so decoding as ASCII shows the exact bytes, including the
        // trailing CRLF.
        Check(Encoding.ASCII.GetString(EffectsSettings.Prepare(none, 80, 20)) == "Tamano=80\r\nBrillo=20\r\n", "a new file holds just the two entries");
        // Spaces around the name still match because Holds trims it, but 150 lies outside 50..100.
        string root = Folder("Efectos.ini", "Tamano = 150\r\nBrillo=abc\r\nOtro=9\r\n");
        Check(EffectsSettings.Read(root, "Tamano", -1, 50, 100) == -1, "out of range gives the fallback");
        Check(EffectsSettings.Read(root, "Brillo", -1, 10, 100) == -1, "no integer gives the fallback");
        Check(EffectsSettings.Read(root, "Falta", 7, 0, 100) == 7, "missing entry gives the fallback");
        Check(EffectsSettings.Read(root, "Otro", -1, 0, 100) == 9, "a stored value is read");
        // A lone high byte that is not valid UTF-8 on its own checks that the Latin-1 read and
        // write keep unknown lines unchanged.
        File.WriteAllBytes(Path.Combine(root, "Efectos.ini"), new byte[] { (byte)'E', (byte)'=', 0xF1, 13, 10, (byte)'T', (byte)'a', (byte)'m', (byte)'a', (byte)'n', (byte)'o', (byte)'=', (byte)'5', 13, 10 });
        byte[] prepared = EffectsSettings.Prepare(root, 90, 30);
        // Tamano=5 is replaced in place by 90 and Brillo, missing, is added after it.
        Check(prepared.SequenceEqual(new byte[] { (byte)'E', (byte)'=', 0xF1, 13, 10 }.Concat(Encoding.ASCII.GetBytes("Tamano=90\r\nBrillo=30\r\n"))), "other lines kept byte for byte, entries replaced or added");
    }
}
