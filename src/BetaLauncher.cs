/*
 * A Windows Forms launcher that keeps a game client installed and up to date under the user's
 * local application data and can start it. Either button runs RunUpdate, which locks the buttons
 * and runs Update on a worker thread. Update reads a signed two-line release file, checks its RSA
 * SHA-256 signature and parses a version, a package hash and a size from it. It then downloads,
 * hashes and extracts the package in a random staging folder while holding an exclusive lock file,
 * and moves the result into a folder named from the version and hash. Failures surface as
 * exceptions that RunUpdate turns into status text; minimizing the window moves it to a tray icon.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class BetaLauncher
{
    /// <summary>
    /// Executable name, used both to decide whether an install is complete and to start the client.
    /// </summary>
    private const string Game = "NorvonexWorld.exe";
    /// <summary>
    /// Holds the lock file, staging folders, set-aside incomplete folders and one folder per
    /// installed version.
    /// </summary>
    private static readonly string InstallRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NorvonexWorld", "Beta");
    /// <summary>
    /// Upper bound in bytes on the downloaded release file.
    /// </summary>
    private const int MaximumManifest = 8 * 1024;
    /// <summary>
    /// Bounds both the package size the manifest may declare and the total bytes Extract may write
    /// (512 MiB).
    /// </summary>
    private const long MaximumPackage = 512L * 1024 * 1024;

    private sealed class LauncherWindow : Form
    {
        private readonly Button play;
        private readonly Button update;
        private readonly Label status;
        private readonly ProgressBar progressBar;
        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip trayMenu;
        /// <summary>
        /// True while RunUpdate is running; the FormClosing handler cancels any close during that
        /// time, including the tray Exit item, so an install is not cut off midway.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Set by RestoreFromTray so that resize events raised while the window is still minimized
        /// do not hide it again.
        /// </summary>
        private bool restoringFromTray;

        internal LauncherWindow()
        {
            play = CreateButton("Play Norvonex", 150, true);
            update = CreateButton("Check for updates", 132);
            status = new Label { AutoEllipsis = true };
            progressBar = new ProgressBar { Style = ProgressBarStyle.Marquee, Visible = false };
            tray = new NotifyIcon { Text = "JalraNia" };
            trayMenu = new ContextMenuStrip();

            Text = "JalraNia";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            ClientSize = new Size(526, 245);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(22, 24, 19);
            ForeColor = Color.FromArgb(232, 224, 205);
            Font = new Font("Segoe UI", 10f);

            var banner = new Panel { Location = Point.Empty, Size = new Size(526, 141) };
            // Use the artwork only as a subtle, cropped backdrop.
            using (var artworkStream = typeof(BetaLauncher).Assembly.GetManifestResourceStream(
                "Norvonex.LauncherArtwork"))
            {
                if (artworkStream != null)
                    using (var source = Image.FromStream(artworkStream))
                    {
                        var backdrop = new Bitmap(banner.Width, banner.Height);
                        // Crops the source to the banner's aspect ratio. For a 1000x800 image and
                        // the 526x141 banner: 1000*141/526 = 268 rows are shown, and offset =
                        // (800-268)*2/5 = 212, so two fifths of the unused height is cut above the
                        // crop and three fifths below.
                        int visibleHeight = Math.Min(source.Height, source.Width * banner.Height / banner.Width);
                        int offset = (source.Height - visibleHeight) * 2 / 5;
                        using (var graphics = Graphics.FromImage(backdrop))
                        using (var wash = new SolidBrush(Color.FromArgb(108, 12, 15, 23)))
                        {
                            var target = new Rectangle(Point.Empty, banner.Size);
                            graphics.DrawImage(source, target, 0, offset, source.Width,
                                visibleHeight, GraphicsUnit.Pixel);
                            // A dark wash with alpha 108 is laid over the artwork so the title and
                            // buttons stay readable.
                            graphics.FillRectangle(wash, target);
                        }
                        banner.BackgroundImage = backdrop;
                    }
            }
            // The bitmap built above belongs to the banner and is freed together with it.
            banner.Disposed += delegate { if (banner.BackgroundImage != null) banner.BackgroundImage.Dispose(); };
            banner.BackgroundImageLayout = ImageLayout.Stretch;
            var title = new Label
            {
                Text = "Norvonex World",
                Font = new Font("Georgia", 26f, FontStyle.Bold),
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(255, 219, 141),
                Location = new Point(17, 17)
            };
            banner.Controls.Add(title);
            banner.Controls.Add(new Label
            {
                Text = "Classic adventures. New possibilities.",
                AutoSize = true,
                BackColor = Color.Transparent,
                Location = new Point(20, 66)
            });
            Controls.Add(banner);

            var website = CreateButton("Website", 73);
            website.Location = new Point(346, 99);
            website.Click += delegate { OpenLink("https://game-portal.example/"); };
            banner.Controls.Add(website);
            var discord = CreateButton("Discord", 75);
            discord.Location = new Point(427, 99);
            discord.Click += delegate { OpenLink("https://discord.gg/INVITE_CODE"); };
            banner.Controls.Add(discord);

            play.Location = new Point(354, 154);
            update.Location = new Point(20, 154);
            Controls.Add(play);
            Controls.Add(update);

            status.SetBounds(20, 194, 484, 29);
            status.Text = "Click Play Norvonex to check for updates and start the game.";
            Controls.Add(status);
            progressBar.SetBounds(20, 228, 484, 5);
            Controls.Add(progressBar);

            AcceptButton = play;
            // Play installs if needed and then starts the client; the update button only installs
            // and reports the ready version.
            play.Click += async delegate { await RunUpdate(true); };
            update.Click += async delegate { await RunUpdate(false); };

            tray.Icon = Icon;
            trayMenu.Items.Add("Open launcher", null, delegate { RestoreFromTray(); });
            trayMenu.Items.Add("Exit launcher", null, delegate { Close(); });
            tray.ContextMenuStrip = trayMenu;
            tray.MouseDoubleClick += delegate(object sender, MouseEventArgs args)
            {
                if (args.Button == MouseButtons.Left) RestoreFromTray();
            };
            FormClosing += delegate(object sender, FormClosingEventArgs args) { if (updating) args.Cancel = true; };
        }

        protected override void OnResize(EventArgs args)
        {
            base.OnResize(args);
            // The null check covers resize events raised before the constructor assigns tray. Only
            // a minimize hides the window and shows the tray icon.
            if (tray == null || restoringFromTray || WindowState != FormWindowState.Minimized) return;
            tray.Visible = true;
            Hide();
        }

        private void RestoreFromTray()
        {
            // Show and setting WindowState raise resize events while the window may still be
            // minimized; the flag keeps OnResize from hiding it again.
            restoringFromTray = true;
            try
            {
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
                tray.Visible = false;
            }
            finally
            {
                restoringFromTray = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The tray icon is hidden before it is disposed, and its menu is disposed with it.
            if (disposing && tray != null)
            {
                tray.Visible = false;
                tray.Dispose();
                trayMenu.Dispose();
            }
            base.Dispose(disposing);
        }

        private static Button CreateButton(string text, int width, bool primary = false) {
            var button = new Button {
                Text = text,
                Width = width,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = primary ? Color.FromArgb(37, 89, 52) : Color.FromArgb(40, 40, 32),
                ForeColor = Color.FromArgb(249, 235, 203)
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(132, 110, 67);
            return button;
        }

        private void OpenLink(string url)
        {
            // Shell execution hands the URL to the user's default handler, such as the browser.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Win32Exception) { status.Text = "Windows could not open the link."; }
        }

        private async Task RunUpdate(bool launch)
        {
            updating = true;
            play.Enabled = update.Enabled = false;
            progressBar.Visible = true;
            // Progress<string> is created on the UI thread, so reports from the worker thread
            // update the label back on that thread.
            var progress = new Progress<string>(delegate(string message) { status.Text = message; });
            try {
                // Update runs off the UI thread; its exceptions are rethrown here by the await and
                // matched by the catch blocks below.
                string path = await Task.Run(() => BetaLauncher.Update(progress));
                // Install folders are named "version-hashprefix", for example
                // "1.4.2-0123456789abcdef", so splitting at '-' leaves "1.4.2".
                if (!launch) { status.Text = "Client " + Path.GetFileName(path).Split('-')[0] + " is ready to play."; return; }
                var startInfo = new ProcessStartInfo {
                    FileName = Path.Combine(path, Game),
                    WorkingDirectory = path,
                    UseShellExecute = false
                };
                var process = Process.Start(startInfo);
                if (process == null) throw new IOException("Windows could not start the client.");
                // Only the process handle is released; the started client keeps running.
                process.Dispose();
                status.Text = "Client started. You can open up to three game clients.";
            } catch (WebException error) {
                // A 403 from the server means downloads are not open yet. A WebException thrown by
                // Request itself carries no response and gets the connection message.
                var response = error.Response as HttpWebResponse;
                try { status.Text = response != null && response.StatusCode == HttpStatusCode.Forbidden
                    ? "Public downloads are not open yet. Check the website for the launch time."
                    : "The client update server could not be reached. Check your connection and retry."; }
                finally { if (response != null) response.Dispose(); }
            } catch (CryptographicException) {
                status.Text = "The update signature could not be verified. Get the latest launcher from the Downloads page.";
            } catch (InvalidDataException error) {
                // InvalidDataException messages are already written for the user in Update,
                // CopyBounded and Extract, so they are shown as they are.
                status.Text = error.Message;
            } catch (IOException) {
                status.Text = "Windows could not install or open the client. Check free disk space and reopen the launcher.";
            } catch (UnauthorizedAccessException) {
                status.Text = "Windows blocked access to the client folder. Run the launcher from your usual Windows account.";
            } catch (Win32Exception) {
                status.Text = "Windows could not open the game client. Check Windows Security for a blocked file and reopen the launcher.";
            } finally {
                // Runs on every outcome, so the buttons and closing come back even after a
                // failure.
                updating = false;
                progressBar.Visible = false;
                play.Enabled = update.Enabled = true;
            }
        }
    }

    [STAThread]
    private static void Main()
    {
        // Forces TLS 1.2 for the HTTPS update requests.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherWindow());
    }

    private static HttpWebResponse Request(string file)
    {
        var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(
            ConfigurationManager.AppSettings["UpdateServer"] ?? "https://game-portal.example/downloads/updates/"), file));
        // With redirects off, a 3xx response is returned instead of followed, and the check below
        // rejects it like any other status except 200.
        request.AllowAutoRedirect = false;
        request.Timeout = 20000;
        request.ReadWriteTimeout = 20000;
        var response = (HttpWebResponse)request.GetResponse();
        // Error statuses already throw WebException inside GetResponse; this catches other non-200
        // responses and frees them before throwing.
        if (response.StatusCode != HttpStatusCode.OK) {
            response.Dispose();
            throw new WebException("Unexpected client update response.");
        }
        return response;
    }

    private static string Update(IProgress<string> progress)
    {
        progress.Report("Checking for client updates...");
        string[] lines;
        using (var response = Request("release.txt"))
        using (var stream = response.GetResponseStream())
        using (var release = new MemoryStream()) {
            // The release file may be at most 8 KiB; it is decoded as ASCII, trimmed and split on
            // '\n'.
            CopyBounded(stream, release, MaximumManifest, null);
            lines = Encoding.ASCII.GetString(release.ToArray()).Trim().Split('\n');
        }
        // Line one must be the base64 manifest and line two its base64 signature.
        if (lines.Length != 2) throw new InvalidDataException("The client update details are incomplete. Try again later.");
        byte[] manifest;
        try {
            manifest = Convert.FromBase64String(lines[0]);
            using (var rsa = new RSACryptoServiceProvider()) {
                // The imported public key is only held in memory for this check, not stored in a
                // key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(ConfigurationManager.AppSettings["UpdateKey"] ?? "<RSAKeyValue><Modulus>yrXx+GwRHJktpRESOTRaDKBqemCKfSPLeQLyUeyI4x7wkKEFxH3iMVtdSgEntikIC5PXbDKMjcngVrbeQ3v9SYsfmeA+6euHFBVE7qksFOPmhJX+mNmKVyM0hp9BTa1NidfjtyTsFImc/L59wNHf/VvLcNa2bQJRPNZmNZ11CnZw06Hj8baxJNwIEf3nhNJvx0ed5RjMlTTah/7uATSopKTNa0ekgIfA65dt+LvRO+8Jt/84ZcEyHzvOk/XZdq67N8kBxUcN/LFc0SSw+fHpuCFBXdqET1jQ0iRKOcMJo/AJhIIWeUpqsvzOTYzXPSX4hlfa/oN8yPb7XHH6YjpQq8fnDDZC6vOKGK9hDbxxHH/lieLdq3p0rQ8rLd9tSfd4F2IfTJE/AD83HHeW7VbR4SIiFJpJsGWOAzYlljupi3rq7BP3ZLRXYgnVoKHlZRS8AzeDrUJNTA3Jl2RWGJujSjlSFWvauNLHQTII57CxfonG6bUDCpINq3yPM0ic6ihV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                // Verifies a PKCS#1 signature over the SHA-256 of the decoded manifest bytes. Bad
                // base64 on either line becomes an InvalidDataException; a failed check is
                // reported as a signature error.
                if (!rsa.VerifyData(manifest, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(lines[1])))
                    throw new CryptographicException("Invalid update signature");
            }
        } catch (FormatException) { throw new InvalidDataException("The client update details are invalid. Try again later."); }
        // The manifest must be exactly three lines with no trailing newline: an x.y.z version, a
        // 64-character lowercase hex SHA-256, and the size in 1 to 9 digits, for example
        // "1.4.2\n<hash>\n1048576".
        var manifestMatch = Regex.Match(Encoding.ASCII.GetString(manifest), @"\A([0-9]+\.[0-9]+\.[0-9]+)\n([a-f0-9]{64})\n([0-9]{1,9})\z");
        long packageSize;
        // Nine digits always fit in a long; the range check then rejects zero and anything above
        // 536,870,912 bytes.
        if (!manifestMatch.Success || !long.TryParse(manifestMatch.Groups[3].Value, out packageSize)
            || packageSize <= 0 || packageSize > MaximumPackage)
            throw new InvalidDataException("The client update details are invalid. Try again later.");
        string version = manifestMatch.Groups[1].Value;
        string hash = manifestMatch.Groups[2].Value;
        // The same version with a different hash gets its own folder.
        string target = Path.Combine(InstallRoot, version + "-" + hash.Substring(0, 16));
        Directory.CreateDirectory(InstallRoot);
        string staging = Path.Combine(InstallRoot, ".update-" + Guid.NewGuid().ToString("N"));
        // Opened with FileShare.None, so a second launcher updating at the same time fails with an
        // IOException, shown as an install error.
        using (new FileStream(Path.Combine(InstallRoot, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // .verified is written last before the folder is moved in, so its presence alongside
            // both required files marks a finished install.
            if (File.Exists(Path.Combine(target, Game)) && File.Exists(Path.Combine(target, "client-slots.lua"))
                && File.Exists(Path.Combine(target, ".verified"))) return target;
            // A folder that exists without those files is set aside under a fresh name so the new
            // install can take its place.
            if (Directory.Exists(target))
                Directory.Move(target, Path.Combine(InstallRoot, ".incomplete-" + Guid.NewGuid().ToString("N")));

            Directory.CreateDirectory(staging);
            try
            {
                string archive = Path.Combine(staging, "package.zip");
                progress.Report("Downloading the game client...");
                using (var response = Request("client-" + version + ".zip"))
                using (var network = response.GetResponseStream())
                using (var file = File.Create(archive))
                {
                    // Progress is reported about every 1 MiB; for a 200 MiB package after 50 MiB
                    // the label shows 50*100/200 = 25%.
                    long downloaded = CopyBounded(network, file, packageSize, count =>
                        progress.Report("Downloading the game client... " + count * 100 / packageSize + "%"));
                    // A download that is larger than declared throws inside CopyBounded; this
                    // catches one that ends short.
                    if (downloaded != packageSize) throw new InvalidDataException("The download ended early. Click Play to retry.");
                }
                progress.Report("Verifying and installing the client...");
                using (var file = File.OpenRead(archive))
                using (var sha256 = SHA256.Create())
                {
                    // Lowercase hex without separators, matching the format the manifest regex
                    // requires.
                    string actual = BitConverter.ToString(sha256.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                    if (actual != hash) throw new InvalidDataException("The download failed its checksum. Click Play to download it again.");
                }
                string extracted = Path.Combine(staging, "client");
                Extract(archive, extracted);
                if (!File.Exists(Path.Combine(extracted, Game)) || !File.Exists(Path.Combine(extracted, "client-slots.lua")))
                    throw new InvalidDataException("The update is missing required client files. Try again after a new client release is published.");
                File.WriteAllText(Path.Combine(extracted, ".verified"), hash);
                // Moving the finished folder into place makes the install appear all at once; the
                // finally below then deletes the staging folder and the archive on success and on
                // failure.
                Directory.Move(extracted, target);
            }
            finally { Directory.Delete(staging, true); }
        }
        return target;
    }

    /// <summary>
    /// Copies in 64 KiB chunks and throws once the running total passes limit, before the chunk
    /// that crosses it is written. It returns the bytes copied, and progress may be null.
    /// </summary>
    private static long CopyBounded(Stream source, Stream destination, long limit, Action<long> progress)
    {
        byte[] buffer = new byte[64 * 1024];
        long total = 0, reported = 0;
        int count;
        while ((count = source.Read(buffer, 0, buffer.Length)) != 0) {
            total += count;
            if (total > limit) throw new InvalidDataException("The download was larger than expected. Click Play to retry.");
            destination.Write(buffer, 0, count);
            if (progress != null && total - reported >= 1024 * 1024) {
                progress(total);
                reported = total;
            }
        }
        return total;
    }

    private static void Extract(string path, string directory)
    {
        // The trailing separator keeps a sibling folder such as "client2" from passing the prefix
        // check for "client".
        string root = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
        long extracted = 0;
        using (var archive = ZipFile.OpenRead(path))
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
            // Entries that resolve outside the extraction root, or whose names contain a colon,
            // stop the whole install.
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                || entry.FullName.Contains(":"))
                throw new InvalidDataException("The client update contains an invalid file path.");
            // An entry with an empty file name is a directory entry and only creates that folder.
            if (entry.Name.Length == 0) { Directory.CreateDirectory(destination); continue; }
            // Written as a subtraction from the remaining budget so the cumulative check against
            // MaximumPackage cannot overflow.
            if (entry.Length > MaximumPackage - extracted)
                throw new InvalidDataException("The client update exceeds the installation size limit.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // CreateNew throws IOException if a file already exists there, so a file name that
            // repeats in the archive fails the install.
            using (Stream source = entry.Open(), output = new FileStream(destination, FileMode.CreateNew))
            {
                // The declared entry length is the copy limit, so an entry that decompresses to
                // more bytes than it declares throws.
                extracted += CopyBounded(source, output, entry.Length, null);
            }
        }
    }
}
