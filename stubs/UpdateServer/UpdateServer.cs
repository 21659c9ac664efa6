// Stand-in for the Norvonex update server, which can't be reached from here. Given a version and a
// client folder it packs the folder into client-<version>.zip, signs the manifest with the
// stand-in's own key (UpdateKey.xml) and serves release.txt and the package under the UpdateServer
// address of launcher.config; any other path gets 404. Without a client folder it answers every
// request 403, as the real server does before public downloads open.
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public sealed class UpdateServer : IDisposable
{
    private static readonly string Address = ConfigurationManager.AppSettings["UpdateServer"];
    private readonly HttpListener listener = new HttpListener();
    private readonly string root = new Uri(Address).AbsolutePath;
    private readonly string version;
    private readonly byte[] release, package;

    public UpdateServer(string version, string clientFolder, string keyXml)
    {
        this.version = version;
        if (clientFolder != null) {
            string archive = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            ZipFile.CreateFromDirectory(clientFolder, archive);
            package = File.ReadAllBytes(archive);
            File.Delete(archive);
            string hash;
            using (var sha256 = SHA256.Create())
                hash = BitConverter.ToString(sha256.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
            byte[] manifest = Encoding.ASCII.GetBytes(version + "\n" + hash + "\n" + package.Length);
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.FromXmlString(keyXml);
                release = Encoding.ASCII.GetBytes(Convert.ToBase64String(manifest) + "\n"
                    + Convert.ToBase64String(rsa.SignData(manifest, "SHA256")));
            }
        }
        listener.Prefixes.Add(Address);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        while (true) {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; } // the listener was closed
            string file = context.Request.Url.AbsolutePath.Substring(root.Length);
            byte[] body = file == "release.txt" ? release : file == "client-" + version + ".zip" ? package : null;
            using (var response = context.Response) {
                response.KeepAlive = false; // no pooled connection outlives a restarted stand-in
                if (package == null) response.StatusCode = 403;
                else if (body == null) response.StatusCode = 404;
                else {
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }
    }

    public void Dispose()
    {
        listener.Close();
    }

    // mono UpdateServer.exe [version client-folder]
    private static void Main(string[] args)
    {
        string keyXml = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateKey.xml"));
        using (new UpdateServer(args.Length == 2 ? args[0] : null, args.Length == 2 ? args[1] : null, keyXml)) {
            Console.WriteLine("Serving " + Address + ", stop with Ctrl+C.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
