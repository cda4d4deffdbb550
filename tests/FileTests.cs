using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class FileTests
{
    static string Base64(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }

    [Fact]
    public void ReceivesFilesFromTheHelper()
    {
        using (Session s = new Session())
        {
            string outbox = Directory.CreateDirectory(Path.Combine(s.Folder, "outbox")).FullName;
            string received = Path.Combine(s.Folder, "received");
            byte[] bytes = new byte[120000];
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(outbox, "data.bin"), bytes);
            File.WriteAllText(Path.Combine(outbox, "CON.txt"), "device");
            s.WaitFor("> code");
            s.Send("view QWxp v1");
            s.WaitFor("< granted");

            s.Send("send " + Path.Combine(outbox, "data.bin"));
            string id = s.WaitFor("< fdone").Split(' ')[2];
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(received, "data.bin")));
            Assert.Contains("FILE data.bin 120000", s.Log());
            Assert.Contains("< fok " + id, s.Printed());
            Assert.Contains("< fack " + id, s.Printed());

            s.Send("send " + Path.Combine(outbox, "data.bin"));
            s.WaitFor("< fdone", 2);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(received, "data (1).bin")));
            s.Send("send " + Path.Combine(outbox, "CON.txt"));
            s.WaitFor("< fdone", 3);
            Assert.Equal("device", File.ReadAllText(Path.Combine(received, "fayl_CON.txt")));

            // A chunk that goes past the announced size.
            s.Send("fb big1 3 " + Base64("big.txt"));
            s.WaitFor("< fok big1");
            s.Send("fc big1 " + Base64("more than three"));
            s.WaitFor("< fx big1");
            Assert.Empty(Directory.GetFiles(received, "big*"));

            // Without the screen no file is taken.
            s.Send("stop");
            s.Send("start QWxp v1");
            s.WaitFor("< granted", 2);
            s.Send("send " + Path.Combine(outbox, "data.bin"));
            s.WaitFor("< fno");
        }
    }

    [Fact]
    public void SendsAFileToTheHelper()
    {
        string outbox = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agent-outbox-" + Guid.NewGuid().ToString("N"))).FullName;
        string path = Path.Combine(outbox, "report.bin");
        byte[] bytes = new byte[200000];
        new Random(2).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        try
        {
            using (Session s = new Session("--send-file \"" + path + "\""))
            {
                s.WaitFor("> code");
                s.Send("view QWxp v1");
                string[] offer = s.WaitFor("< fb ").Split(' ');
                Assert.Equal(new[] { "200000", Base64("report.bin") }, offer.Skip(3));
                s.WaitForLog("SENT report.bin 200000");
                s.WaitFor("> fdone");
                // In the order of the first line of each kind: the chunks come only after fok.
                string[] exchange = s.Printed().Where(l => l.Contains(" " + offer[2])).Select(l => l.Split(' ')[1]).Distinct().ToArray();
                Assert.Equal(new[] { "fb", "fok", "fc", "fack", "fe", "fdone" }, exchange);
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(s.RelayFolder, "received", "report.bin")));
            }
        }
        finally
        {
            Directory.Delete(outbox, true);
        }
    }
}
