/*
 * STAND-IN for the launcher's release server, which cannot be reached here. It serves one client
 * release from a folder on a localhost port: the manifest lista.json (format 1, a version, a title
 * and each file's relative path, uppercase hex SHA-256 and size), its RSA SHA-256 signature
 * lista.json.firma made with the private half of the launcher's release key, and each listed
 * file under its path. Anything else gets 404.
 * Usage: mono ReleaseServer.exe FOLDER PORT
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class ReleaseServer {
    /// <summary>The private half of the launcher's release key; it lives in stubs/ alone.</summary>
    private const string PrivateKey = "<RSAKeyValue><Modulus>yvMIswTwonopgsyFloxNtiQgS6V9Xv/DGgUiVsWB6yXPpnmHp0Ab2NSDKktyI4lhzHhn870an6vjO8vhTF3hTO81KFru2ex0qIJSBpOFL2RqJAK4w6+4ZnPGhx69N/6PK7ItYV8CUfLJNX0JXdrRbcSPPwP4Oo3/ay/qf5paykUOHUrpwdE51uwAmRYpThfM/nfkvjAN0z/BAp9G6w7fYwdA9cLI0KU0xJw6V1duGNZVEY8pNdMuuCvWNajmA2jEdhp7l4LLBOJ2ToDd3VxB1NgUmiDz4P9pnHrNXfPH5tJjj8JnNqODyZkqoJIbfbadCNJftpe6h2kHF3LEPrcVKw==</Modulus><Exponent>AQAB</Exponent><P>+pf7cOayn8sSILDCQ+baI3i6mgHsc1R+mCR1qS+cZduDVnmdr+FAHYkckP3S5fXROoDSvKtOB4El67Aobw62pI/AvqVVQZb7RDsZ2YEHoBmXwEjC6k4SCsLYpbRdiUOYKngOboH98KqU3ByfjUgvMYy6iSs8jrJp0TpzeoF5mlU=</P><Q>z1PqDZJVkPLtvWJFF0VDCDfGpqnkyekcyBGlz+7hGUiwlcOEd2NmzhfF+ydWHkC37BX+LQSumHb71JzhOOmZsOf65TH85HUDwupINGB9omG0SBQ6C/6NaUStytwq1PR1kKlZxzLvch8QtJsnR1HGkA+3U4E1Od3msDqM2wk0cX8=</Q><DP>89FuNwJvp6P4pk/1JAX4Fm0/+dqHSgtbBQLsbEnDvSMgncHEmDzsmhAu+C/OxCoxgd+XqzRtvkV9NN136d6B/IlVuui4lBGntlJeq06ssaxVBySEaV6+lTPRgSCFpalb425edE0MW95M6gD7iIZETMylLhMgX6Ld7FIXy4kwXOU=</DP><DQ>R4FOiO2+WyadviKFZ7g4nT33YoXX5ZdjmNEVWfiuY/UBCjYLms2KqGvkmXGAryBtDpyrNEWYHfdzdWnB98oBetUXYDL0YKrG6FO7IW1iBz4hWna3ammZxgOs2PlEQHwrjAAMebpkgPyb215jlqJqlEcHWGKIw/N3W7Jl4Cl1j+s=</DQ><InverseQ>MdQoOZTPRLwIH8OG/YQEg/BpWAyDPdmIMci+Crh2othZwbOjRpXbaCUohywOdfasbsgtVQ2VPK1tAL5e9Bu6HoDqkByD8C0+c7h+iOqbrJ6zWad/I/93+WuZjxWHkxV7u+BDkg9LALO4lgpEmbTbroIYoIbwM1njCVwGBSTuLZ8=</InverseQ><D>HSMRT6pY5erGBOpaD4grLAg5vsKOolHz78tm57BJe7oc+tid2ixBEztHbY4RX/q8WL+8pOi0ZtIluJMH0I/15ba+GgIcIptpEDxNjHYne+tdtbfSUP3saoEaspF+NwjMA0j8bOtYCO3jZ1OBQcFFqg27Rx/JxpZWYkwpzZIakMlhg/n8kiGStcpJFpgPjh9Og0PywFRue91yrEoMBN+mQr7SfgNJzjB+zas90CSLvRq5npOryQpJylZoWNJr9OnYHZr+PLB/LuBwOCYdVBnE5VVO+IQvRtsUBgOjQza1oIrJZ7Z5Pxcn27dclGiCz/YDSqb8iTtzZrdVkEH/lMdrWQ==</D></RSAKeyValue>";
    public static void Main(string[] args) {
        Start(args[0], int.Parse(args[1]));
        Console.WriteLine("Servidor de actualizaciones en http://127.0.0.1:" + args[1] + "/ con " + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }
    /// <summary>Builds and signs the manifest of folder, then serves it on port until the process ends.</summary>
    public static HttpListener Start(string folder, int port) {
        folder = Path.GetFullPath(folder);
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
            .ToDictionary(f => f.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'));
        var list = files.Select(f => new { path = f.Key, sha256 = Sha256(f.Value), size = new FileInfo(f.Value).Length }).ToArray();
        long version = files.Count == 0 ? 1 : long.Parse(files.Values.Max(f => File.GetLastWriteTimeUtc(f)).ToString("yyyyMMddHHmmss"));
        byte[] manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { format = 1, version, title = Path.GetFileName(folder), files = list }));
        byte[] signature;
        using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(PrivateKey); signature = rsa.SignData(manifest, CryptoConfig.MapNameToOID("SHA256")); }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() => {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
                byte[] body = path == "lista.json" ? manifest : path == "lista.json.firma" ? signature : files.ContainsKey(path) ? File.ReadAllBytes(files[path]) : null;
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return listener;
    }
    private static string Sha256(string file) {
        using (var stream = File.OpenRead(file)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }
}
