/*
 * Plain data classes for the client-server exchange: a target-list request, a response with coin
 * count, remaining cooldown and targets, a teleport request naming one target, and a result
 * carrying a message key.
 */
using System;
using WayhomeCoins.Features;

namespace WayhomeCoins.Networking;

public sealed class WayhomeTargetsRequest
{
}

public sealed class WayhomeTargetsResponse
{
    public int CoinCount;
    public float CooldownRemainingSeconds;
    public WayhomeTargetInfo[] Targets = [];
}

public sealed class WayhomeTargetInfo
{
    public WayhomeTargetKind Kind;
    public Guid TargetId;
    public string Name;
    public string Icon;
    /// <summary>
    /// A target costs one coin unless the sender sets another value.
    /// </summary>
    public int CoinCost = 1;
}

public sealed class WayhomeTeleportRequest
{
    public WayhomeTargetKind Kind;
    public Guid TargetId;
}

public sealed class WayhomeResultMessage
{
    public string MessageKey;
}
