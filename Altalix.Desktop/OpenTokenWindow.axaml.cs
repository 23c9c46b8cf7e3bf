/*
 * Opens a secure message from a token that the user pastes in or that is passed in at startup. It
 * extracts the bare token, fetches the encrypted payload from the API and decapsulates a key with
 * the locally stored Kyber secret key. It then derives an AES key, decrypts the envelope and adds
 * it to the local inbox, writing any attachment to disk, and only then asks the server to consume
 * the token. A startup token goes through the same click handler once the window has opened, and
 * any failure along the way is shown in the status text.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Newtonsoft.Json;
using Altalix.Core.Api;
using Altalix.Core.Security;
using Altalix.Core.Storage;

namespace Altalix.Desktop;

public partial class OpenTokenWindow : Window
{
    /// <summary>
    /// Invoked only after the message has been stored and the token consumed; it may be null.
    /// </summary>
    private readonly Action? _onDone;
    /// <summary>
    /// Applied in the Opened handler, not in the constructor, so the text box exists when it is
    /// filled.
    /// </summary>
    private readonly string? _prefilledToken;

    public OpenTokenWindow() : this(null, null)
    {
    }

    public OpenTokenWindow(Action? onDone, string? startupToken = null)
    {
        _onDone = onDone;
        _prefilledToken = startupToken;
        InitializeComponent();

        var openButton = this.FindControl<Button>("OpenButton");
        var backButton = this.FindControl<Button>("BackButton");

        // If a named control is missing, that button simply gets no handler.
        if (openButton != null) openButton.Click += Open_Click;
        if (backButton != null) backButton.Click += Back_Click;

        // Auto-fill once UI is actually ready
        this.Opened += OpenTokenWindow_Opened;
    }

    private void OpenTokenWindow_Opened(object? sender, EventArgs e)
    {
        // The text box must be filled before Open_Click runs, because Open_Click reads the token
        // from the box rather than from the field.
        if (!string.IsNullOrWhiteSpace(_prefilledToken))
        {
            var tokenBox = this.FindControl<TextBox>("TokenBox");
            if (tokenBox != null)
                tokenBox.Text = _prefilledToken;

            Open_Click(this, new RoutedEventArgs());
        }
    }

    private void Back_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private static string ExtractToken(string input)
    {
        input = (input ?? "").Trim();

        if (input.StartsWith("altalix://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var uri = new Uri(input);
                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                return query["token"] ?? "";
            }
            catch
            {
                return "";
            }
        }

        if (input.Contains("/e/", StringComparison.OrdinalIgnoreCase))
        {
            var idx = input.IndexOf("/e/", StringComparison.OrdinalIgnoreCase);
            var rest = input.Substring(idx + 3);
            // Cuts at the first '?', '#' or '/' after "/e/"; if nothing follows "/e/", the result
            // is "".
            var stop = rest.IndexOfAny(new[] { '?', '#', '/' });
            if (stop >= 0) rest = rest.Substring(0, stop);
            return rest;
        }

        return input;
    }

    /// <summary>
    /// Every exception, including failed dynamic casts on the response, is caught and its message
    /// is shown, so none escape this async void handler. The finally block re-enables the button on
    /// both success and failure.
    /// </summary>
    private async void Open_Click(object? sender, RoutedEventArgs e)
    {
        var openButton = this.FindControl<Button>("OpenButton");
        var statusText = this.FindControl<TextBlock>("StatusText");
        var tokenBox = this.FindControl<TextBox>("TokenBox");

        try
        {
            if (openButton != null)
                openButton.IsEnabled = false;

            if (statusText != null)
            {
                statusText.Foreground = Avalonia.Media.Brush.Parse("#1F4E79");
                statusText.Text = "Fetching and decrypting secure message...";
            }

            var input = tokenBox?.Text ?? "";
            var token = ExtractToken(input);
            if (string.IsNullOrWhiteSpace(token))
                throw new Exception("Token is empty.");

            var res = await ApiClient.FetchEmailToken(token);
            dynamic json = JsonConvert.DeserializeObject<dynamic>(res)!;
            if (!(bool)json.ok)
                throw new Exception("Token not valid or expired.");

            var ct = (string)json.ciphertext;
            var iv = (string)json.iv;
            var deleteSecret = (string)json.deleteSecret;
            var senderUser = (string)json.senderUser;
            // senderEmail is the only optional field; the others are cast directly and throw if
            // the cast fails.
            var senderEmail = json.senderEmail != null ? (string)json.senderEmail : "";
            var kemCiphertext = Convert.FromBase64String((string)json.kemCiphertext);

            byte[] kyberSk = KeyStore.LoadKyberSecretKey();
            // The decapsulated shared secret goes to HkdfSha256 with a null second argument, a
            // fixed UTF-8 label and length 32, and the result is the AES key for DecryptAesGcm.
            byte[] kyberSharedSecret = Kyber768.Decaps(kemCiphertext, kyberSk);
            byte[] aesKey = Kdf.HkdfSha256(kyberSharedSecret, null, System.Text.Encoding.UTF8.GetBytes("emailw-aes-key-v1"), 32);

            byte[] plainMailJson = Crypto.DecryptAesGcm(aesKey, ct, iv);

            var env = JsonConvert.DeserializeObject<PlainMailEnvelope>(System.Text.Encoding.UTF8.GetString(plainMailJson))
                      ?? throw new Exception("Decrypted envelope is invalid.");

            string bodyToStore = env.Body ?? "";
            // Property defaults mean that an omitted subject stays "", so the "(secure message)"
            // fallback applies only when the JSON holds an explicit null.
            string subjectToStore = env.Subject ?? "(secure message)";
            string? attachmentPath = null;
            string? attachmentName = null;

            // An attachment is saved only when both its name and its data are present; its local
            // path is appended to the stored body.
            if (!string.IsNullOrWhiteSpace(env.AttachmentFileName) && !string.IsNullOrWhiteSpace(env.AttachmentB64))
            {
                var fileBytes = Convert.FromBase64String(env.AttachmentB64);
                attachmentPath = SaveAttachmentToLocal(env.AttachmentFileName, fileBytes);
                attachmentName = env.AttachmentFileName;
                bodyToStore += "\n\n[Attachment saved locally]\n" + attachmentPath;
            }

            WalletStore.Add(new InboxItem
            {
                FromUser = senderUser,
                FromEmail = senderEmail,
                SubjectHint = subjectToStore,
                Body = bodyToStore,
                ReceivedAt = DateTime.Now,
                AttachmentFilePath = attachmentPath,
                AttachmentFileName = attachmentName
            });

            // The inbox item is already written at this point, so if this call fails the item
            // stays stored while the error is shown.
            await ApiClient.ConsumeToken(token, deleteSecret);

            if (statusText != null)
            {
                statusText.Foreground = Avalonia.Media.Brush.Parse("#1E6B34");
                statusText.Text = "Message decrypted and stored locally.";
            }

            _onDone?.Invoke();
            Close();
        }
        catch (Exception ex)
        {
            if (statusText != null)
            {
                statusText.Foreground = Avalonia.Media.Brush.Parse("#8B1E1E");
                statusText.Text = ex.Message;
            }
        }
        finally
        {
            if (openButton != null)
                openButton.IsEnabled = true;
        }
    }

    private static string SaveAttachmentToLocal(string fileName, byte[] fileBytes)
    {
        // A millisecond timestamp plus a hyphen-free GUID gives each attachment its own folder, so
        // files with the same name never overwrite one another.
        string folder = Path.Combine(
            WalletStore.UserAttachmentRoot,
            DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("n")
        );

        Directory.CreateDirectory(folder);

        string safeName = MakeSafeFileName(fileName);
        string fullPath = Path.Combine(folder, safeName);
        File.WriteAllBytes(fullPath, fileBytes);

        return fullPath;
    }

    private static string MakeSafeFileName(string fileName)
    {
        // Each invalid character becomes '_': on a platform where ':' is invalid, "a:b.txt"
        // becomes "a_b.txt". A blank result falls back to "attachment.bin".
        foreach (char c in Path.GetInvalidFileNameChars())
            fileName = fileName.Replace(c, '_');

        return string.IsNullOrWhiteSpace(fileName) ? "attachment.bin" : fileName;
    }

    /// <summary>
    /// The shape of the decrypted JSON; keys that are absent keep these defaults.
    /// </summary>
    private class PlainMailEnvelope
    {
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
        public string? AttachmentFileName { get; set; }
        public string? AttachmentB64 { get; set; }
    }
}
