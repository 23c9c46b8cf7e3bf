// Stand-in for the Altalix mail server (AppState.BaseUrl), which can't be had here. It serves the
// paths that Altalix.Core.Api.ApiClient calls, keeps its state in memory, and "mails" by printing
// each mail to standard output and adding it to MailServerStub.Mails. Billing answers unpaid:
// only POST /test/mark-paid, which the program never calls, marks an account paid.
// Start: dotnet run --project stubs/MailServerStub -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text;

MailServerStub.Build(args).Run();

public record Mail(string To, string Subject, string Text);

public static class MailServerStub
{
    private class Account
    {
        public string Username = "";
        public string Email = "";
        public byte[] Salt = Array.Empty<byte>();
        public byte[] Hash = Array.Empty<byte>();
        public bool Verified;
        public bool Paid;
        public string? PublicKeyB64;
    }

    private record Message(string Ciphertext, string Iv, string KemCiphertext, string DeleteSecret, string SenderUser,
        string SenderEmail);

    public record Credentials(string? Username, string? Email, string? Password);
    public record KeyBody(string? PublicKeyB64);
    public record InviteBody(string? ToEmail, string? Subject);
    public record SendBody(string? ToEmail, string? Subject, string? CipherB64, string? IvB64, string? KemCipherB64,
        string? AttachmentScanToken, bool HasAttachment);
    public record ConsumeBody(string? DeleteSecret);

    private const string EicarMark = "EICAR-STANDARD-ANTIVIRUS-TEST-FILE";

    private static readonly object Gate = new();
    private static readonly List<Account> Accounts = new();
    private static readonly Dictionary<string, Account> Sessions = new();
    private static readonly Dictionary<string, Account> VerifyTokens = new();
    private static readonly Dictionary<string, Account> ResetTokens = new();
    private static readonly Dictionary<string, Account> Checkouts = new();
    private static readonly Dictionary<string, Account> ScanTokens = new();
    private static readonly Dictionary<string, Message> Messages = new();

    public static readonly List<Mail> Mails = new();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        // Room for a 25 MB attachment after base64 and encryption.
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 100 * 1024 * 1024);
        var app = builder.Build();

        app.MapPost("/api/register", (Credentials body, HttpRequest req) =>
        {
            var username = body.Username?.Trim() ?? "";
            var email = body.Email?.Trim() ?? "";
            if (username == "" || email == "" || string.IsNullOrEmpty(body.Password))
                return Error(400, "Username, email and password are required.");

            lock (Gate)
            {
                if (ByUsername(username) != null)
                    return Error(409, "Username is already taken.");
                if (ByEmail(email) != null)
                    return Error(409, "Email is already registered.");

                var account = new Account { Username = username, Email = email };
                SetPassword(account, body.Password);
                Accounts.Add(account);

                var token = NewToken();
                VerifyTokens[token] = account;
                SendMail(email, "Verify your Altalix account", $"Follow this link to verify your account:\n{Root(req)}/verify/{token}");
            }
            return Results.Json(new { ok = true });
        });

        app.MapGet("/verify/{token}", (string token) =>
        {
            lock (Gate)
            {
                if (!VerifyTokens.Remove(token, out var account))
                    return Page(404, "This verification link is not valid.");
                account.Verified = true;
                return Page(200, $"The account {account.Username} is verified. You can log in now.");
            }
        });

        app.MapPost("/api/login", (Credentials body) =>
        {
            lock (Gate)
            {
                var account = ByUsername(body.Username);
                if (account == null || !CryptographicOperations.FixedTimeEquals(account.Hash, HashPassword(body.Password ?? "", account.Salt)))
                    return Error(401, "Invalid username or password.");

                var token = NewToken();
                Sessions[token] = account;
                return Results.Json(new { token, username = account.Username, email = account.Email });
            }
        });

        app.MapPost("/api/logout", (HttpRequest req) => WithSession(req, _ =>
        {
            Sessions.Remove(BearerToken(req));
            return Results.Json(new { ok = true });
        }));

        app.MapGet("/api/billing/status", (HttpRequest req) => WithSession(req, account =>
            Results.Json(new { isVerified = account.Verified, isActive = account.Paid })));

        app.MapPost("/api/billing/checkout", (Credentials body, HttpRequest req) =>
        {
            lock (Gate)
            {
                var account = ByUsername(body.Username);
                if (account == null || account != ByEmail(body.Email))
                    return Error(404, "No account matches this username and email.");

                var id = NewToken();
                Checkouts[id] = account;
                return Results.Json(new { url = $"{Root(req)}/checkout/{id}" });
            }
        });

        app.MapGet("/checkout/{id}", (string id) =>
        {
            lock (Gate)
            {
                return Checkouts.TryGetValue(id, out var account)
                    ? Page(200, $"Checkout for {account.Username}: payment is not available on this stand-in server, and nothing was changed.")
                    : Page(404, "This checkout session is not known.");
            }
        });

        app.MapPost("/api/forgot-password", (Credentials body, HttpRequest req) =>
        {
            lock (Gate)
            {
                var account = ByEmail(body.Email);
                if (account == null)
                    return Error(404, "No account is registered with this email.");

                var token = NewToken();
                ResetTokens[token] = account;
                SendMail(account.Email, "Reset your Altalix password", $"Follow this link to choose a new password:\n{Root(req)}/reset/{token}");
            }
            return Results.Json(new { ok = true });
        });

        app.MapGet("/reset/{token}", (string token) =>
        {
            lock (Gate)
            {
                return ResetTokens.ContainsKey(token)
                    ? Results.Content($"<form method=\"post\">New password: <input type=\"password\" name=\"password\"> <button>Reset</button></form>", "text/html")
                    : Page(404, "This reset link is not valid.");
            }
        });

        app.MapPost("/reset/{token}", async (string token, HttpRequest req) =>
        {
            var password = (await req.ReadFormAsync())["password"].ToString();
            lock (Gate)
            {
                if (!ResetTokens.TryGetValue(token, out var account))
                    return Page(404, "This reset link is not valid.");
                if (password.Length < 6)
                    return Page(400, "The password must be at least 6 characters long.");

                ResetTokens.Remove(token);
                SetPassword(account, password);
                return Page(200, "Your password was changed. You can log in now.");
            }
        });

        app.MapPost("/api/keys", (KeyBody body, HttpRequest req) => WithSession(req, account =>
        {
            try
            {
                if (Convert.FromBase64String(body.PublicKeyB64 ?? "").Length != 1184)
                    return Error(400, "An ML-KEM-768 public key must be 1184 bytes.");
            }
            catch (FormatException)
            {
                return Error(400, "The public key is not valid base64.");
            }

            account.PublicKeyB64 = body.PublicKeyB64;
            return Results.Json(new { ok = true });
        }));

        app.MapGet("/api/keys", (string? email, HttpRequest req) => WithSession(req, _ =>
        {
            var owner = ByEmail(email);
            return owner?.PublicKeyB64 == null
                ? Error(404, "No key found for this email.")
                : Results.Json(new { email = owner.Email, publicKeyB64 = owner.PublicKeyB64 });
        }));

        app.MapPost("/api/invite", (InviteBody body, HttpRequest req) => WithSession(req, account =>
        {
            if (string.IsNullOrWhiteSpace(body.ToEmail))
                return Error(400, "Recipient email is required.");

            SendMail(body.ToEmail.Trim(), "Invitation to Altalix",
                $"{account.Username} <{account.Email}> wants to send you a secure message: \"{body.Subject}\".\n" +
                $"Install Altalix, register this email address, and ask {account.Username} to resend it.");
            return Results.Json(new { ok = true });
        }));

        app.MapPost("/api/scan", async (HttpRequest req) =>
        {
            var file = req.HasFormContentType ? (await req.ReadFormAsync()).Files["file"] : null;
            using var content = new MemoryStream();
            if (file != null)
                await file.CopyToAsync(content);

            return WithSession(req, account =>
            {
                if (file == null)
                    return Error(400, "No file was uploaded.");
                if (Encoding.ASCII.GetString(content.ToArray()).Contains(EicarMark))
                    return Results.Json(new { ok = true, safe = false, message = $"Attachment blocked: {file.FileName} holds the EICAR test signature." });

                var scanToken = NewToken();
                ScanTokens[scanToken] = account;
                return Results.Json(new { ok = true, safe = true, scanToken, message = "Attachment is safe." });
            });
        });

        app.MapPost("/api/send", (SendBody body, HttpRequest req) => WithSession(req, account =>
        {
            var recipient = ByEmail(body.ToEmail);
            if (recipient == null)
                return Error(404, "Recipient is not registered.");
            if (string.IsNullOrWhiteSpace(body.CipherB64) || string.IsNullOrWhiteSpace(body.IvB64) || string.IsNullOrWhiteSpace(body.KemCipherB64))
                return Error(400, "Ciphertext, IV and KEM ciphertext are required.");
            if (body.HasAttachment &&
                !(body.AttachmentScanToken != null && ScanTokens.TryGetValue(body.AttachmentScanToken, out var scanner) && scanner == account))
                return Error(400, "Attachment scan failed: the attachment has no valid scan token.");

            if (body.AttachmentScanToken != null)
                ScanTokens.Remove(body.AttachmentScanToken);

            var token = NewToken();
            Messages[token] = new Message(body.CipherB64, body.IvB64, body.KemCipherB64, NewToken(), account.Username, account.Email);
            SendMail(recipient.Email, $"Secure message from {account.Username}: {body.Subject}",
                $"Open it in Altalix with this link:\n{Root(req)}/e/{token}\naltalix://open?token={token}");
            return Results.Json(new { ok = true });
        }));

        app.MapGet("/api/messages/{token}", (string token) =>
        {
            lock (Gate)
            {
                if (!Messages.TryGetValue(token, out var m))
                    return Results.Json(new { ok = false });

                return Results.Json(new
                {
                    ok = true,
                    ciphertext = m.Ciphertext,
                    iv = m.Iv,
                    kemCiphertext = m.KemCiphertext,
                    deleteSecret = m.DeleteSecret,
                    senderUser = m.SenderUser,
                    senderEmail = m.SenderEmail
                });
            }
        });

        app.MapPost("/api/messages/{token}/consume", (string token, ConsumeBody body) =>
        {
            lock (Gate)
            {
                if (!Messages.TryGetValue(token, out var m))
                    return Error(404, "Token not found.");
                if (m.DeleteSecret != body.DeleteSecret)
                    return Error(403, "The delete secret does not match.");

                Messages.Remove(token);
                return Results.Json(new { ok = true });
            }
        });

        // For tests and hand runs alone: the program never calls it.
        app.MapPost("/test/mark-paid", (Credentials body) =>
        {
            lock (Gate)
            {
                var account = ByUsername(body.Username);
                if (account == null)
                    return Error(404, "No such account.");

                account.Paid = true;
                return Results.Json(new { ok = true });
            }
        });

        return app;
    }

    private static IResult WithSession(HttpRequest req, Func<Account, IResult> handler)
    {
        lock (Gate)
        {
            return Sessions.TryGetValue(BearerToken(req), out var account)
                ? handler(account)
                : Error(401, "Not logged in.");
        }
    }

    private static string BearerToken(HttpRequest req)
    {
        var header = req.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") ? header.Substring(7) : "";
    }

    private static void SendMail(string to, string subject, string text)
    {
        Mails.Add(new Mail(to, subject, text));
        Console.WriteLine($"----- mail to {to}\nSubject: {subject}\n{text}\n-----");
    }

    private static void SetPassword(Account account, string password)
    {
        account.Salt = RandomNumberGenerator.GetBytes(16);
        account.Hash = HashPassword(password, account.Salt);
    }

    private static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private static Account? ByUsername(string? username) =>
        Accounts.FirstOrDefault(a => string.Equals(a.Username, username?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static Account? ByEmail(string? email) =>
        Accounts.FirstOrDefault(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static string Root(HttpRequest req) => $"{req.Scheme}://{req.Host}";

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private static IResult Page(int status, string text) =>
        Results.Content($"<html><body><p>{System.Net.WebUtility.HtmlEncode(text)}</p></body></html>", "text/html", statusCode: status);
}
