/*
 * Checks that the app starts headless on the login window with its logo and icon, and that login
 * asks for the username before the password. It also runs the encryption scheme directly on the
 * core classes, with no windows: Kyber768 encapsulation, HKDF-SHA256 key derivation and AES-GCM.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Altalix.Core;
using Altalix.Core.Security;
using Altalix.Core.Storage;
using Altalix.Desktop;
using Xunit;

namespace Altalix.Tests;

public class StartAndCryptoTests
{
    [AvaloniaFact]
    public void App_starts_on_the_login_window_with_its_logo_and_icon()
    {
        var login = Assert.IsType<MainWindow>(TestApp.Lifetime.MainWindow);

        Assert.NotNull(login.Icon);
        Assert.NotNull(login.FindControl<TextBox>("UsernameBox"));
        Assert.NotNull(login.FindControl<TextBox>("PasswordBox"));
        login.Show();
        // The login window holds exactly one Image, and it has a source.
        Assert.NotNull(Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(login).OfType<Image>().Single().Source);
        login.Close();
    }

    [AvaloniaFact]
    public async Task Login_asks_for_the_username_and_then_the_password()
    {
        var login = new MainWindow();
        login.Show();

        login.Click("Login");
        Assert.Equal("Please enter your username.", await TestApp.Answer());

        login.Type("UsernameBox", "someone");
        login.Click("Login");
        // With a username but an empty password, the prompt moves on to the password.
        Assert.Equal("Please enter your password.", await TestApp.Answer());
        login.Close();
    }

    [AvaloniaFact]
    public void A_message_sealed_to_the_stored_public_key_opens_only_with_its_secret_key()
    {
        AppState.Email = "crypto@example.test";
        // ResetKeys gives the fixed address a fresh stored key pair.
        KeyStore.ResetKeys();
        var info = Encoding.UTF8.GetBytes("emailw-aes-key-v1");

        // Sender's side, as SendWindow joins the classes.
        var (kemCiphertext, senderSecret) = Kyber768.Encaps(KeyStore.LoadKyberPublicKey());
        // The 32-byte AES key is HKDF-SHA256 of the shared secret, with a null salt and this info
        // label. Both sides must use the same label.
        var (cipherB64, ivB64) = Crypto.EncryptAesGcm(Kdf.HkdfSha256(senderSecret, null, info, 32), Encoding.UTF8.GetBytes("hello"));

        // Recipient's side, as OpenTokenWindow joins them.
        var key = Kdf.HkdfSha256(Kyber768.Decaps(kemCiphertext, KeyStore.LoadKyberSecretKey()), null, info, 32);
        Assert.Equal("hello", Encoding.UTF8.GetString(Crypto.DecryptAesGcm(key, cipherB64, ivB64)));

        var (_, otherSecretKey) = Kyber768.Keypair();
        var wrongKey = Kdf.HkdfSha256(Kyber768.Decaps(kemCiphertext, otherSecretKey), null, info, 32);
        // Decapsulating with an unrelated secret key yields a different key, and decryption
        // throws.
        Assert.ThrowsAny<Exception>(() => Crypto.DecryptAesGcm(wrongKey, cipherB64, ivB64));

        var tampered = Convert.FromBase64String(cipherB64);
        tampered[0] ^= 1;
        // Flipping the lowest bit of the first ciphertext byte makes GCM authentication fail.
        Assert.ThrowsAny<Exception>(() => Crypto.DecryptAesGcm(key, Convert.ToBase64String(tampered), ivB64));
    }
}
