/*
 * String keys for four named events: fetching targets, teleporting, and teleport success or
 * failure. All four share one prefix.
 */
namespace WayhomeCoins.Networking;

internal static class WayhomeEventKeys
{
    public const string GetTargets = "wayhome-coins-get-targets";
    public const string Teleport = "wayhome-coins-teleport";

    public const string TeleportSucceeded = "wayhome-coins-teleport-succeeded";
    public const string TeleportFailed = "wayhome-coins-teleport-failed";
}
