/*
 * Sends real mail through Helper.Sendmail and UsersHelper.SendCode to the SMTP server of the run,
 * then inspects the maildir named by BACKEND_MAILDIR. Each test empties that maildir first and
 * then reads the messages in its new folder through Mail. That way one test's messages never count
 * for another.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Helper.Sendmail through both paths and the password-reset mail, to the SMTP server of the run (its maildir is BACKEND_MAILDIR)
/// </summary>
public class MailTests
{
    /// <summary>
    /// Mixes full-width and ASCII separators, a line break, an invalid entry and a duplicate
    /// differing only in case; Sendmail must reduce it to three recipients.
    /// </summary>
    private const string Messy = "a@example.com，b@example.com,not-an-address；A@EXAMPLE.com;\r\nc@example.com";

    private static readonly string MailDir = Environment.GetEnvironmentVariable("BACKEND_MAILDIR");

    private static void ClearMail()
    {
        // Deletes files in every subfolder but leaves the folders themselves.
        foreach (string file in Directory.GetFiles(MailDir, "*", SearchOption.AllDirectories))
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// Each delivered message: its headers, and its body decoded
    /// </summary>
    private static string[] Mail()
    {
        return Directory.GetFiles(Path.Combine(MailDir, "new")).Select(file =>
        {
            string text = File.ReadAllText(file);
            // Headers end at the first blank line; the split assumes LF line endings.
            int split = text.IndexOf("\n\n", StringComparison.Ordinal);
            string headers = text.Substring(0, split);
            string body = text.Substring(split + 2);
            if (headers.Contains("Content-Transfer-Encoding: base64"))
            {
                body = Encoding.UTF8.GetString(Convert.FromBase64String(body));
            }
            else if (headers.Contains("Content-Transfer-Encoding: quoted-printable"))
            {
                // Soft line breaks are removed first. Each run of =XX escapes is then decoded as
                // one UTF-8 byte sequence, so =C3=A9 becomes é rather than two separate
                // characters.
                body = Regex.Replace(body.Replace("=\n", ""), "(=[0-9A-F]{2})+", m => Encoding.UTF8.GetString(
                    Enumerable.Range(0, m.Value.Length / 3).Select(i => Convert.ToByte(m.Value.Substring(i * 3 + 1, 2), 16)).ToArray()));
            }
            return headers + "\n\n" + body;
        }).ToArray();
    }

    private static void AssertSentToTheCleanList(string subject)
    {
        // Single demands exactly one message, so all recipients must share one mail.
        string mail = Mail().Single();
        Assert.Contains("Subject: " + subject, mail);
        Assert.Matches("From: \"?Back end\"? <noreply@example.com>", mail);
        Assert.Contains("<p>Hello <b>there</b></p>", mail);
        Assert.Contains("text/html", mail);
        string recipients = Regex.Match(mail, "X-RcptTo: (.*)").Groups[1].Value;
        // X-RcptTo lists the envelope recipients, comma separated. They are sorted before
        // comparing so the order they were sent in does not matter.
        Assert.Equal(new[] { "a@example.com", "b@example.com", "c@example.com" }, recipients.Split(',').Select(r => r.Trim()).OrderBy(r => r));
    }

    [Fact]
    public void SendmailThroughDotNet()
    {
        ClearMail();
        WebHost.Request();
        Helper.Sendmail(Messy, "Through .NET", "<p>Hello <b>there</b></p>");
        AssertSentToTheCleanList("Through .NET");
    }

    [Fact]
    public void SendmailThroughJmail()
    {
        ClearMail();
        WebHost.Request();
        // A cache entry of 0 under the same key as the web.config setting makes Sendmail take the
        // JMail path. The finally removes it so later tests see the config value again even if
        // sending throws.
        Helper.InsertCache("isusenetsendmail", "0");
        try
        {
            Helper.Sendmail(Messy, "Through JMail", "<p>Hello <b>there</b></p>");
        }
        finally
        {
            Helper.Refresh2("isusenetsendmail");
        }
        AssertSentToTheCleanList("Through JMail");
    }

    [Fact]
    public void SendmailToNobodySendsNothing()
    {
        ClearMail();
        WebHost.Request();
        Helper.Sendmail("", "Nothing", "body");
        Assert.Empty(Mail());
    }

    [Fact]
    public void SendCodeMailsALinkWhoseCodeResetsThePassword()
    {
        ClearMail();
        WebHost.Request("forgot.aspx");
        string email = "reset" + Guid.NewGuid().ToString("N") + "@example.com";
        // A unique address keeps SendCode from finding a user left by earlier runs.
        int uid = UsersHelper.Register("reset_" + email, "old", "", "", "", "", email, "", "", "", "", "", "");
        WebHost.Request("forgot.aspx");
        Assert.True(UsersHelper.SendCode(email));
        string mail = Mail().Single();
        Assert.Contains(email, mail);
        Match link = Regex.Match(mail, "href=(http://127\\.0\\.0\\.1:8080/chagepwd\\.aspx\\?uid=(\\d+)&code=(\\d{6}))");
        Assert.True(link.Success, mail);
        Assert.Equal(uid.ToString(), link.Groups[2].Value);
        // The code in the link must match a stored users_getpwd row for this user.
        Assert.Equal(1, (int)DBHelper.Instance.ExeScalar("select count(*) from users_getpwd where uid=" + uid + " and display=" + link.Groups[3].Value, null));
        // Using the code sets the new password, and signing in with it returns the same user id.
        Assert.True(UsersHelper.GetPwd(uid, link.Groups[3].Value, "new"));
        Assert.Equal(uid, UsersHelper.Login("reset_" + email, "new"));
    }

    [Fact]
    public void SendCodeForAnUnknownOrBadAddressSendsNothing()
    {
        ClearMail();
        WebHost.Request("forgot.aspx");
        Assert.False(UsersHelper.SendCode("nobody" + Guid.NewGuid().ToString("N") + "@example.com"));
        Assert.False(UsersHelper.SendCode("no-at-sign"));
        Assert.Empty(Mail());
    }
}
