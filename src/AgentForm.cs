/*
 * Runs a small status window for a remote-control agent. It builds the controls, scales them for
 * DPI, and picks an input backend that it hands to a Client. Once the window handle exists, the
 * Client is started and can call the Show* and Ask* methods from other threads. Each of those goes
 * through OnUi, which runs the work synchronously on the UI thread, so the Ask* methods block
 * their caller until the user answers. The stop button and the global Ctrl+Alt+Q hotkey both route
 * to client.OwnerStop, and closing the form calls client.Shutdown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal class AgentForm : Form
{
    private const int HotkeyId = 1;
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_NOREPEAT = 0x4000;

    /// <summary>
    /// Return codes of AskOwner: Yes maps to UntilClosed, OK to Once, and anything else to Deny.
    /// </summary>
    public const int Deny = 0, Once = 1, UntilClosed = 2;

    private readonly Label info = new Label();
    private readonly Label codeLabel = new Label();
    private readonly Button stop = new Button();
    private readonly Button sendFile = new Button();
    public static string TestSendFile; // --send-file, smoke sinovi uchun
    private readonly Client client;
    private readonly bool autoAccept;
    private string code = "";
    private string pin = "";

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public AgentForm(string dryLog, bool autoAccept)
    {
        this.autoAccept = autoAccept;
        Text = "MasofaX yordamchi";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.Manual;
        // Hamma o'lcham AVVAL, Load'da ishga tushadigan hisob-kitoblar keyin
        ClientSize = new Size(400, 272);
        // Positions the window in the bottom-right corner of the primary working area with a 16 px
        // margin. It runs at Load, after ClientSize and the DPI Scale, so Width and Height are
        // final: on a 1920x1040 area with a 416 px wide window, X = 1920 - 416 - 16 = 1488.
        Load += delegate
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16);
        };
        BackColor = Color.FromArgb(9, 8, 15);
        ForeColor = Color.FromArgb(237, 233, 254);
        Font = new Font("Segoe UI", 10F);

        info.SetBounds(14, 8, 372, 62);
        codeLabel.SetBounds(14, 72, 372, 104);
        codeLabel.Font = new Font("Segoe UI", 19F, FontStyle.Bold);
        codeLabel.TextAlign = ContentAlignment.MiddleCenter;
        stop.SetBounds(14, 182, 372, 44);
        stop.Text = "Boshqaruvni to'xtatish (Ctrl+Alt+Q)";
        stop.FlatStyle = FlatStyle.Flat;
        stop.BackColor = Color.FromArgb(220, 38, 38);
        stop.ForeColor = Color.White;
        stop.Visible = false;
        // The stop button and the WM_HOTKEY handler share the same OwnerStop call, so a session
        // can be ended either way.
        stop.Click += delegate
        {
            client.OwnerStop();
        };
        sendFile.SetBounds(262, 182, 124, 44);
        sendFile.Text = "Fayl yuborish";
        sendFile.FlatStyle = FlatStyle.Flat;
        sendFile.Visible = false;
        sendFile.Click += delegate
        {
            // The picker is disposed in finally, even if ShowDialog or SendFile throws.
            OpenFileDialog picker = new OpenFileDialog();
            picker.Title = "Boshqarayotgan odamga yuboriladigan fayl";
            try
            {
                if (picker.ShowDialog(this) == DialogResult.OK)
                {
                    client.SendFile(picker.FileName);
                }
            }
            finally
            {
                picker.Dispose();
            }
        };
        Label brand = new Label();
        brand.Text = "Created & Developed by Northwind Labs.";
        brand.Bounds = new Rectangle(14, 238, 372, 22);
        brand.Font = new Font("Segoe UI", 8F);
        brand.ForeColor = Color.FromArgb(143, 138, 184);
        brand.UseMnemonic = false; // & => keyingi harf tagiga chizilib qolmasin
        Controls.Add(brand);

        Controls.Add(info);
        Controls.Add(codeLabel);
        Controls.Add(stop);
        Controls.Add(sendFile);
        // No handle exists yet at this point, so OnUi runs this directly on the constructing
        // thread.
        ShowConnecting();

        // Yuqori DPI sozlamasida oyna o'lchamlari shunga mos kattalashtiriladi
        using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
        {
            // The factor is the screen DPI over 96: 144 DPI gives 1.5 and enlarges the form and
            // every child already added. Anything at or below 1.01 is left unscaled.
            float factor = graphics.DpiX / 96F;
            if (factor > 1.01F)
            {
                Scale(new SizeF(factor, factor));
            }
        }
        // A non-null dry-run path selects LogInput and writes input to that file, otherwise
        // RealInput is used.
        IInput input = dryLog != null ? (IInput)new LogInput(dryLog) : new RealInput();
        // The client must exist before the handle is created, because OnHandleCreated calls
        // client.Start and both buttons' handlers use client.
        client = new Client(this, input);
        FormClosing += delegate
        {
            client.Shutdown();
        };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // MOD_NOREPEAT stops Windows from sending repeated WM_HOTKEY messages while the keys are
        // held. Start comes after registration and handle creation, so OnUi can Invoke from the
        // first callback.
        RegisterHotKey(Handle, HotkeyId, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, (uint)Keys.Q);
        client.Start();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Unregisters before base.OnHandleDestroyed, while Handle still refers to the window the
        // hotkey was registered on.
        UnregisterHotKey(Handle, HotkeyId);
        base.OnHandleDestroyed(e);
    }

    protected override void WndProc(ref Message m)
    {
        // For WM_HOTKEY, WParam carries the id passed to RegisterHotKey, so only our own hotkey
        // triggers the stop.
        if (m.Msg == WM_HOTKEY && (int)m.WParam == HotkeyId)
        {
            client.OwnerStop();
        }
        base.WndProc(ref m);
    }

    public void ShowConnecting()
    {
        OnUi(delegate
        {
            TopMost = false;
            info.Text = "Serverga ulanmoqda…";
            codeLabel.Text = "";
            stop.Visible = false;
            sendFile.Visible = false;
        });
    }

    public void ShowCode(string newCode, string newPin)
    {
        // Code and pin are stored on the calling thread before marshalling, so a later ShowIdle
        // redraws the same values.
        code = newCode;
        pin = newPin;
        OnUi(ShowIdleNow);
    }

    public void ShowIdle()
    {
        OnUi(ShowIdleNow);
    }

    private void ShowIdleNow()
    {
        TopMost = false;
        info.Text = "Shu ID va parolni ishongan odamingizga ayting. Dastur yopilsa, ikkalasi ham bekor bo'ladi, qayta ochilganda yangisi beriladi.";
        codeLabel.ForeColor = Color.FromArgb(192, 132, 252);
        codeLabel.Font = new Font("Segoe UI", 19F, FontStyle.Bold);
        // A 9-character code is split into three groups, for example "123456789" becomes "ID 123
        // 456 789" followed by the password line. Any other length is shown as-is without the pin.
        codeLabel.Text = code.Length == 9
            ? "ID " + code.Substring(0, 3) + " " + code.Substring(3, 3) + " " + code.Substring(6)
              + "\nParol  " + pin
            : code;
        stop.Visible = false;
        sendFile.Visible = false;
    }

    public void ShowActive(string name, bool files)
    {
        OnUi(delegate
        {
            // sendFile spans 262..386, so the stop button gets 262 - 14 - 8 = 240 px next to it.
            // Without file transfer it widens to 386 - 14 = 372 px and fills the row.
            stop.Width = sendFile.Left - stop.Left - 8;
            if (!files)
            {
                stop.Width = sendFile.Right - stop.Left;
            }
            sendFile.Visible = files;
            // Forces the window to the front and restores it if minimized, so the owner sees who
            // is in control and can reach the stop button.
            TopMost = true;
            WindowState = FormWindowState.Normal;
            info.Text = "DIQQAT: kompyuteringizni boshqaryapti:";
            codeLabel.ForeColor = Color.FromArgb(252, 165, 165);
            codeLabel.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            codeLabel.Text = name;
            stop.Visible = true;
        });
    }

    public void ShowFileNote(string text)
    {
        OnUi(delegate
        {
            info.Text = text;
        });
    }

    /// <summary>
    /// The answer is captured by the closure and read after the synchronous Invoke. If the form is
    /// already disposed, OnUi skips the dialog and the file is refused.
    /// </summary>
    public bool AskFile(string who, string file, long size)
    {
        if (autoAccept)
        {
            return true;
        }
        bool answer = false;
        OnUi(delegate
        {
            using (Form dialog = new Form())
            {
                dialog.Text = "MasofaX: fayl yuborilmoqda";
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.MinimizeBox = dialog.MaximizeBox = false;
                dialog.TopMost = true;
                dialog.ClientSize = new Size(470, 190);
                dialog.Font = new Font("Segoe UI", 10F);
                Label question = new Label();
                question.UseMnemonic = false; // Fayl nomi ichidagi & harfi tagiga chizilib qolmasin
                // The size is shown rounded up by one KB: 0 bytes shows "1 KB", and 2048 bytes
                // shows "3 KB".
                question.Text = who + " sizga fayl yubormoqda:\n" + file + " (" + (size / 1024 + 1) + " KB)\n\n"
                    + "U Downloads\\MasofaX papkasiga tushadi. Notanish fayllarni ochmang.";
                question.Bounds = new Rectangle(16, 12, 438, 110);
                Button accept = new Button();
                accept.Text = "Qabul qilish";
                accept.Bounds = new Rectangle(16, 130, 210, 44);
                accept.DialogResult = DialogResult.Yes;
                Button deny = new Button();
                deny.Text = "Rad etish";
                deny.Bounds = new Rectangle(244, 130, 210, 44);
                deny.DialogResult = DialogResult.No;
                dialog.Controls.AddRange(new Control[] { question, accept, deny });
                // Escape selects deny. Closing with the title-bar X gives Cancel, which is also
                // not Yes and so also refuses.
                dialog.CancelButton = deny;
                // Enter egallab olmasin: diqqat "Rad etish"da turadi
                dialog.Shown += delegate { deny.Focus(); };
                answer = dialog.ShowDialog(this) == DialogResult.Yes;
            }
        });
        return answer;
    }

    public int AskOwner(string name)
    {
        if (autoAccept)
        {
            return UntilClosed;
        }
        // Stays Deny if OnUi does not run the dialog, for example on a disposed form.
        int answer = Deny;
        OnUi(delegate
        {
            TopMost = true;
            Activate();
            using (Form dialog = new Form())
            {
                dialog.Text = "MasofaX: ruxsat so'ralmoqda";
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.MinimizeBox = dialog.MaximizeBox = false;
                dialog.TopMost = true;
                dialog.ClientSize = new Size(470, 170);
                dialog.Font = new Font("Segoe UI", 10F);
                Label question = new Label();
                question.Text = name + " kompyuteringizni boshqarmoqchi: ekraningizni ko'radi, "
                    + "sichqoncha va klaviaturangiz unga ochiladi.";
                question.Bounds = new Rectangle(16, 14, 438, 70);
                Button always = new Button();
                always.Text = "Dastur yopilguncha";
                always.Bounds = new Rectangle(16, 104, 160, 44);
                always.DialogResult = DialogResult.Yes;
                Button once = new Button();
                once.Text = "Faqat hozir";
                once.Bounds = new Rectangle(186, 104, 130, 44);
                once.DialogResult = DialogResult.OK;
                Button deny = new Button();
                deny.Text = "Rad etish";
                deny.Bounds = new Rectangle(326, 104, 128, 44);
                deny.DialogResult = DialogResult.No;
                dialog.Controls.AddRange(new Control[] { question, always, once, deny });
                dialog.CancelButton = deny;
                // Enter egallab ketmasin: diqqat "Rad etish"da turadi
                dialog.Shown += delegate { deny.Focus(); };
                DialogResult result = dialog.ShowDialog(this);
                // The X button gives Cancel, which falls through to Deny just as the deny button
                // does.
                answer = result == DialogResult.Yes ? UntilClosed : result == DialogResult.OK ? Once : Deny;
            }
            // Drops TopMost after the answer; ShowActive sets it again if control starts.
            TopMost = false;
        });
        return answer;
    }

    // Fonli iplardan UI'ga chaqiruv; yopilgan oynada hech narsa qilinmaydi
    private void OnUi(MethodInvoker action)
    {
        // A disposed form ignores the call. A live form with no handle yet runs the action inline,
        // because Invoke needs a handle.
        if (IsDisposed || !IsHandleCreated)
        {
            if (!IsDisposed && !IsHandleCreated)
            {
                action();
            }
            return;
        }
        // Invoke blocks until the UI thread has run the action. Exceptions raised because the form
        // was disposed or lost its handle meanwhile are swallowed, so late callbacks do nothing.
        if (InvokeRequired)
        {
            try
            {
                Invoke(action);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
        else
        {
            action();
        }
    }
}
