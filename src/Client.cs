using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;

class Client
{
    const int MaxMessage = 100000;
    const long MaxFile = 200L * 1024 * 1024;
    /// <summary>
    /// 48 KiB of data becomes 65,536 Base64 characters, which stays under MaxMessage for chunks
    /// coming the other way.
    /// </summary>
    const int FileChunk = 48 * 1024;
    const int FileWindow = 4;
    readonly AgentForm ui;
    readonly IInput input;
    readonly CancellationTokenSource closing = new CancellationTokenSource();
    /// <summary>
    /// ClientWebSocket allows only one send in progress, so all three send paths go through this
    /// lock.
    /// </summary>
    readonly SemaphoreSlim sendLock = new SemaphoreSlim(1);
    readonly bool synthetic;
    readonly string secret;
    readonly string pin;
    readonly HashSet<string> trusted = new HashSet<string>();
    readonly object fileLock = new object();
    string activeName = "";
    private volatile bool granted = false;
    private volatile bool viewing;
    private int credits;
    private volatile ClientWebSocket socket;
    private volatile bool withViewer;
    string inId;
    FileStream inStream;
    string inPart, inFinal;
    long inSize, inWritten;
    volatile string outId;
    volatile bool outRefused;
    readonly ManualResetEventSlim outAccepted = new ManualResetEventSlim(false);
    SemaphoreSlim outWindow;

    public Client(AgentForm ui, IInput input)
    {
        this.ui = ui;
        this.input = input;
        synthetic = input is LogInput;
        secret = RunIdentity.NewSecret();
        pin = RunIdentity.NewPassword();
    }

    public void Start()
    {
        new Thread(() => Loop().Wait()) { IsBackground = true }.Start();
    }
    // Agentni yopishda: bergan ruxsat bilan birga yakunlanishi.
    public void Shutdown()
    {
        EndControl();
        closing.Cancel();
    }

    // Egasining o'zi STOP bosganda: inglizcha signalni yuborishi shart.
    public void OwnerStop()
    {
        // The stop signal is sent only when a session is active.
        if (!granted) return;
        EndControl();
        Send("stopped");
    }

    void EndControl()
    {
        viewing = false;
        withViewer = false;
        AbortIncoming();
        outRefused = true;
        outAccepted.Set();
        // ShowIdle runs only if a session was active, so a repeated EndControl leaves the UI as it
        // is.
        if (granted) { granted = false; ui.ShowIdle(); }
        input.ReleaseAll();
    }

    void AbortIncoming()
    {
        lock (fileLock)
        {
            if (inStream != null) { try { inStream.Dispose(); } catch (IOException) { } inStream = null; }
            if (inPart != null) { try { File.Delete(inPart); } catch (IOException) { } catch (UnauthorizedAccessException) { } inPart = null; }
            inId = null;
        }
    }

    string ReceiveFolder()
    {
        string folder = synthetic ? Path.Combine(((LogInput)input).Folder, "received")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "MasofaX");
        Directory.CreateDirectory(folder);
        return folder;
    }

    static string SafeName(string name)
    {
        string clean = name.Replace('\\', '/');
        clean = clean.Substring(clean.LastIndexOf('/') + 1);
        foreach (char bad in Path.GetInvalidFileNameChars()) clean = clean.Replace(bad, '_');
        clean = clean.Trim().TrimEnd('.');
        // Qurilmalar nomi faylni ochilmas qilib qo'yadi - oldiga "fayl_" qo'shiladi
        string up = Path.GetFileNameWithoutExtension(clean).ToUpperInvariant();
        // A name like "CON.txt" becomes "fayl_CON.txt". An empty name becomes just "fayl_".
        if (clean.Length == 0 || up == "CON" || up == "PRN" || up == "AUX" || up == "NUL"
            || (up.Length == 4 && (up.StartsWith("COM") || up.StartsWith("LPT")))) clean = "fayl_" + clean;
        // The last 120 characters are kept so the extension survives.
        return clean.Length > 120 ? clean.Substring(clean.Length - 120) : clean;
    }

    void BeginIncoming(string id, long size, string name)
    {
        Task.Run(() =>
        {
            string safe = SafeName(name);
            bool busy;
            // Only one incoming file may be open at a time. A second offer while one is running is
            // refused with fno. The id is taken in the same lock as the check, so an offer that
            // comes while the owner is still asked about the first is refused too.
            lock (fileLock) { busy = inId != null; if (!busy) inId = id; }
            // The owner may stop control while the file dialog is open, so granted is checked
            // again after AskFile returns.
            if (busy || size < 0 || size > MaxFile || !granted || !withViewer
                || !ui.AskFile(activeName, safe, size) || !granted)
            {
                if (!busy) lock (fileLock) if (inId == id) inId = null;
                Send("fno " + id);
                return;
            }
            try
            {
                string folder = ReceiveFolder();
                string final = Path.Combine(folder, safe);
                int n = 1;
                // If "a.txt" exists, the file is saved as "a (1).txt", then "a (2).txt", and so
                // on.
                while (File.Exists(final))
                    final = Path.Combine(folder, Path.GetFileNameWithoutExtension(safe) + " (" + n++ + ")" + Path.GetExtension(safe));
                lock (fileLock)
                {
                    inId = id; inFinal = final; inPart = final + ".part"; inSize = size; inWritten = 0;
                    inStream = new FileStream(inPart, FileMode.Create, FileAccess.Write, FileShare.None);
                }
                Send("fok " + id);
            }
            catch (Exception)
            {
                AbortIncoming();
                Send("fno " + id);
            }
        });
    }

    void OnChunk(string id, string data)
    {
        bool failed = false;
        lock (fileLock)
        {
            if (inId != id || inStream == null) return;
            try
            {
                byte[] bytes = Convert.FromBase64String(data);
                inWritten += bytes.Length;
                // The byte count is updated before writing, so a chunk that would go past the
                // announced size is rejected and none of it reaches the file.
                if (inWritten > inSize) { failed = true; }
                else inStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception) { failed = true; }
        }
        if (failed) { AbortIncoming(); Send("fx " + id); return; }
        Send("fack " + id);
    }

    void OnFileEnd(string id)
    {
        string final = null;
        long size = 0;
        lock (fileLock)
        {
            if (inId != id || inStream == null) return;
            try
            {
                inStream.Dispose(); inStream = null;
                // The .part file becomes the final file only if exactly the announced size
                // arrived. Otherwise final stays null and AbortIncoming deletes the partial file.
                if (inWritten == inSize) { File.Move(inPart, inFinal); inPart = null; final = inFinal; size = inWritten; }
            }
            catch (Exception) { }
        }
        if (final == null) { AbortIncoming(); Send("fx " + id); return; }
        // Clearing inId lets the next fb offer be accepted.
        lock (fileLock) inId = null;
        input.Note("FILE " + Path.GetFileName(final) + " " + size);
        ui.ShowFileNote("Fayl saqlandi: " + final);
        Send("fdone " + id);
    }

    // Egasi yuboradigan fayl. Chiqish va kirish bir vaqtda ishlaydi.
    public void SendFile(string path)
    {
        // An empty outId holds the place until SendFileNow sets the real id, so a second send
        // started before that is refused here too.
        if (!granted || !withViewer || Interlocked.CompareExchange(ref outId, "", null) != null) return;
        new Thread(() => SendFileNow(path)) { IsBackground = true }.Start();
    }

    void SendFileNow(string path)
    {
        string id = Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            using (var raw = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (raw.Length > MaxFile) { ui.ShowFileNote("Fayl juda katta. Eng ko'pi 200 MB."); return; }
                // Clearing the refused and accepted flags before setting outId wipes the state
                // EndControl left behind. A reply can only match once outId holds the new id, and
                // that happens before the offer goes out.
                outRefused = false; outAccepted.Reset(); outWindow = new SemaphoreSlim(FileWindow); outId = id;
                string name = Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFileName(path)));
                SendNow("fb " + id + " " + raw.Length + " " + name);
                ui.ShowFileNote("Javob kutilmoqda: " + Path.GetFileName(path));
                // This waits up to 120 s for the viewer's fok or fno. A stop sets outAccepted with
                // outRefused, so the wait ends early.
                if (!outAccepted.Wait(120000) || outRefused) { ui.ShowFileNote("Fayl qabul qilinmadi."); return; }
                byte[] buf = new byte[FileChunk]; int n;
                while ((n = raw.Read(buf, 0, buf.Length)) > 0)
                {
                    // At most FileWindow (4) chunks may be unacknowledged, and each fack frees one
                    // slot. Waiting in 1 s slices lets the loop notice a refusal or the end of
                    // control.
                    while (!outWindow.Wait(1000))
                        if (outRefused || !granted) return;
                    if (outRefused || !granted) return;
                    SendNow("fc " + id + " " + Convert.ToBase64String(buf, 0, n));
                }
                SendNow("fe " + id);
                ui.ShowFileNote("Fayl yuborildi: " + Path.GetFileName(path));
                input.Note("SENT " + Path.GetFileName(path) + " " + raw.Length);
            }
        }
        catch (Exception) { ui.ShowFileNote("Faylni yuborib bo'lmadi."); }
        finally { outId = null; }
    }

    /// <summary>
    /// Unlike Send, this blocks the caller until the message is written. The chunk loop relies on
    /// that to keep chunks in order and paced.
    /// </summary>
    void SendNow(string text)
    {
        var w = socket;
        if (w == null || w.State != WebSocketState.Open) return;
        sendLock.Wait();
        try { w.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, closing.Token).Wait(); }
        catch (Exception) { }
        finally { sendLock.Release(); }
    }

    // Ekran oqimi: yuborgach, ko'rildi degan kvitlon kelguncha kutadi (2 ta "kredit").
    void StartScreen()
    {
        viewing = true;
        // The screen may run at most 2 frames ahead of the viewer. Each sent frame spends one
        // credit and each "ack" returns one.
        Interlocked.Exchange(ref credits, 2);
        new Thread(ScreenLoop) { IsBackground = true }.Start();
    }

    void ScreenLoop()
    {
        long last = 0;
        while (viewing && !closing.IsCancellationRequested)
        {
            if (Volatile.Read(ref credits) <= 0) { Thread.Sleep(15); continue; }
            int start = Environment.TickCount;
            try
            {
                using (Bitmap b = synthetic ? ScreenGrabber.TestPicture() : ScreenGrabber.Capture())
                {
                    long fp = ScreenGrabber.Fingerprint(b);
                    // An unchanged frame is skipped and costs no credit.
                    if (fp != last)
                    {
                        last = fp;
                        Interlocked.Decrement(ref credits);
                        SendBinary(ScreenGrabber.Encode(b));
                    }
                }
            }
            catch (Exception) { }
            // Each pass takes at least 100 ms, about 10 frames a second at most. The int
            // subtraction stays correct when TickCount wraps.
            int spent = Environment.TickCount - start;
            if (spent < 100) Thread.Sleep(100 - spent);
        }
    }

    void SendBinary(byte[] data)
    {
        var w = socket;
        if (w == null || w.State != WebSocketState.Open) return;
        sendLock.Wait();
        try { w.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, closing.Token).Wait(); }
        catch (Exception) { }
        finally { sendLock.Release(); }
    }

    void Send(string text)
    {
        var w = socket;
        if (w == null || w.State != WebSocketState.Open) return;
        // Navbat kutmaydi. The place in line is taken here, in call order, so "granted" goes out
        // before "screens"; only the sending runs in the background.
        Task turn = sendLock.WaitAsync();
        _ = Task.Run(async () =>
        {
            await turn;
            try
            {
                await w.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)),
                    WebSocketMessageType.Text, true, closing.Token);
            }
            catch (Exception) { }
            finally { sendLock.Release(); }
        });
    }

    async Task Loop()
    {
        // Reconnect delay doubles after each failure: 1, 2, 4, 8, then 15 s at most. It resets to
        // 1 s after a successful connect.
        int delay = 1000;
        while (!closing.IsCancellationRequested)
        {
            try
            {
                using (var ws = new ClientWebSocket())
                {
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                    // AGENT_SERVER, when set, points the agent at another relay, e.g. one on this machine.
                    await ws.ConnectAsync(new Uri(Environment.GetEnvironmentVariable("AGENT_SERVER") ?? Program.DefaultServer), closing.Token);
                    socket = ws;
                    delay = 1000;
                    Send("hello " + secret + " " + pin + RunIdentity.LinkPart());
                    await Receive(ws);
                }
            }
            catch (Exception) { }
            socket = null;
            // Any lost or failed connection ends the current session, so nothing stays granted
            // across a reconnect.
            EndControl();
            if (closing.IsCancellationRequested) break;
            ui.ShowConnecting();
            try { await Task.Delay(delay, closing.Token); }
            catch (TaskCanceledException) { break; }
            delay = Math.Min(delay * 2, 15000);
        }
    }

    async Task Receive(ClientWebSocket ws)
    {
        byte[] buf = new byte[MaxMessage];
        while (ws.State == WebSocketState.Open)
        {
            int used = 0;
            WebSocketReceiveResult res;
            do
            {
                res = await ws.ReceiveAsync(new ArraySegment<byte>(buf, used, buf.Length - used), closing.Token);
                // A message that reaches the buffer size is treated as too long, not just a closed
                // one. Returning ends Receive, so Loop drops the socket, ends any control and
                // reconnects.
                if (res.MessageType == WebSocketMessageType.Close || used + res.Count >= buf.Length) return;
                used += res.Count;
            } while (!res.EndOfMessage);
            OnMessage(Encoding.UTF8.GetString(buf, 0, used));
        }
    }

    void OnMessage(string line)
    {
        string[] p = line.Split(' ');
        // Split always returns at least one element, so p[0] exists even for an empty message.
        if (p[0] == "code") { if (p.Length == 2) { ui.ShowCode(p[1], pin); input.Note("CODE " + p[1] + " " + pin); } return; }
        if (p[0] == "ack") { Interlocked.Increment(ref credits); return; }
        if (p[0] == "fb")
        {
            if (p.Length != 4) return;
            long size;
            if (!long.TryParse(p[2], out size)) return;
            string name;
            try { name = Encoding.UTF8.GetString(Convert.FromBase64String(p[3])); }
            catch (FormatException) { Send("fno " + p[1]); return; }
            BeginIncoming(p[1], size, name);
            return;
        }
        // Chunks and ends are ignored unless a session is active. Chunks for any id but the open
        // one are dropped in OnChunk.
        if (p[0] == "fc") { if (p.Length == 3 && granted) OnChunk(p[1], p[2]); return; }
        if (p[0] == "fe") { if (p.Length == 2 && granted) OnFileEnd(p[1]); return; }
        if (p[0] == "fx")
        {
            if (p.Length != 2) return;
            bool mine; lock (fileLock) mine = inId == p[1];
            if (mine) AbortIncoming();
            if (outId == p[1]) { outRefused = true; outAccepted.Set(); }
            return;
        }
        if (p[0] == "fok") { if (p.Length == 2 && outId == p[1]) outAccepted.Set(); return; }
        if (p[0] == "fno") { if (p.Length == 2 && outId == p[1]) { outRefused = true; outAccepted.Set(); } return; }
        if (p[0] == "fack") { if (p.Length == 2 && outId == p[1] && outWindow != null) outWindow.Release(); return; }
        if (p[0] == "fdone") return;
        if (p[0] == "view" || p[0] == "start")
        {
            if (p.Length != 3) return;
            bool withScreen = p[0] == "view";
            string who = p[2];
            string name;
            try { name = Encoding.UTF8.GetString(Convert.FromBase64String(p[1])); }
            catch (FormatException) { return; }
            // The viewer's name is cut to 40 characters before it is shown to the owner.
            if (name.Length > 40) name = name.Substring(0, 40);
            Task.Run(() =>
            {
                bool known; lock (trusted) known = trusted.Contains(who);
                // Deny refuses and UntilClosed also remembers the viewer id who. A remembered viewer
                // is not asked again and counts as UntilClosed. Once grants this session only.
                int answer = AgentForm.UntilClosed;
                if (!known)
                {
                    input.Note("ASK");
                    answer = ui.AskOwner(name);
                    if (answer == AgentForm.UntilClosed) lock (trusted) trusted.Add(who);
                }
                if (answer != AgentForm.Deny)
                {
                    granted = true;
                    activeName = name;
                    withViewer = withScreen;
                    ui.ShowActive(name, withScreen);
                    Send("granted");
                    if (withScreen)
                    {
                        Send("screens " + System.Windows.Forms.Screen.AllScreens.Length);
                        StartScreen();
                        // Test uchun: ekrandan keyin tanlangan fayl ham yuboriladi
                        if (AgentForm.TestSendFile != null) SendFile(AgentForm.TestSendFile);
                    }
                }
                else Send("denied");
            });
            return;
        }
        if (p[0] == "stop") { EndControl(); return; }
        // Every other command is treated as input and applied only while a session is active.
        if (granted) input.Apply(p);
    }
}
