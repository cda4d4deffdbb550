using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    public const string DefaultServer = "wss://remote-server.example/ws/agent";

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static void Main(string[] args)
    {
        // Windows'ning o'zi kattalashtirmasin: masshtab oynada qo'lda qilinadi
        SetProcessDPIAware();
        // Sinov uchun: "--dry-run <fayl>" dasturga yoziladigan tugmalarni ekranga emas, FAYLga yozadi,
        // "--auto-accept" so'rovnomalarga o'zi rozi deydi — test mashinasi tekshiruvida kerak bo'ladi
        string dryLog = null;
        bool autoAccept = false;
        // --auto-accept and --send-file are honoured only if --dry-run came earlier in the
        // arguments.
        for (int i = 0; i < args.Length; i++)
        {
            // A --dry-run with no following value is ignored.
            if (args[i] == "--dry-run" && i + 1 < args.Length)
            {
                dryLog = args[++i];
            }
            else if (args[i] == "--auto-accept" && dryLog != null)
            {
                autoAccept = true;
            }
            else if (args[i] == "--send-file" && i + 1 < args.Length && dryLog != null)
            {
                AgentForm.TestSendFile = args[++i];
            }
        }
        // OR adds TLS 1.2 to the enabled protocols without removing others; .NET 4.5 does not
        // enable it by default.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // Bir paytning o'zida bitta nusxa: ikki nusxa parallel websocket ochmasin
        bool firstInstance;
        // The mutex stays owned for the whole Application.Run and is released when the using block
        // ends.
        using (Mutex single = new Mutex(true, "MasofaXAgentSingleInstance", out firstInstance))
        {
            if (!firstInstance)
            {
                MessageBox.Show("MasofaX yordamchi dasturi allaqachon ochiq.", "MasofaX");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new AgentForm(dryLog, autoAccept));
        }
    }
}
