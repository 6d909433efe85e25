/*
 * Client for the account gateway. It checks sign-up input, then sends each request as a GET whose
 * query carries an action name and a base64url-encoded JSON body. It turns the JSON reply into a
 * message, a checkout reference and link, or an AccountProfile. Every public call goes through
 * CallGateway, which reads the reply with ReadJson, and each reply is checked by EnsureOk, which
 * throws the server's "error" text unless "ok" is a literal true. Validation and server-reported
 * failures surface as InvalidOperationException with a message meant for display. PollPayment
 * updates the profile it is given in place.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace RenneVik.Desktop;

internal static class AccountApi
{
    public const string BaseUrl = "https://rennevik.example";

    // RENNEVIK_GATEWAY_URL, when set, points the client at another gateway, such as a local stand-in.
    public static string GatewayUrl =>
        Environment.GetEnvironmentVariable("RENNEVIK_GATEWAY_URL") ?? "https://rennevik.example/api/gateway.php";

    public const string PrivacyUrl = "https://rennevik.example/privacy.php";

    public const string PriceLabel = "2,99 USD / mois";

    public static string SendVerificationCode(string fullName, string gmail, string fingerprint, bool acceptPrivacy)
    {
        var name = fullName.Trim();
        var mail = gmail.Trim().ToLowerInvariant();
        if (name.Length < 2)
            throw new InvalidOperationException("Indiquez votre nom complet.");
        if (!mail.EndsWith("@gmail.com", StringComparison.Ordinal) || !mail.Contains('@'))
            throw new InvalidOperationException("Utilisez une adresse Gmail valide (@gmail.com).");
        if (!acceptPrivacy)
            throw new InvalidOperationException("Acceptez la politique de confidentialité.");

        using var doc = CallGateway("send_code", new Dictionary<string, object?>
        {
            ["full_name"] = name,
            ["gmail"] = mail,
            ["accept_privacy"] = true,
            ["device_fingerprint"] = fingerprint,
        });
        var root = doc.RootElement;
        EnsureOk(root);
        // A missing message falls back to a default text, and a non-empty string debug_code in the
        // reply is appended in parentheses to the returned message.
        var message = root.TryGetProperty("message", out var msg) ? msg.GetString() ?? "Code envoyé." : "Code envoyé.";
        if (root.TryGetProperty("debug_code", out var dbg) && dbg.ValueKind == JsonValueKind.String)
        {
            var code = dbg.GetString();
            if (!string.IsNullOrWhiteSpace(code))
                message += $" (test: {code})";
        }
        return message;
    }

    /// <summary>
    /// Repeats the name, Gmail and privacy checks of SendVerificationCode and adds the code rule:
    /// exactly six digits after trimming. So " 123456 " passes, while "12345a" or "1234567" throws.
    /// ParseProfile turns the reply into the profile.
    /// </summary>
    public static AccountProfile Register(
        string fullName,
        string gmail,
        string fingerprint,
        bool acceptPrivacy,
        string verificationCode)
    {
        var name = fullName.Trim();
        var mail = gmail.Trim().ToLowerInvariant();
        var code = verificationCode.Trim();
        if (name.Length < 2)
            throw new InvalidOperationException("Indiquez votre nom complet.");
        if (!mail.EndsWith("@gmail.com", StringComparison.Ordinal) || !mail.Contains('@'))
            throw new InvalidOperationException("Utilisez une adresse Gmail valide (@gmail.com).");
        if (!acceptPrivacy)
            throw new InvalidOperationException("Acceptez la politique de confidentialité.");
        if (code.Length != 6 || !code.All(char.IsDigit))
            throw new InvalidOperationException("Entrez le code à 6 chiffres reçu par e-mail.");

        using var doc = CallGateway("register", new Dictionary<string, object?>
        {
            ["full_name"] = name,
            ["gmail"] = mail,
            ["accept_privacy"] = true,
            ["verification_code"] = code,
            ["device_fingerprint"] = fingerprint,
        });
        return ParseProfile(doc.RootElement, name, mail, fingerprint);
    }

    /// <summary>
    /// Needs a Gmail or a device code, and sends whichever are present along with the fingerprint.
    /// The current name and Gmail are fallbacks if the reply lacks them. A new profile is returned
    /// and current is left unchanged.
    /// </summary>
    public static AccountProfile RefreshLicense(AccountProfile current)
    {
        if (string.IsNullOrWhiteSpace(current.Gmail) && string.IsNullOrWhiteSpace(current.DeviceCode))
            throw new InvalidOperationException("Compte non enregistré.");

        var body = new Dictionary<string, object?> { ["device_fingerprint"] = current.Fingerprint };
        if (!string.IsNullOrWhiteSpace(current.Gmail))
            body["gmail"] = current.Gmail.Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(current.DeviceCode))
            body["device_code"] = current.DeviceCode;

        using var doc = CallGateway("license", body);
        return ParseProfile(doc.RootElement, current.FullName, current.Gmail, current.Fingerprint);
    }

    /// <summary>
    /// Sends the same identity fields as RefreshLicense plus fixed city and country values. A
    /// missing reference or checkout_url throws from GetProperty, while a JSON null in either
    /// becomes an empty string.
    /// </summary>
    public static (string Reference, string CheckoutUrl) StartCheckout(AccountProfile current)
    {
        if (string.IsNullOrWhiteSpace(current.Gmail) && string.IsNullOrWhiteSpace(current.DeviceCode))
            throw new InvalidOperationException("Compte non enregistré.");

        var body = new Dictionary<string, object?>
        {
            ["device_fingerprint"] = current.Fingerprint,
            ["city"] = "Kinshasa",
            ["country"] = "CD",
        };
        if (!string.IsNullOrWhiteSpace(current.Gmail))
            body["gmail"] = current.Gmail.Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(current.DeviceCode))
            body["device_code"] = current.DeviceCode;

        using var doc = CallGateway("subscribe", body);
        var root = doc.RootElement;
        EnsureOk(root);
        return (root.GetProperty("reference").GetString() ?? "", root.GetProperty("checkout_url").GetString() ?? "");
    }

    /// <summary>
    /// Updates only the two subscription fields of current and returns that same object. A reply
    /// without "subscription" throws, while a missing "active" reads as false.
    /// </summary>
    public static AccountProfile PollPayment(string reference, AccountProfile current)
    {
        using var doc = CallGateway("payment_status", new Dictionary<string, object?> { ["reference"] = reference });
        var root = doc.RootElement;
        EnsureOk(root);
        var sub = root.GetProperty("subscription");
        current.SubscriptionActive = sub.TryGetProperty("active", out var a) && a.GetBoolean();
        current.SubscriptionEndsAt = sub.TryGetProperty("ends_at", out var e) && e.ValueKind != JsonValueKind.Null
            ? e.GetString() ?? ""
            : "";
        // The text "null" is treated like a JSON null, so callers get an empty end date either
        // way.
        if (current.SubscriptionEndsAt == "null")
            current.SubscriptionEndsAt = "";
        return current;
    }

    /// <summary>
    /// After EnsureOk passes, "device" and "subscription" must both exist or GetProperty throws.
    /// The name and Gmail from the reply win over the fallbacks, and the fingerprint is always the
    /// caller's.
    /// </summary>
    private static AccountProfile ParseProfile(
        JsonElement root,
        string fallbackName,
        string fallbackGmail,
        string fingerprint)
    {
        EnsureOk(root);
        var device = root.GetProperty("device");
        var sub = root.GetProperty("subscription");
        var endsAt = sub.TryGetProperty("ends_at", out var ends) && ends.ValueKind != JsonValueKind.Null
            ? ends.GetString() ?? ""
            : "";
        if (endsAt == "null")
            endsAt = "";

        // DeviceCode is always empty here, so a profile built from a reply identifies itself to
        // later calls by Gmail alone.
        return new AccountProfile
        {
            DeviceCode = "",
            FullName = device.TryGetProperty("full_name", out var fn) ? fn.GetString() ?? fallbackName : fallbackName,
            Gmail = device.TryGetProperty("gmail", out var gm) ? gm.GetString() ?? fallbackGmail : fallbackGmail,
            SubscriptionActive = sub.TryGetProperty("active", out var act) && act.GetBoolean(),
            SubscriptionEndsAt = endsAt,
            Fingerprint = fingerprint,
        };
    }

    /// <summary>
    /// Only a JSON true passes, so "ok": 1, "ok": "true" or a missing field all throw. A missing or
    /// blank "error" becomes a generic server-error message.
    /// </summary>
    private static void EnsureOk(JsonElement root)
    {
        if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return;
        var error = root.TryGetProperty("error", out var err) ? err.GetString() : null;
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? "Erreur serveur." : error);
    }

    /// <summary>
    /// The body becomes base64url without padding, so a Base64 string such as "ab+/cd==" turns into
    /// "ab-_cd" before being escaped into the query string. The caller owns and disposes the
    /// returned JsonDocument.
    /// </summary>
    private static JsonDocument CallGateway(string action, Dictionary<string, object?> body)
    {
        var json = JsonSerializer.Serialize(body);
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

        var url = $"{GatewayUrl}?action={Uri.EscapeDataString(action)}&payload={Uri.EscapeDataString(payload)}";
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = "GET";
        // Both limits are 25 seconds. A timeout or connection failure gives a WebException with no
        // response, which the catch below does not take, so it propagates.
        request.Timeout = 25000;
        request.ReadWriteTimeout = 25000;
        request.Accept = "application/json";
        request.UserAgent = "RenneVik/1.0 (Windows; subscription-client)";
        request.Headers["X-RenneVik-Client"] = "windows";

        try
        {
            using var response = (HttpWebResponse)request.GetResponse();
            return ReadJson(response);
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse http)
        {
            // An HTTP error status still carries the gateway's JSON body, so it is read like a
            // success and the caller's EnsureOk reports the server's error text.
            using (http)
                return ReadJson(http);
        }
    }

    /// <summary>
    /// A missing stream reads as empty text. Empty text, or anything not starting with "{" after
    /// trimming, such as an HTML page or a JSON array, is rejected before parsing.
    /// </summary>
    private static JsonDocument ReadJson(HttpWebResponse response)
    {
        using var stream = response.GetResponseStream() ?? Stream.Null;
        using var reader = new StreamReader(stream);
        var raw = reader.ReadToEnd().Trim();
        if (!raw.StartsWith('{'))
            throw new InvalidOperationException("Réponse serveur invalide. Vérifiez la connexion.");
        return JsonDocument.Parse(raw);
    }
}
