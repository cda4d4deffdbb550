using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class AgentTests
{
    [Fact]
    public void HelloCarriesSecretPasswordAndTheLinkTag()
    {
        using (Session s = new Session())
        {
            string[] hello = s.WaitFor("< hello").Split(' ');
            Assert.Equal(4, hello.Length);
            Assert.Matches("^[0-9a-f]{64}$", hello[2]);
            Assert.Matches("^[ABCDEFGHJKMNPQRSTUVWXYZ23456789]{8}$", hello[3]);
            string code = s.WaitFor("> code").Split(' ')[2];
            s.WaitForLog("CODE " + code + " " + hello[3]);
        }
        string copy = Path.Combine(Path.GetTempPath(), "agent-link-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(Session.AgentExe, copy);
        File.AppendAllText(copy, "MXLINK1:0123456789ABCDEF0123456789abcdef");
        try
        {
            using (Session s = new Session("", copy))
            {
                string[] hello = s.WaitFor("< hello").Split(' ');
                Assert.Equal(6, hello.Length);
                Assert.Equal("0123456789abcdef0123456789abcdef", hello[4]);
                Assert.Equal(Environment.MachineName, Encoding.UTF8.GetString(Convert.FromBase64String(hello[5])));
            }
        }
        finally
        {
            File.Delete(copy);
        }
    }

    [Fact]
    public void ViewStreamsFramesAndStartDoesNot()
    {
        using (Session s = new Session())
        {
            s.WaitFor("> code");
            s.Send("view QWxp v1");
            // The agent runs at most two frames ahead, so the third comes only through the relay's acks.
            s.WaitFor("< frame", 3);
            List<string> got = s.Printed();
            int screens = got.FindIndex(l => Regex.IsMatch(l, "^< screens [1-9]$"));
            Assert.InRange(got.IndexOf("< granted"), 0, screens - 1);
            byte[] frame = File.ReadAllBytes(Path.Combine(s.RelayFolder, "frame.jpg"));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, frame.Take(2));
        }
        using (Session s = new Session())
        {
            s.WaitFor("> code");
            s.Send("start QWxp v1");
            s.WaitFor("< granted");
            Thread.Sleep(2500);
            Assert.DoesNotContain(s.Printed(), l => l.StartsWith("< frame") || l.StartsWith("< screens"));
        }
    }

    [Fact]
    public void InputIsAppliedOnlyWhileGranted()
    {
        using (Session s = new Session())
        {
            s.WaitFor("> code");
            s.Send("mm 1 2");
            s.Send("start QWxp v1");
            s.WaitFor("< granted");
            s.Send("mm 100 200");
            s.Send("kd 65");
            s.Send("stop");
            s.Send("mm 3 4");
            // Messages are handled in order, so once this code is noted, "mm 3 4" has been dropped.
            s.Send("code 111222333");
            string pin = s.WaitFor("< hello").Split(' ')[3];
            s.WaitForLog("CODE 111222333 " + pin);
            Assert.Equal(new[] { "ASK", "mm 100 200", "kd 65", "RELEASE", "CODE 111222333 " + pin }, s.Log().Skip(1));
        }
    }

    [Fact]
    public void SaysHelloAgainWithTheSameSecretWhenTheRelayDrops()
    {
        using (Session s = new Session())
        {
            string first = s.WaitFor("< hello");
            s.KillRelay();
            s.StartRelay();
            Assert.Equal(first, s.WaitFor("< hello", 2));
        }
    }
}
