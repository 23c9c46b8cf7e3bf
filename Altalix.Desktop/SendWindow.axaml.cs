/*
 * Builds and sends an end-to-end encrypted message from a compose form. An attachment is chosen
 * with Browse and held in three fields until Send reads it or ResetAttachment clears it. Send
 * checks the inputs and has the API scan any attachment. It then fetches the recipient's
 * ML-KEM-768 public key, encapsulates a shared secret and derives an AES key with HKDF-SHA256. It
 * AES-GCM-encrypts a JSON envelope and posts it with the KEM ciphertext and scan token, then
 * records the message in SentStore. If the recipient has no key, the user can send an invitation
 * instead.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Newtonsoft.Json;
using Altalix.Core.Api;
using Altalix.Core.Security;
using Altalix.Core.Storage;

namespace Altalix.Desktop
{
    public partial class SendWindow : Window
    {
        /// <summary>
        /// Holds the whole file as read at Browse time, so Send, the scan and the envelope all use
        /// these bytes, not the file as it is on disk at send time.
        /// </summary>
        private byte[]? _attachmentBytes;
        private string? _attachmentFileName;
        private string? _attachmentFullPath;
        /// <summary>
        /// Equals 26,214,400 bytes; the user messages divide by 1,048,576 to show it as 25 MB.
        /// </summary>
        private const int MaxAttachmentBytes = 25 * 1024 * 1024;

        public SendWindow()
        {
            InitializeComponent();
        }

        private async void OnBrowseClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Select attachment",
                    AllowMultiple = false
                };

                var result = await dialog.ShowAsync(this);
                // A cancelled dialog gives a null array, so `result?.Length > 0` is false and the
                // path becomes null, which the next check turns into a silent return.
                var selectedPath = result?.Length > 0 ? result[0] : null;

                if (string.IsNullOrWhiteSpace(selectedPath))
                    return;

                var fileInfo = new FileInfo(selectedPath);
                if (!fileInfo.Exists)
                    throw new Exception("Selected file was not found.");

                // The size is checked from file metadata before reading. For example, a
                // 30,000,000-byte file is rejected and shown as 28.61 MB (30,000,000 / 1,048,576,
                // rounded to two places).
                if (fileInfo.Length > MaxAttachmentBytes)
                {
                    throw new Exception(
                        $"Attachment is too large for the current Altalix email format.\n\n" +
                        $"Maximum allowed size: {MaxAttachmentBytes / (1024 * 1024)} MB\n" +
                        $"Selected file size: {Math.Round(fileInfo.Length / 1024.0 / 1024.0, 2)} MB");
                }

                _attachmentBytes = File.ReadAllBytes(selectedPath);
                _attachmentFileName = Path.GetFileName(selectedPath);
                _attachmentFullPath = selectedPath;

                var attachmentPathBox = this.FindControl<TextBox>("AttachmentPathBox");
                if (attachmentPathBox != null)
                    attachmentPathBox.Text = selectedPath;

                SetStatus($"Attachment selected: {_attachmentFileName}", "#1E6B34");
            }
            catch (Exception ex)
            {
                // Any failure also drops a previously chosen attachment, so the fields and the
                // path box never point at a file that failed to load.
                ResetAttachment();
                SetStatus(ex.Message, "#8B1E1E");
            }
        }

        private void OnClearAttachmentClick(object? sender, RoutedEventArgs e)
        {
            ResetAttachment();
            SetStatus("Attachment cleared", "#333333");
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void OnSendClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Disables every button, Cancel included, until the finally block re-enables them,
                // so a second Send or a Browse cannot change the attachment fields mid-send.
                SetBusy(true);
                SetStatus("Preparing secure send...", "#1F4E79");

                var recipientEmail = this.FindControl<TextBox>("ToEmailBox")?.Text?.Trim() ?? "";
                var subjectText = this.FindControl<TextBox>("SubjectBox")?.Text?.Trim() ?? "";
                // The body is not trimmed, so it is encrypted exactly as typed; only recipient and
                // subject are trimmed.
                var messageText = this.FindControl<TextBox>("BodyBox")?.Text ?? "";

                if (string.IsNullOrWhiteSpace(recipientEmail))
                    throw new Exception("Recipient email is required.");

                if (string.IsNullOrWhiteSpace(subjectText))
                    throw new Exception("Subject is required.");

                // A whitespace-only body counts as empty, so a message needs either real text or
                // an attachment.
                if (string.IsNullOrWhiteSpace(messageText) && _attachmentBytes == null)
                    throw new Exception("Message and attachment are both empty.");

                if (_attachmentBytes != null && _attachmentBytes.Length > MaxAttachmentBytes)
                    throw new Exception($"Attachment exceeds the maximum allowed size of {MaxAttachmentBytes / (1024 * 1024)} MB.");

                string? scanToken = null;

                if (!string.IsNullOrWhiteSpace(_attachmentFullPath))
                {
                    SetStatus("Scanning attachment for malware and explicit content...", "#1F4E79");

                    // The scan checks the bytes loaded when Browse was clicked, the same bytes the
                    // envelope carries.
                    var scanResult = await ApiClient.ScanAttachmentAsync(_attachmentBytes!, _attachmentFileName!);

                    // All three conditions must hold; a scan that ran but returned no token still
                    // stops the send, because the token is forwarded with the payload.
                    if (!scanResult.Ok || !scanResult.Safe || string.IsNullOrWhiteSpace(scanResult.ScanToken))
                        throw new Exception(scanResult.Message ?? "Attachment scan failed.");

                    scanToken = scanResult.ScanToken;
                    SetStatus("Attachment passed security scan.", "#1E6B34");
                }

                SetStatus("Checking recipient Altalix account...", "#1F4E79");

                string pubB64;
                try
                {
                    var recipientKey = await ApiClient.GetKyberKeyByEmail(recipientEmail);
                    pubB64 = recipientKey.publicKeyB64;
                }
                catch (Exception ex) when (LooksLikeNoKeyFound(ex))
                {
                    var sendInvite = await AskYesNo(
                        "Recipient Not Registered",
                        "This email address is not registered in Altalix.\n\n" +
                        "Would you like to send an invitation email instead?\n\n" +
                        "The invitation will ask the recipient to install Altalix, register this email address, and request that you resend the secure message.");

                    if (sendInvite)
                    {
                        SetStatus("Sending invitation email...", "#1F4E79");
                        await ApiClient.SendInviteEmail(recipientEmail, subjectText);
                        SetStatus("Invitation email sent successfully.", "#1E6B34");
                        // Both branches return from inside the try, so the finally still
                        // re-enables the buttons and the window stays open for another attempt.
                        return;
                    }

                    SetStatus("Secure send cancelled. Recipient is not registered in Altalix.", "#8B1E1E");
                    return;
                }

                if (string.IsNullOrWhiteSpace(pubB64))
                    throw new Exception("Recipient public key is empty.");

                // Encaps returns a KEM ciphertext for the recipient and the shared secret that the
                // recipient recovers from it; only the ciphertext leaves this machine.
                var (ctBytes, sharedSecret) = Kyber768.Encaps(Convert.FromBase64String(pubB64));
                var ctB64 = Convert.ToBase64String(ctBytes);

                if (string.IsNullOrWhiteSpace(ctB64))
                    throw new Exception("KEM ciphertext generation failed.");

                // HKDF runs with no salt, the fixed info label and a 32-byte output, giving an
                // AES-256 key; the receiving side must use the same label and length to derive the
                // same key.
                var aesKey = Kdf.HkdfSha256(
                    sharedSecret,
                    null,
                    System.Text.Encoding.UTF8.GetBytes("emailw-aes-key-v1"),
                    32);

                // The subject is carried twice: encrypted inside this envelope and as a plain
                // field in the payload below.
                var plainObj = new PlainMailEnvelope
                {
                    Subject = subjectText,
                    Body = messageText,
                    AttachmentFileName = _attachmentFileName,
                    AttachmentB64 = _attachmentBytes != null ? Convert.ToBase64String(_attachmentBytes) : null
                };

                // Newtonsoft uses the property names as JSON keys and writes null for missing
                // attachment fields, so the reader must parse this exact shape.
                var plainJson = JsonConvert.SerializeObject(plainObj);
                var plainBytes = System.Text.Encoding.UTF8.GetBytes(plainJson);

                if (plainBytes.Length == 0)
                    throw new Exception("Plaintext envelope is empty.");

                SetStatus("Encrypting secure message...", "#1F4E79");

                var (ctAesB64, ivB64) = Crypto.EncryptAesGcm(aesKey, plainBytes);

                if (string.IsNullOrWhiteSpace(ctAesB64))
                    throw new Exception("Ciphertext generation failed.");

                if (string.IsNullOrWhiteSpace(ivB64))
                    throw new Exception("IV generation failed.");

                // The anonymous object is handed to the API as is; hasAttachment follows the
                // loaded bytes rather than the path.
                var payload = new
                {
                    toEmail = recipientEmail,
                    subject = subjectText,
                    cipherB64 = ctAesB64,
                    ivB64 = ivB64,
                    kemCipherB64 = ctB64,
                    encSuite = "ml-kem-768",
                    attachmentScanToken = scanToken,
                    hasAttachment = _attachmentBytes != null
                };

                SetStatus("Sending secure email...", "#1F4E79");
                await ApiClient.SendEmailPQ(payload);

                // Runs only if SendEmailPQ returned without throwing. The local record keeps the
                // plaintext body and the file path, not the attachment bytes.
                SentStore.Add(new SentItem
                {
                    ToEmail = recipientEmail,
                    Subject = subjectText,
                    Body = messageText,
                    SentAt = DateTime.Now,
                    AttachmentFilePath = _attachmentFullPath,
                    AttachmentFileName = _attachmentFileName
                });

                SetStatus("Secure message sent successfully.", "#1E6B34");
                // Keeps the success message visible for 1.2 seconds before the window closes.
                await Task.Delay(1200);
                Close();
            }
            catch (Exception ex)
            {
                SetStatus(CleanErrorMessage(ex), "#8B1E1E");
            }
            finally
            {
                // Runs on every exit path, including the invite returns and the error catch.
                SetBusy(false);
            }
        }

        private void ResetAttachment()
        {
            _attachmentBytes = null;
            _attachmentFileName = null;
            _attachmentFullPath = null;

            var attachmentPathBox = this.FindControl<TextBox>("AttachmentPathBox");
            if (attachmentPathBox != null)
                attachmentPathBox.Text = "";
        }

        /// <summary>
        /// Each lookup may return null when a control is absent, so every button is updated only if
        /// it was found.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            var sendButton = this.FindControl<Button>("SendButton");
            var browseButton = this.FindControl<Button>("BrowseButton");
            var clearButton = this.FindControl<Button>("ClearAttachmentButton");
            var cancelButton = this.FindControl<Button>("CancelButton");

            if (sendButton != null) sendButton.IsEnabled = !isBusy;
            if (browseButton != null) browseButton.IsEnabled = !isBusy;
            if (clearButton != null) clearButton.IsEnabled = !isBusy;
            if (cancelButton != null) cancelButton.IsEnabled = !isBusy;
        }

        private void SetStatus(string message, string hexColor)
        {
            var statusText = this.FindControl<TextBlock>("StatusText");
            if (statusText == null) return;

            statusText.Text = message;
            statusText.Foreground = Brush.Parse(hexColor);
        }

        /// <summary>
        /// Classifies by message text, case-insensitively. For example, "Request failed with 404"
        /// matches, and so does any other message containing those three digits.
        /// </summary>
        private static bool LooksLikeNoKeyFound(Exception ex)
        {
            var msg = ex.Message ?? "";
            return
                msg.IndexOf("No key found", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("Recipient has no PQ key", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("404", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Maps known messages to short text. "Attachment scan failed: timeout" becomes "Attachment
        /// scan failed.", while "Attachment blocked" messages pass through unchanged so their
        /// detail stays visible.
        /// </summary>
        private static string CleanErrorMessage(Exception ex)
        {
            var message = ex.Message ?? "Send failed.";

            if (message.IndexOf("No key found", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Recipient is not registered in Altalix.";

            if (message.IndexOf("Attachment blocked", StringComparison.OrdinalIgnoreCase) >= 0)
                return message;

            if (message.IndexOf("Attachment scan failed", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Attachment scan failed.";

            return message;
        }

        /// <summary>
        /// Returns false unless Yes is clicked; closing the dialog from its title bar leaves the
        /// default value.
        /// </summary>
        private async Task<bool> AskYesNo(string title, string message)
        {
            var result = false;

            var dialog = new Window
            {
                Width = 420,
                Height = 240,
                Title = title,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var yesButton = new Button
            {
                Content = "Yes",
                Width = 90
            };

            var noButton = new Button
            {
                Content = "No",
                Width = 90
            };

            // Both handlers write the captured local before closing, so the value is set by the
            // time ShowDialog completes.
            yesButton.Click += (_, __) =>
            {
                result = true;
                dialog.Close();
            };

            noButton.Click += (_, __) =>
            {
                result = false;
                dialog.Close();
            };

            dialog.Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        Text = message,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 12,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        Children = { yesButton, noButton }
                    }
                }
            };

            // Awaiting the modal dialog suspends OnSendClick until the user answers, which keeps
            // the send flow linear.
            await dialog.ShowDialog(this);
            return result;
        }

        /// <summary>
        /// Holds the plaintext that gets serialized and encrypted; the attachment travels inside it
        /// as Base64, so the server receives it only as ciphertext.
        /// </summary>
        private class PlainMailEnvelope
        {
            public string Subject { get; set; } = "";
            public string Body { get; set; } = "";
            public string? AttachmentFileName { get; set; }
            public string? AttachmentB64 { get; set; }
        }
    }
}
