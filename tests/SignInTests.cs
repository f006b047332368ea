/*
 * Seeds a dealer or employee row with a fresh code, email, mobile and country, then signs in
 * through the service. The generated password is recovered from the mail files under .run/mail/new
 * and from the JSON lines of .run/sms.log. Kind holds everything that differs between the two, so
 * each theory runs once per kind.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

// Dealers and employees sign in alike, each through their own operations and procedures.
public class SignInTests
{
    /// <summary>
    /// Table also names the id column (&lt;Table&gt;_code) and the lock table (&lt;Table&gt;_otp)
    /// used below. NotFound must equal the service's reply exactly.
    /// </summary>
    public record Kind(string Table, string IdField, string Authenticate, string Resend, string Validate, string NotFound);

    static readonly Dictionary<string, Kind> Kinds = new()
    {
        ["dealer"] = new("dealer", "Workshopid", "AuthenticateDealer", "ForgetPassword", "ValidateDealerPassword", "Dealer deatails not found"),
        ["employee"] = new("employee", "Employeeid", "AuthenticateEmployee", "GetPasswordEmployee", "ValidatePasswordEmployee", "Employee deatails not found"),
    };

    static (string Id, string Email, string Mobile) Seed(Kind kind, string country)
    {
        // The mobile is 98 plus eight digits, for example 9812345678, and texts are expected at 91
        // followed by it, giving 919812345678.
        string id = Service.NewId("S"), email = id + "@example.com", mobile = "98" + Random.Shared.NextInt64(10_000_000, 99_999_999);
        Service.Sql("lornerex", $"INSERT INTO {kind.Table} ({kind.Table}_code, email, mobile, country) VALUES (@p0, @p1, @p2, @p3)", id, email, mobile, country);
        return (id, email, mobile);
    }

    /// <summary>
    /// Yields one entry per mail to that address, so its Count is the number of mails sent.
    /// </summary>
    static List<string> MailedPasswords(string email) =>
        Directory.GetFiles(Path.Combine(Service.Run, "mail", "new")).Select(File.ReadAllText)
            .Where(mail => mail.Contains("\nTo: " + email + "\n"))
            .Select(mail => Regex.Match(mail, "login is < (\\w+)>").Groups[1].Value).ToList();

    static List<string> TextedMessages(string mobile) =>
        File.ReadAllLines(Path.Combine(Service.Run, "sms.log")).Select(line => JsonDocument.Parse(line).RootElement)
            .Where(sms => sms.GetProperty("numbers").GetString() == "91" + mobile)
            .Select(sms => WebUtility.UrlDecode(sms.GetProperty("message").GetString()!)).ToList();

    [Theory, InlineData("dealer"), InlineData("employee")]
    public void FirstSignInSendsAPasswordThatValidates(string name)
    {
        var kind = Kinds[name];
        var (id, email, mobile) = Seed(kind, "India");

        Assert.Equal("success", Service.CallAs(kind.Authenticate, kind.IdField, id));
        var password = Assert.Single(MailedPasswords(email));
        // The one SMS carries the same password as the mail.
        Assert.Contains("for your VCI Installer is " + password + " ", Assert.Single(TextedMessages(mobile)));
        Assert.Equal("success", Service.CallAs(kind.Validate, kind.IdField, id, ("Password", password)));
        Assert.Equal("fail", Service.CallAs(kind.Validate, kind.IdField, id, ("Password", password + "X")));
        Assert.Equal("Already authenticated.Use the password to login", Service.CallAs(kind.Authenticate, kind.IdField, id));
    }

    [Theory, InlineData("dealer"), InlineData("employee")]
    public void UnknownUserIsNotFound(string name)
    {
        var kind = Kinds[name];
        var id = Service.NewId("S");
        Assert.Equal(kind.NotFound, Service.CallAs(kind.Authenticate, kind.IdField, id));
    }

    [Theory, InlineData("dealer"), InlineData("employee")]
    public void ResendsLockAfterFiveUntilTheTimeOutHasPassed(string name)
    {
        var kind = Kinds[name];
        var (id, email, _) = Seed(kind, "Germany");
        Assert.Equal("success", Service.CallAs(kind.Authenticate, kind.IdField, id));
        var password = MailedPasswords(email)[0];

        for (int send = 1; send <= 5; send++) Assert.Equal("success", Service.CallAs(kind.Resend, kind.IdField, id));
        // The first mail plus five resends make six mails, all with the same password, so a resend
        // repeats the password rather than making a new one.
        Assert.Equal(Enumerable.Repeat(password, 6), MailedPasswords(email));
        Assert.Equal("otp_lock ", Service.CallAs(kind.Resend, kind.IdField, id));
        // The sixth resend is answered "otp_lock " with a trailing space and the seventh with
        // "otp_lock,30", and neither sends a mail.
        Assert.Equal("otp_lock,30", Service.CallAs(kind.Resend, kind.IdField, id));

        // 31 minutes pass.
        Service.Sql("lornerex", $"UPDATE {kind.Table}_otp SET lock_time = lock_time - INTERVAL 31 MINUTE WHERE {kind.Table}_code = @p0", id);
        // Once lock_time is 31 minutes back, resending works again and sends the seventh mail.
        Assert.Equal("success", Service.CallAs(kind.Resend, kind.IdField, id));
        Assert.Equal(7, MailedPasswords(email).Count);
    }
}
