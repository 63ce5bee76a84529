/*
 * Runs a tray application that keeps one loopback HTTP server per tool alive and answers a
 * website's presence checks, setup page and status polling. ZallenexLocal owns the tray icon, a
 * shared WorkerJob and a 4-second timer that calls EnsureAvailable on every ToolBridge. A POST to
 * prepare moves a bridge from waiting to preparing and queues Launch. Launch runs the PowerShell
 * script for Prepare (when the marker file is missing) and then Start, stopping the listener in
 * between. All bridges share one static queue, so only one tool's scripts run at a time. Every
 * script process is assigned to the shared job object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Message-loop context for the whole run: it owns the bridges, the job object and the tray icon,
/// and disposes them when the loop ends.
/// </summary>
internal sealed class ZallenexLocal : ApplicationContext
{
    internal static readonly string AppPath = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Per-user folder that holds one subfolder per tool plus launcher.log; the tray menu opens it.
    /// </summary>
    internal static readonly string DataPath = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "ZallenexLocalData");
    private readonly NotifyIcon tray;
    private readonly ToolBridge[] tools;
    private readonly System.Windows.Forms.Timer watchdog;
    /// <summary>
    /// One job shared by every bridge, so all script processes from any tool are assigned to the
    /// same job.
    /// </summary>
    private readonly WorkerJob workers = new WorkerJob();

    private ZallenexLocal()
    {
        // Each bridge needs its own port, because a second bind on a used port fails and that
        // bridge would then stay without a listener.
        tools = new[]
        {
            new ToolBridge("audio", 8766, "https://tools.example", "/connect",
                "/health", "zallenex-audio-window-v1", "YouTube MP3 / MP4",
                "Prva priprema preuzima potrebne komponente za zvuk i video.", workers),
            new ToolBridge("nano", 8767, "https://voice.example", "/connect",
                "/health", "zallenex-nano-window-v2",
                "Voice Nano", "Prva priprema preuzima oko 1,94 GB modela i potrebne biblioteke.", workers),
            new ToolBridge("music", 8715, "https://music.example", "/companion/connect",
                "/companion/health", "zallenex-music-window-v1", "Music beta",
                "Prvo provjeravamo hardver. Na podržanom računalu priprema preuzima oko 6 GB modela i dodatne biblioteke.", workers)
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Otvori Zallenex alate", null, (s, e) => OpenTools());
        menu.Items.Add("Zapisi pripreme", null, (s, e) =>
        {
            // Created first so Process.Start always has an existing folder to open.
            Directory.CreateDirectory(DataPath);
            Process.Start(DataPath);
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Izlaz", null, (s, e) =>
        {
            // ExitThread runs only after Yes; it ends Application.Run, and the using block in Main
            // then disposes this context.
            if (MessageBox.Show("Zatvaranje Zallenex Locala može prekinuti lokalnu obradu. Želiš li izaći?",
                "Zallenex Local", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                ExitThread();
        });
        tray = new NotifyIcon { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
            Text = "Zallenex Local · spreman", ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += (s, e) => OpenTools();
        // Rebinding on every tick restores a listener after the port was busy at startup, after a
        // failed setup, or after Start returned and the phase went back to waiting.
        watchdog = new System.Windows.Forms.Timer { Interval = 4000 };
        watchdog.Tick += (s, e) => Refresh();
        // First pass now, so listeners exist before the first tick 4 seconds later.
        Refresh();
        watchdog.Start();
    }

    [STAThread]
    private static int Main(string[] args)
    {
        using (var mutex = new Mutex(false, "Local\\ZallenexLocal-Tray-v2"))
        {
            // WaitOne(0) does not block; if another instance in this session holds the mutex, this
            // one returns 0 without showing a tray icon.
            if (!mutex.WaitOne(0)) return 0;
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var app = new ZallenexLocal()) Application.Run(app);
            }
            finally { mutex.ReleaseMutex(); }
        }
        return 0;
    }

    private static void OpenTools()
    {
        Process.Start(new ProcessStartInfo("https://tools.example/hr/") { UseShellExecute = true });
    }

    private void Refresh()
    {
        foreach (var tool in tools) tool.EnsureAvailable();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed first so a Tick cannot rebind ports while the bridges are being
        // closed; the icon is hidden before disposal so it leaves the tray at once.
        if (disposing)
        {
            watchdog.Dispose();
            foreach (var tool in tools) tool.Dispose();
            workers.Dispose();
            tray.Visible = false;
            tray.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// One tool's loopback server and setup state. The phase field moves from waiting to preparing,
/// then to switching and back to waiting, or to error; the gate lock guards phase, listener and
/// closed.
/// </summary>
internal sealed class ToolBridge : IDisposable
{
    /// <summary>
    /// Static, so a setup started for a second tool waits until the first tool's Launch finishes.
    /// </summary>
    private static readonly SemaphoreSlim SetupQueue = new SemaphoreSlim(1);
    private readonly string tool;
    private readonly string origin;
    private readonly string connectPath;
    private readonly string healthPath;
    private readonly string tag;
    private readonly string title;
    private readonly string description;
    /// <summary>
    /// Fresh per run: 32 random bytes as 64 lowercase hex characters. Only the connect page
    /// receives it, and status and prepare requests must carry it.
    /// </summary>
    private readonly string ticket;
    private readonly int port;
    private readonly object gate = new object();
    /// <summary>
    /// Caps concurrent connections at 12; Accept closes any extra connection at once instead of
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim connections = new SemaphoreSlim(12);
    private readonly WorkerJob workers;
    private TcpListener listener;
    private bool closed;
    private string phase = "waiting";

    internal ToolBridge(string tool, int port, string origin, string connectPath,
        string healthPath, string tag, string title, string description, WorkerJob workers)
    {
        this.tool = tool; this.port = port; this.origin = origin; this.connectPath = connectPath;
        this.healthPath = healthPath; this.tag = tag; this.title = title; this.description = description;
        this.workers = workers;
        var bytes = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        ticket = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    private string Authority { get { return "127.0.0.1:" + port; } }
    private string BaseUrl { get { return "http://" + Authority; } }
    private string ToolFolder { get { return Path.Combine(ZallenexLocal.DataPath, tool); } }
    /// <summary>
    /// The only test of readiness is whether this marker file exists in the tool's folder.
    /// </summary>
    private bool Prepared { get { return File.Exists(Path.Combine(ToolFolder, ".zallenex-ready")); } }

    internal void EnsureAvailable()
    {
        lock (gate)
        {
            // Skipped after Dispose, while already listening, or while switching, when the port is
            // deliberately left unbound.
            if (closed || listener != null || phase == "switching") return;
            var candidate = new TcpListener(IPAddress.Loopback, port);
            // A port already in use raises SocketException here; the bridge then stays idle until
            // a later tick finds the port free.
            try { candidate.Start(16); }
            catch (SocketException) { return; }
            listener = candidate;
            // The loop gets this exact listener, so stopping it ends that loop even if a new
            // listener is created later.
            Task.Run(() => Accept(candidate));
        }
    }

    private async Task Accept(TcpListener source)
    {
        while (true)
        {
            try
            {
                TcpClient client = await source.AcceptTcpClientAsync();
                // Wait(0) takes a slot without blocking; Serve returns the slot in its finally
                // block.
                if (!connections.Wait(0)) { client.Dispose(); continue; }
                Task.Run(() => Serve(client));
            }
            catch (SocketException) { return; }
            catch (ObjectDisposedException) { return; }
        }
    }

    private void Serve(TcpClient client)
    {
        try
        {
            using (client)
            {
                // The 3-second timeouts stop a slow or silent client from holding one of the 12
                // slots for long.
                client.ReceiveTimeout = 3000;
                client.SendTimeout = 3000;
                using (NetworkStream stream = client.GetStream()) Respond(stream);
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (ArgumentException) { }
        finally { connections.Release(); }
    }

    private void Respond(NetworkStream stream)
    {
        // Null means the stream ended or no blank line came within 8192 bytes; fewer than two
        // lines means the request had no headers, so Host cannot be present.
        var head = ReadHeaders(stream);
        if (head == null || head.Length < 2) return;
        var request = head[0].Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Header names compare case-insensitively, and the first occurrence of a repeated header
        // wins.
        foreach (var line in head)
        {
            int separator = line.IndexOf(':');
            if (separator > 0 && !headers.ContainsKey(line.Substring(0, separator)))
                headers.Add(line.Substring(0, separator), line.Substring(separator + 1).Trim());
        }
        string value;
        Uri requestUri;
        if (request.Length != 3 || !headers.TryGetValue("Host", out value) || value != Authority ||
            !request[1].StartsWith("/", StringComparison.Ordinal) ||
            !Uri.TryCreate(BaseUrl + request[1], UriKind.Absolute, out requestUri) || requestUri.Authority != Authority)
        {
            Send(stream, 403, "text/plain", "Local requests only");
            return;
        }

        NameValueCollection query = HttpUtility.ParseQueryString(requestUri.Query);
        // The presence check is the only cross-origin endpoint. It answers only the configured
        // origin and writes its own headers because Send adds no CORS headers.
        if ((request[0] == "GET" || request[0] == "OPTIONS") && requestUri.AbsolutePath == "/zallenex/presence")
        {
            string requestOrigin;
            if (!headers.TryGetValue("Origin", out requestOrigin) || requestOrigin != origin)
            { Send(stream, 403, "text/plain", "Origin not allowed"); return; }
            if (request[0] == "OPTIONS")
            {
                byte[] preflight = Encoding.ASCII.GetBytes("HTTP/1.1 204 No Content\r\nAccess-Control-Allow-Origin: "
                    + origin + "\r\nAccess-Control-Allow-Methods: GET\r\nAccess-Control-Allow-Private-Network: true\r\nVary: Origin\r\nCache-Control: no-store\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                stream.Write(preflight, 0, preflight.Length);
                return;
            }
            byte[] body = Encoding.UTF8.GetBytes("{\"product\":\"zallenex-local\",\"version\":\"2.1.2\"}");
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: "
                + body.Length + "\r\nAccess-Control-Allow-Origin: " + origin
                + "\r\nVary: Origin\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
            stream.Write(response, 0, response.Length);
            stream.Write(body, 0, body.Length);
            return;
        }

        // A connect request with a wrong origin or a malformed nonce is not rejected here; it
        // falls through the later checks and ends as 404.
        if (request[0] == "GET" && requestUri.AbsolutePath == connectPath && query["origin"] == origin)
        {
            if (Regex.IsMatch(query["nonce"] ?? "", "^[a-f0-9]{64}$"))
            {
                // Only title and description are HTML-encoded. The other values are fixed
                // settings, the hex ticket, or a nonce already limited by the regex to 64 hex
                // characters.
                string html = Asset("connect.html").Replace("__TITLE__", HttpUtility.HtmlEncode(title))
                    .Replace("__DESCRIPTION__", HttpUtility.HtmlEncode(description)).Replace("__ORIGIN__", origin)
                    .Replace("__NONCE__", query["nonce"]).Replace("__TAG__", tag)
                    .Replace("__TICKET__", ticket).Replace("__HEALTH__", healthPath)
                    .Replace("__PREPARED__", Prepared ? "yes" : "no");
                Send(stream, 200, "text/html", html);
                return;
            }
        }
        if (request[0] == "GET" && requestUri.AbsolutePath == "/zallenex/setup.js")
            Send(stream, 200, "text/javascript", Asset("setup.js"));
        else if (request[0] == "GET" && requestUri.AbsolutePath == "/zallenex/setup.css")
            Send(stream, 200, "text/css", Asset("setup.css"));
        else if (query["ticket"] == ticket && request[0] == "GET" && requestUri.AbsolutePath == "/zallenex/status")
            Send(stream, 200, "application/json", Status());
        else if (query["ticket"] == ticket && request[0] == "POST" && requestUri.AbsolutePath == "/zallenex/prepare" &&
            headers.TryGetValue("Origin", out value) && value == BaseUrl)
        {
            // When the marker exists, Launch skips Prepare and only runs Start.
            Begin(!Prepared);
            Send(stream, 200, "application/json", Status());
        }
        else Send(stream, 404, "text/plain", "Zallenex Local");
    }

    /// <summary>
    /// Builds the status JSON by hand under the lock. For nano during preparing, it reads the
    /// progress file, ignoring files over 4096 bytes and any read or parse error. Example: loaded
    /// 500 and total 2000 give percent 25 and stage downloading. An out-of-range or missing report
    /// leaves percent null, and the stage is components.
    /// </summary>
    private string Status()
    {
        lock (gate)
        {
            var progress = "null";
            var loaded = "0";
            var total = "0";
            if (tool == "nano" && phase == "preparing")
            {
                try
                {
                    var info = new FileInfo(Path.Combine(ToolFolder, ".runtime", "model-progress.json"));
                    if (info.Exists && info.Length <= 4096)
                    {
                        var report = new JavaScriptSerializer()
                            .Deserialize<Dictionary<string, object>>(File.ReadAllText(info.FullName));
                        if ((string)report["stage"] == "downloading")
                        {
                            double reportedTotal = Convert.ToDouble(report["total"],
                                System.Globalization.CultureInfo.InvariantCulture);
                            double reportedLoaded = Convert.ToDouble(report["loaded"],
                                System.Globalization.CultureInfo.InvariantCulture);
                            if (reportedTotal > 0 && reportedLoaded >= 0 && reportedLoaded <= reportedTotal)
                            {
                                progress = Math.Floor(100 * reportedLoaded / reportedTotal)
                                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
                                loaded = Math.Floor(reportedLoaded).ToString(System.Globalization.CultureInfo.InvariantCulture);
                                total = Math.Floor(reportedTotal).ToString(System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
            return "{\"phase\":\"" + phase
                + "\",\"percent\":" + progress
                + ",\"setup\":{\"stage\":\""
                + (phase == "error" ? "error" : phase == "waiting" ? "waiting" :
                    progress != "null" ? "downloading" : "components")
                + "\",\"loaded\":" + loaded + ",\"total\":" + total + "}}";
        }
    }

    /// <summary>
    /// Ignored while closed, preparing or switching; from waiting or error it sets preparing and
    /// returns at once, so the POST reply already shows the new phase.
    /// </summary>
    private void Begin(bool prepare)
    {
        lock (gate)
        {
            if (closed || phase == "preparing" || phase == "switching") return;
            phase = "preparing";
            Task.Run(() => Launch(prepare));
        }
    }

    /// <summary>
    /// Runs on a pool thread and blocks on the shared queue. The finally block releases the queue
    /// on every path, including the early returns after Dispose.
    /// </summary>
    private void Launch(bool prepare)
    {
        SetupQueue.Wait();
        try
        {
            lock (gate) { if (closed) return; }
            if (prepare) Run("Prepare");
            lock (gate)
            {
                if (closed) return;
                // Switching plus a null listener keeps EnsureAvailable from rebinding while Start
                // runs. Once Start returns, the phase goes back to waiting and the timer binds the
                // port again when it is free.
                phase = "switching";
                if (listener != null) listener.Stop();
                listener = null;
            }
            Run("Start");
            lock (gate) { phase = "waiting"; }
        }
        catch (Exception ex)
        {
            // After Dispose, a failure is neither recorded nor logged.
            lock (gate) { if (closed) return; phase = "error"; }
            try
            {
                Directory.CreateDirectory(ZallenexLocal.DataPath);
                File.AppendAllText(Path.Combine(ZallenexLocal.DataPath, "launcher.log"),
                    tool + ": " + ex.Message + Environment.NewLine);
            }
            catch (IOException) { }
            // Rebinds at once, because the failure may have happened after the listener was
            // stopped for switching.
            EnsureAvailable();
        }
        finally { SetupQueue.Release(); }
    }

    /// <summary>
    /// Runs the component script with the tool name and action as arguments and waits for it to
    /// exit. Standard error is read to the end before WaitForExit, so a full error pipe cannot
    /// stall the script. A nonzero exit code throws, using the error text or a fixed message when
    /// it is empty.
    /// </summary>
    private void Run(string action)
    {
        var script = Path.Combine(ZallenexLocal.AppPath, "run-component.ps1");
        var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            @"WindowsPowerShell\v1.0\powershell.exe");
        var start = new ProcessStartInfo(powershell,
            "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy RemoteSigned -File \"" + script +
            "\" -Tool " + tool + " -Action " + action) {
            CreateNoWindow = true, UseShellExecute = false,
            WorkingDirectory = ZallenexLocal.AppPath, RedirectStandardError = true };
        using (var process = Process.Start(start))
        {
            // If assignment to the job fails, Own kills the process and throws, and Launch treats
            // that as a failed setup.
            workers.Own(process);
            string error = process.StandardError.ReadToEnd().Trim();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException(error.Length == 0 ? "Priprema nije dovršena." : error);
        }
    }

    private static string Asset(string name)
    {
        // Read from disk on every request. A missing file throws an IOException, which Serve
        // catches, so the connection closes without a response.
        return File.ReadAllText(Path.Combine(ZallenexLocal.AppPath, "bridge", name));
    }

    private static string[] ReadHeaders(NetworkStream stream)
    {
        // Reads one byte at a time so nothing after the blank line is consumed. For example, GET /
        // HTTP/1.1, CRLF, Host: x, CRLF, CRLF gives two lines, with the four terminator bytes cut
        // off.
        var buffer = new byte[8192];
        for (int length = 0; length < buffer.Length; length++)
        {
            int next = stream.ReadByte();
            if (next < 0) return null;
            buffer[length] = (byte)next;
            if (length >= 3 && next == 10 && buffer[length - 1] == 13 && buffer[length - 2] == 10 && buffer[length - 3] == 13)
                return Encoding.ASCII.GetString(buffer, 0, length - 3).Split(new[] { "\r\n" }, StringSplitOptions.None);
        }
        return null;
    }

    private static void Send(NetworkStream stream, int status, string type, string content)
    {
        byte[] body = Encoding.UTF8.GetBytes(content);
        // Every status other than 200 gets the reason Error. Content-Length is the UTF-8 byte
        // count, not the character count. The policy header means pages sent this way can only
        // load scripts and styles from this same origin.
        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : " Error") +
            "\r\nContent-Type: " + type + "; charset=utf-8\r\nContent-Length: " + body.Length +
            "\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff" +
            "\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'none'; " +
            "script-src 'self'; style-src 'self'; connect-src 'self'; frame-ancestors 'none'; " +
            "base-uri 'none'; form-action 'none'\r\n\r\n");
        stream.Write(head, 0, head.Length);
        stream.Write(body, 0, body.Length);
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Setting closed stops later rebinding, Begin and the remaining Launch steps. Stopping
            // the listener ends its Accept loop. A script that is already running is not stopped
            // here.
            closed = true;
            if (listener != null) listener.Stop();
            listener = null;
        }
    }
}

/// <summary>
/// Wraps a job object that every script process is assigned to. The constructor configures it once
/// and throws Win32Exception if creation or configuration fails.
/// </summary>
internal sealed class WorkerJob : IDisposable
{
    private readonly SafeFileHandle handle;

    internal WorkerJob()
    {
        handle = CreateJobObject(IntPtr.Zero, null);
        var limits = new Limits();
        limits.Basic.Flags = 8192;
        if (handle.IsInvalid || !SetInformationJobObject(handle, 9, ref limits,
            (uint)Marshal.SizeOf(typeof(Limits))))
            throw new System.ComponentModel.Win32Exception();
    }

    internal void Own(Process process)
    {
        if (AssignProcessToJobObject(handle, process.Handle)) return;
        // The error code is read before Kill, which could otherwise overwrite it.
        int error = Marshal.GetLastWin32Error();
        if (!process.HasExited) process.Kill();
        throw new System.ComponentModel.Win32Exception(error);
    }

    public void Dispose() { handle.Dispose(); }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle CreateJobObject(IntPtr security, string name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(SafeFileHandle job, int kind,
        ref Limits info, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeFileHandle job, IntPtr process);

    /// <summary>
    /// Sequential layout: the native call reads these fields by position and size, so their order
    /// and widths must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BasicLimits
    {
        public long ProcessTime, JobTime;
        public uint Flags;
        public UIntPtr MinWorkingSet, MaxWorkingSet;
        public uint ActiveProcesses;
        public UIntPtr Affinity;
        public uint Priority, Scheduling;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Limits
    {
        public BasicLimits Basic;
        public ulong ReadOperations, WriteOperations, OtherOperations;
        public ulong ReadBytes, WriteBytes, OtherBytes;
        public UIntPtr ProcessMemory, JobMemory, PeakProcess, PeakJob;
    }
}
