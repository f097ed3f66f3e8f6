/*
 * Validates and applies a signed release manifest of client files. Verify checks an RSA SHA-256
 * signature over the raw manifest bytes before parsing, then bounds its format, entry count, sizes
 * and paths. SafePath keeps each relative path inside the client folder and rejects protected
 * names and links. Apply compares each listed file with its local copy and gets the differing
 * files through the caller's getFile delegate. It stages and verifies all of them before touching
 * the client, then backs up and replaces each file, rolling back in reverse order if any step
 * throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// Describes one manifest entry: a slash-separated relative path, an uppercase hex SHA-256 and a
/// size in bytes.
/// </summary>
public class ReleaseFile {
    public string path;
    public string sha256;
    public long size;
}
public class Release {
    public int format;
    public long version;
    public string title;
    public ReleaseFile[] files;
}
public static class UpdateCore {
    /// <summary>
    /// The release server; the appSettings entry Origin in the launcher's .exe.config points it
    /// at another one.
    /// </summary>
    public static string Origin = System.Configuration.ConfigurationManager.AppSettings["Origin"] ?? "https://evrato.example/actualizaciones/";
    public static string PublicKey;
    public static Action<string> TestBeforeCopy;
    public static Action BeforeInstall;
    /// <summary>
    /// Returns 64 uppercase hex characters, the same form Verify requires for sha256, so a plain
    /// string comparison is enough.
    /// </summary>
    public static string Hash(string p) { using (FileStream s = File.OpenRead(p)) using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", ""); }
    public static string SafePath(string root, string relative) {
        // Rejects empty paths and paths over 220 characters, backslashes, control characters,
        // colons and a leading slash, so only relative paths with forward slashes get through.
        if (string.IsNullOrEmpty(relative) || relative.Length > 220 || relative.Contains('\\') || relative.Any(c => c < 32) || relative.Contains(':') || relative.StartsWith("/")) throw new InvalidDataException("Ruta de actualizacion no valida.");
        string[] parts = relative.Split('/');
        // Empty, '.' and '..' segments are refused, as are segments ending in a space or dot,
        // which Windows drops from names, so two spellings cannot point to one file.
        if (parts.Any(p => p == "" || p == "." || p == ".." || p.EndsWith(" ") || p.EndsWith(".") || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw new InvalidDataException("Ruta de actualizacion no valida.");
        foreach (string p in parts) {
            // Device names are checked without the extension, so 'nul.txt' is refused as well.
            string device = Path.GetFileNameWithoutExtension(p).ToUpperInvariant();
            if (device == "CON" || device == "PRN" || device == "AUX" || device == "NUL" || Regex.IsMatch(device, @"^(COM|LPT)[1-9]$")) throw new InvalidDataException("Nombre reservado.");
        }
        // A manifest can never target the backup and staging folders, the effects file,
        // bridge-config paths or the launcher executable.
        if (parts.Any(p => p.StartsWith("Respaldo", StringComparison.OrdinalIgnoreCase) || p.StartsWith("Backup", StringComparison.OrdinalIgnoreCase) || p.StartsWith(".mu-", StringComparison.OrdinalIgnoreCase)) || relative.Equals("Efectos.ini", StringComparison.OrdinalIgnoreCase) || relative.IndexOf("bridge-config", StringComparison.OrdinalIgnoreCase) >= 0 || relative.EndsWith("Launcher-MU-LEALTAD.exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Archivo protegido.");
        // Trimming the separator makes the prefix test below require a real child: with root
        // C:\Juego, the path C:\JuegoX\a fails because it does not start with C:\Juego\.
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string result = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!result.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ruta fuera del cliente.");
        // Walks from the root through each ancestor folder and refuses any existing one that is a
        // reparse point; the final component is checked after the loop.
        string checkedPath = root;
        foreach (string p in parts) {
            if ((File.Exists(checkedPath) || Directory.Exists(checkedPath)) && (File.GetAttributes(checkedPath) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("La carpeta contiene un enlace. Usar una carpeta normal.");
            checkedPath = Path.Combine(checkedPath, p);
        }
        if ((File.Exists(result) || Directory.Exists(result)) && (File.GetAttributes(result) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Archivo enlazado.");
        return result;
    }
    /// <summary>
    /// The signature is checked on the raw bytes before any JSON parsing; key is an RSA key in XML
    /// form.
    /// </summary>
    public static Release Verify(byte[] data, byte[] sig, string key) {
        if (data.Length > 4000000 || sig.Length > 1024) throw new InvalidDataException("Lista de actualizaciones demasiado grande.");
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(key); if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new InvalidDataException("La actualizacion no tiene una firma valida."); }
        Release r = new JavaScriptSerializer { MaxJsonLength = 4000000 }.Deserialize<Release>(Encoding.UTF8.GetString(data));
        if (r == null || r.format != 1 || r.version < 1 || r.files == null || r.files.Length > 20000) throw new InvalidDataException("Formato de actualizacion no compatible.");
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
        foreach (ReleaseFile f in r.files) {
            // Paths are deduplicated without regard to case; a null path counts as empty here and
            // is then rejected by SafePath.
            if (f == null || f.size < 0 || f.size > 200000000 || !Regex.IsMatch(f.sha256 ?? "", "^[A-F0-9]{64}$") || !seen.Add(f.path ?? "")) throw new InvalidDataException("Lista de archivos no valida.");
            // SafePath runs against the temp folder only to apply the path rules, and its result
            // is discarded. The running total caps a release at 4,000,000,000 bytes.
            SafePath(Path.GetTempPath(), f.path); total += f.size; if (total > 4000000000) throw new InvalidDataException("Actualizacion demasiado grande.");
        }
        return r;
    }
    public static void Fetch(string relative, string destination, long max) {
        // Redirects are turned off so the request can only reach Origin; both timeouts are 20
        // seconds.
        Uri uri = new Uri(Origin + relative); HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri); req.AllowAutoRedirect = false; req.Timeout = 20000; req.ReadWriteTimeout = 20000; req.UserAgent = "MU-LEALTAD-Launcher/1";
        using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) {
            // ContentLength is -1 when the server sends no length, which passes this check; the
            // byte count in the loop enforces max in every case.
            if (res.StatusCode != HttpStatusCode.OK || res.ContentLength > max) throw new IOException("La descarga no esta disponible.");
            // CreateNew throws if the destination already exists, so an existing file is never
            // overwritten.
            using (Stream input = res.GetResponseStream()) using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write)) {
                byte[] buffer = new byte[65536]; int n; long read = 0;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { read += n; if (read > max) throw new IOException("Descarga de tamanio inesperado."); output.Write(buffer, 0, n); }
            }
        }
    }
    public static int Apply(string root, Release release, Func<ReleaseFile, string> getFile, Action<string, int> progress) {
        // A file needs updating if it is absent or differs in size or hash; the size is compared
        // first, so only files of equal size get hashed.
        var missing = release.files.Where(f => { string local = SafePath(root, f.path); return !File.Exists(local) || new FileInfo(local).Length != f.size || Hash(local) != f.sha256; }).ToList();
        if (missing.Count == 0) { progress("Cliente actualizado", 100); return 0; }
        SafePath(root, ".stage-placeholder"); string stage = Path.Combine(root, ".mu-actualizacion");
        if (Directory.Exists(stage) && (File.GetAttributes(stage) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Carpeta de actualizacion enlazada.");
        // Each run stages into a new folder named by a GUID.
        stage = Path.Combine(stage, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
        string backup = Path.Combine(stage, "respaldo");
        var installed = new System.Collections.Generic.List<Tuple<string, string, bool>>();
        try {
            // Requires room for the downloads plus their backups plus 10,000,000 bytes; for
            // example, 100,000,000 bytes of changes need 210,000,000 bytes free.
            long need = missing.Sum(f => f.size) * 2 + 10000000; if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))).AvailableFreeSpace < need) throw new IOException("No hay espacio suficiente para descargar y respaldar.");
            // In the first phase every file is obtained, checked for size and hash, copied into
            // the stage and checked again, all before any client file changes. Progress runs from
            // 10 to 75: with 4 files, file 2 reports 10 + 130/4 = 42.
            for (int i=0;i<missing.Count;i++) { ReleaseFile f = missing[i]; progress("Descargando " + f.path, 10 + i * 65 / missing.Count); string tmp = getFile(f); string staged = Path.Combine(stage, i + ".bin"); if (new FileInfo(tmp).Length != f.size || Hash(tmp) != f.sha256) throw new InvalidDataException("Archivo no verificado: " + f.path); File.Copy(tmp, staged); if (Hash(staged) != f.sha256) throw new IOException("No se verifico la copia temporal."); }
            for (int i=0;i<missing.Count;i++) {
                ReleaseFile f = missing[i]; string local = SafePath(root, f.path); string saved = Path.Combine(backup, i + ".bin"); bool existed = File.Exists(local);
                if (BeforeInstall != null) BeforeInstall();
                // The backup is confirmed by comparing the hash of the original with the hash of
                // its copy.
                if (existed) { Directory.CreateDirectory(backup); File.Copy(local, saved); if (Hash(local) != Hash(saved)) throw new IOException("No se verifico el respaldo."); }
                // The entry is recorded before the copy, so a copy that fails halfway is still
                // undone.
                installed.Add(Tuple.Create(local, saved, existed));
                if (TestBeforeCopy != null) TestBeforeCopy(local);
                Directory.CreateDirectory(Path.GetDirectoryName(local)); File.Copy(Path.Combine(stage, i + ".bin"), local, true);
                if (Hash(local) != f.sha256) throw new IOException("No se verifico el archivo instalado.");
                // Install progress runs from 75 to 99: with 4 files, file 2 reports 75 + 48/4 =
                // 87.
                progress("Instalando " + f.path, 75 + i * 24 / missing.Count);
            }
            progress("Actualizacion completa", 100); return missing.Count;
        }
        catch {
            // Undo runs newest first. Files that existed before are restored from backup unless
            // they are already identical, new files are deleted, and the original exception is
            // then rethrown.
            foreach (Tuple<string,string,bool> entry in installed.AsEnumerable().Reverse()) {
                if (entry.Item3) { if (!File.Exists(entry.Item1) || Hash(entry.Item1) != Hash(entry.Item2)) File.Copy(entry.Item2, entry.Item1, true); }
                else if (File.Exists(entry.Item1)) File.Delete(entry.Item1);
            }
            throw;
        }
    }
}
