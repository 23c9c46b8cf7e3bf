/*
 * Runs mail flows end to end through the desktop windows against MailServerStub. Accounts are
 * created with NewAccount and logged in with LogIn. The tests read the mails the server records in
 * MailServerStub.Mails to follow their links. Covered are the send window's checks and
 * invitations, delivery of a message and attachment to another account that opens only once, and a
 * secure link passed at start.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Altalix.Core;
using Altalix.Core.Storage;
using Altalix.Desktop;
using Xunit;
using static Altalix.Tests.TestApp;

namespace Altalix.Tests;

public class MailTests
{
    [AvaloniaFact]
    public async Task Send_checks_its_fields_and_attachment_and_invites_an_unregistered_recipient()
    {
        var dashboard = await LogIn(await NewAccount());
        dashboard.Click("SendButton");
        var send = Open<SendWindow>();

        // This clicks Send and waits for the given status, so each step checks the first field
        // still missing: recipient, then subject, then body or attachment.
        async Task Expect(string status)
        {
            send.Click("SendButton");
            await Until(() => send.Status() == status, status);
        }
        await Expect("Recipient email is required.");
        send.Type("ToEmailBox", "nobody@example.test");
        await Expect("Subject is required.");
        send.Type("SubjectBox", "Hello");
        await Expect("Message and attachment are both empty.");

        var big = Path.Combine(Temp, "big.bin");
        using (var file = File.Create(big))
            file.SetLength(25 * 1024 * 1024 + 1);
        PickedFiles.Next = big;
        send.Click("BrowseButton");
        await Until(() => send.Status().StartsWith("Attachment is too large"), "the size limit");
        Assert.Equal("", send.Control<TextBox>("AttachmentPathBox").Text);

        var eicar = Path.Combine(Temp, "eicar.txt");
        File.WriteAllText(eicar, "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
        PickedFiles.Next = eicar;
        send.Click("BrowseButton");
        // Browse accepts the file and reports only its name.
        await Until(() => send.Status() == "Attachment selected: eicar.txt", "the attachment");
        Assert.Equal(eicar, send.Control<TextBox>("AttachmentPathBox").Text);
        File.WriteAllText(eicar, "changed after Browse");
        // The file no longer holds the signature, yet Send still blocks it. The verdict therefore
        // rests on what Browse read, not on the file at Send time.
        await Expect("Attachment blocked: eicar.txt holds the EICAR test signature.");

        send.Click("ClearAttachmentButton");
        Assert.Equal("", send.Control<TextBox>("AttachmentPathBox").Text);
        // Clearing the attachment brings back the empty-message check.
        await Expect("Message and attachment are both empty.");

        send.Type("BodyBox", "Hi");
        send.Click("SendButton");
        // An unregistered recipient gets a Yes/No question, and answering No cancels without
        // recording any mail to that address.
        Assert.StartsWith("This email address is not registered in Altalix.", await Answer("No"));
        await Until(() => send.Status() == "Secure send cancelled. Recipient is not registered in Altalix.", "the cancel");
        Assert.DoesNotContain(MailServerStub.Mails, m => m.To == "nobody@example.test");

        send.Click("SendButton");
        await Answer("Yes");
        await Until(() => send.Status() == "Invitation email sent successfully.", "the invitation");
        // Answering Yes sends an invitation that quotes the subject, and nothing is added to the
        // sent history.
        Assert.Contains("\"Hello\"", LastMailTo("nobody@example.test").Text);
        Assert.Empty(SentStore.Load());
        send.Close();
    }

    [AvaloniaFact]
    public async Task A_message_sent_to_another_account_opens_decrypted_with_its_attachment_once()
    {
        var bob = await NewAccount();
        // Bob logs in before Alice sends. Alice's dashboard is the one used to compose.
        await LogIn(bob);
        var alice = await NewAccount();
        var aliceDashboard = await LogIn(alice);

        var attachment = Path.Combine(Temp, "report.bin");
        // These are 5000 bytes of i*7 wrapped to a byte, e.g. i = 37 gives 259, which becomes 3.
        var bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(attachment, bytes);
        await Compose.Send(aliceDashboard, bob + "@example.test", "Quarterly", "Numbers inside.", attachment);

        var sent = Assert.Single(SentStore.Load());
        // The sent history keeps the plain fields and the sender's original attachment path.
        Assert.Equal((bob + "@example.test", "Quarterly", "Numbers inside.", attachment),
            (sent.ToEmail, sent.Subject, sent.Body, sent.AttachmentFilePath));
        var mail = LastMailTo(bob + "@example.test");
        // The mail to Bob does not contain the body in plain text.
        Assert.DoesNotContain("Numbers inside.", mail.Text);

        var bobDashboard = await LogIn(bob);
        bobDashboard.Click("OpenTokenButton");
        var open = Open<OpenTokenWindow>();
        // The first http link in the mail is pasted as the token.
        open.Type("TokenBox", LinkIn(mail, "http"));
        open.Click("OpenButton");
        await Until(() => !open.IsVisible, "the message to open");

        var item = Assert.Single(WalletStore.Load());
        Assert.Equal((alice, alice + "@example.test", "Quarterly"), (item.FromUser, item.FromEmail, item.SubjectHint));
        Assert.StartsWith("Numbers inside.", item.Body);
        Assert.StartsWith(WalletStore.UserAttachmentRoot, item.AttachmentFilePath);
        // The attachment is saved under Bob's attachment root with identical bytes.
        Assert.Equal(bytes, File.ReadAllBytes(item.AttachmentFilePath!));
        Assert.Equal(1, bobDashboard.Control<ListBox>("InboxList").ItemCount);

        bobDashboard.Click("OpenTokenButton");
        open = Open<OpenTokenWindow>();
        // This time only the part after "/e/" is pasted. The token was already used, so it is
        // refused.
        open.Type("TokenBox", LinkIn(mail, "http").Split("/e/")[1]);
        open.Click("OpenButton");
        await Until(() => open.Status() == "Token not valid or expired.", "the used token");
        open.Close();
    }

    [AvaloniaFact]
    public async Task A_secure_link_given_at_start_opens_once_the_dashboard_is_up()
    {
        var bob = await NewAccount();
        await LogIn(bob);
        await Compose.Send(await LogIn(await NewAccount()), bob + "@example.test", "Link", "Opened at start.");

        Lifetime.Args = new[] { LinkIn(LastMailTo(bob + "@example.test"), "altalix://") };
        try
        {
            var dashboard = await LogIn(bob);
            await Until(() => dashboard.Control<ListBox>("InboxList").ItemCount == 1, "the message in the list");
        }
        finally
        {
            // The arguments are cleared even on failure, so later logins don't open the link
            // again.
            Lifetime.Args = null;
        }
        Assert.Equal("Opened at start.", Assert.Single(WalletStore.Load()).Body);
    }
}
