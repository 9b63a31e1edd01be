/*
 * Holds the service identifier and the single endpoint the messenger accepts.
 */
namespace Selsarex.Messenger;

public static class ServerProfile
{
    public const string ServiceId = "su.ixteren.selsarex.messenger";
    public static readonly Uri PlannedEndpoint = new("https://messenger.example/messenger/v1/");
    /// <summary>
    /// Every part must match exactly, with an empty query, user info and fragment.
    /// </summary>
    public static bool IsAllowedEndpoint(Uri endpoint) =>
        endpoint.Scheme == "https" && endpoint.Host == "messenger.example" && endpoint.Port == 443 &&
        endpoint.AbsolutePath == PlannedEndpoint.AbsolutePath && endpoint.Query == "" && endpoint.UserInfo == "" && endpoint.Fragment == "";
}
