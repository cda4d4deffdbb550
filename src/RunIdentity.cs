using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

static class RunIdentity
{
    /// <summary>
    /// 31 characters with I, L, O, 0 and 1 left out.
    /// </summary>
    const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    public static string NewSecret()
    {
        byte[] r = new byte[32];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(r);
        // 32 random bytes give 64 lowercase hex characters.
        return BitConverter.ToString(r).Replace("-", "").ToLowerInvariant();
    }

    // Fayl oxiridagi "MXLINK1:<heksadesimal>" teg bo'lsa, u kompyuter nomi bilan birga qaytariladi
    public static string LinkPart()
    {
        try
        {
            string path = Assembly.GetExecutingAssembly().Location;
            // The tail is the 8-character tag plus 32 hex characters, 40 bytes in all.
            byte[] tail = new byte["MXLINK1:".Length + 32];
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (fs.Length < tail.Length) return "";
                fs.Seek(-tail.Length, SeekOrigin.End);
                if (fs.Read(tail, 0, tail.Length) != tail.Length) return "";
            }
            string s = Encoding.ASCII.GetString(tail);
            if (!s.StartsWith("MXLINK1:")) return "";
            string hex = s.Substring("MXLINK1:".Length);
            foreach (char h in hex)
                if (!Uri.IsHexDigit(h)) return "";
            string mine = Environment.MachineName;
            if (mine.Length > 40) mine = mine.Substring(0, 40);
            // The leading space lets this be appended straight onto the hello line. It is empty
            // when there is no tag.
            return " " + hex.ToLowerInvariant() + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(mine));
        }
        catch (Exception) { return ""; }
    }

    public static string NewPassword()
    {
        StringBuilder sb = new StringBuilder();
        byte[] one = new byte[1];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
        {
            while (sb.Length < 8)
            {
                rng.GetBytes(one);
                // 248 is 8 × 31, so rejecting bytes 248 to 255 makes every character equally
                // likely.
                if (one[0] < 248) sb.Append(Alphabet[one[0] % Alphabet.Length]);
            }
        }
        return sb.ToString();
    }
}
