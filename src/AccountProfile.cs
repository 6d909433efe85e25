/*
 * Mutable account record, saved as JSON by AccountStore and passed between the form and
 * AccountApi; every string starts empty.
 */
namespace RenneVik.Desktop;

internal sealed class AccountProfile
{
    public string DeviceCode { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Gmail { get; set; } = "";
    public bool SubscriptionActive { get; set; }
    public string SubscriptionEndsAt { get; set; } = "";
    public string Fingerprint { get; set; } = "";
}
