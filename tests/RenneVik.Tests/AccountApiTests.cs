/*
 * Tests AccountApi's verification, registration, licence refresh and checkout against the gateway
 * process that the Gateway fixture starts once for this class and points RENNEVIK_GATEWAY_URL at.
 * Registering needs a code from SendVerificationCode, so the helpers send one to a fresh Gmail
 * address and read the six digits from the "(test: NNNNNN)" ending of the returned message. Each
 * refusal is checked by the exact message of its InvalidOperationException.
 */
using System.Text.RegularExpressions;
using RenneVik.Desktop;
using Xunit;

namespace RenneVik.Tests;

public sealed class AccountApiTests : IClassFixture<Gateway>
{
    private readonly Gateway _gateway;

    public AccountApiTests(Gateway gateway) => _gateway = gateway;

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each call yields a new address and no
    /// two tests share a pending code.
    /// </summary>
    private static string NewGmail() => $"user{Guid.NewGuid():N}@gmail.com";

    private static string SendCode(string gmail)
    {
        var message = AccountApi.SendVerificationCode("Ana Lu", gmail, "win-test", true);
        // If the message has no such ending, the match fails and Groups[1].Value is an empty
        // string rather than an exception.
        return Regex.Match(message, @"\(test: (\d{6})\)").Groups[1].Value;
    }

    private static AccountProfile Registered()
    {
        var gmail = NewGmail();
        return AccountApi.Register("Ana Lu", gmail, "win-test", true, SendCode(gmail));
    }

    private static void Refused(string message, Action call) =>
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(call).Message);

    [Fact]
    public void SendVerificationCode_checks_input_then_shows_the_test_code()
    {
        Refused("Indiquez votre nom complet.", () => AccountApi.SendVerificationCode(" A ", "a@gmail.com", "win-test", true));
        Refused("Utilisez une adresse Gmail valide (@gmail.com).", () => AccountApi.SendVerificationCode("Ana Lu", "a@yahoo.com", "win-test", true));
        Refused("Acceptez la politique de confidentialité.", () => AccountApi.SendVerificationCode("Ana Lu", "a@gmail.com", "win-test", false));

        var message = AccountApi.SendVerificationCode("Ana Lu", "ana@gmail.com", "win-test", true);
        Assert.Matches(@"\(test: \d{6}\)$", message);
    }

    [Fact]
    public void Register_needs_the_code_just_sent_and_returns_the_profile()
    {
        var gmail = NewGmail();
        var code = SendCode(gmail);
        Refused("Entrez le code à 6 chiffres reçu par e-mail.", () => AccountApi.Register("Ana Lu", gmail, "win-test", true, "12345"));
        // The wrong code is picked to differ from the real one: if the sent code is 000000, 111111
        // is used instead, so the guess can never match by chance.
        Refused("Code de vérification incorrect.", () => AccountApi.Register("Ana Lu", gmail, "win-test", true, code == "000000" ? "111111" : "000000"));

        // The padded name and the upper-cased address with a leading space expect Register to hand
        // back a trimmed name and the lower-case address.
        var profile = AccountApi.Register("  Ana Lu ", " " + gmail.ToUpperInvariant(), "win-test", true, code);
        Assert.Equal(("Ana Lu", gmail, "win-test", false), (profile.FullName, profile.Gmail, profile.Fingerprint, profile.SubscriptionActive));
    }

    [Fact]
    public void RefreshLicense_needs_an_identity_and_keeps_the_subscription_inactive()
    {
        // A profile built with no fields set has no identity and must be refused before any
        // request succeeds.
        Refused("Compte non enregistré.", () => AccountApi.RefreshLicense(new AccountProfile()));

        var registered = Registered();
        var refreshed = AccountApi.RefreshLicense(registered);
        Assert.Equal(("Ana Lu", registered.Gmail, false), (refreshed.FullName, refreshed.Gmail, refreshed.SubscriptionActive));
    }

    [Fact]
    public void Checkout_gives_a_reference_whose_payment_stays_unpaid()
    {
        var profile = Registered();
        var (reference, url) = AccountApi.StartCheckout(profile);
        Assert.NotEmpty(reference);
        Assert.StartsWith(_gateway.BaseUrl + "/checkout?reference=", url);

        // While the payment is unpaid, PollPayment must return the very instance it was given, not
        // a copy.
        Assert.Same(profile, AccountApi.PollPayment(reference, profile));
        Assert.False(profile.SubscriptionActive);
    }

    [Fact]
    public void A_reply_that_is_not_json_is_refused()
    {
        // The fixture is shared by the whole class, so the URL is pointed at the checkout page
        // only for this call, and the finally block puts back the exact API address the fixture
        // set.
        Environment.SetEnvironmentVariable("RENNEVIK_GATEWAY_URL", _gateway.BaseUrl + "/checkout");
        try
        {
            Refused("Réponse serveur invalide. Vérifiez la connexion.", () => AccountApi.RefreshLicense(new AccountProfile { Gmail = "ana@gmail.com" }));
        }
        finally
        {
            Environment.SetEnvironmentVariable("RENNEVIK_GATEWAY_URL", _gateway.BaseUrl + "/api/gateway.php");
        }
    }
}
