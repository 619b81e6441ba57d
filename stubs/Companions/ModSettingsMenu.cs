// Stand-in for the settings-menu companion mod's API: the registry of mods whose config files the
// menu shows, and the refresh the menu asks for.
using BepInEx.Configuration;
using System;
using System.Collections.Generic;

namespace ModSettingsMenu.Api;

public sealed class ModSettingsModOptions
{
    public string? Icon { get; set; }
    public string? Version { get; set; }
    public string? Author { get; set; }
    public string? Description { get; set; }
    public int? NexusModsId { get; set; }
    public string? ThunderstoreTeam { get; set; }
    public string? ThunderstoreModName { get; set; }
    public string? UpdateManifestUrl { get; set; }
    public int Order { get; set; }
}

public sealed record ModSettingsRegistration(string Guid, string Name, ConfigFile Config, ModSettingsModOptions Options);

public static class ModSettingsRegistry
{
    private static readonly Dictionary<string, ModSettingsRegistration> Registrations = new();

    public static event Action? RefreshRequested;

    public static void Register(string guid, string name, ConfigFile config, ModSettingsModOptions options)
        => Registrations[guid] = new ModSettingsRegistration(guid, name, config, options);

    public static bool TryGet(string guid, out ModSettingsRegistration? registration)
        => Registrations.TryGetValue(guid, out registration);

    public static bool Unregister(string guid) => Registrations.Remove(guid);

    /// <summary>
    /// Called when the menu opens, so mods can bring their registration up to date.
    /// </summary>
    public static void RequestRefresh() => RefreshRequested?.Invoke();
}
