/*
 * Byte-backed enum naming five target kinds with fixed values 0–4.
 */
namespace WayhomeCoins.Features;

public enum WayhomeTargetKind : byte
{
    Home = 0,
    Altar = 1,
    Grave = 2,
    Tent = 3,
    Player = 4
}
