/*
 * Lets the player spend coins to teleport to a home town or an altar, from a menu or by clicking
 * the map. The hotkey or ShowMenu fetches the target list from the server and builds a modal of
 * buttons. A map click first resolves the tile to a town core or an upgraded altar, then fetches
 * the same list and asks for confirmation. A confirmed choice plays a sound and sends a teleport
 * request, and the server's result comes back through the event-bus handlers as a silent chat
 * line. Static pending flags and the open-modal reference stop duplicate requests and windows, and
 * UpdateHotkeys, ShowMenu and TryOpenMapShortcut each first subscribe this assembly's handlers to
 * the current game.
 */
using System;
using System.Reflection;
using Candide;
using Candide.CandideUI;
using Candide.CandideUI.Components;
using Candide.CandideUI.Components.Buttons;
using Candide.CandideUI.Containers;
using Candide.CandideUI.Windows;
using Candide.GameModels;
using Candide.GameModels.Models.Constructions;
using Candide.Input.InputProviders.Native;
using Candide.Multiplayer.Chat;
using Candide.Multiplayer.Network;
using Candide.Sound;
using CandideCreator.Shared.Graphics;
using CandideServer.EventBus;
using CandideServer.MessageModels;
using CandideServer.Models;
using FontStashSharp.RichText;
using Shared.Data;
using Shared.Helpers;
using Shared.Models.Texts;
using WayhomeCoins.Configuration;
using WayhomeCoins.Networking;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace WayhomeCoins.Features;

internal static class WayhomeClient
{
    /// <summary>
    /// Game instance whose network event bus already holds this assembly's handlers. It is compared
    /// by reference, so a new game instance gets a fresh subscription.
    /// </summary>
    private static CandideEngine? _subscribedGame;
    /// <summary>
    /// The open targets modal, or null. Its Closed handler resets it, which lets ShowMenu open
    /// another.
    /// </summary>
    private static CandideModalWindow? _menuModal;
    /// <summary>
    /// Set from sending the targets request until its success or failure callback runs, so repeated
    /// hotkey presses cannot stack requests.
    /// </summary>
    private static bool _menuRequestPending;
    /// <summary>
    /// Same guard for the map shortcut's targets request, kept separate so the menu and the map do
    /// not block each other.
    /// </summary>
    private static bool _mapShortcutRequestPending;
    /// <summary>
    /// The list is wider than the button label width, which leaves room for the icon and padding.
    /// </summary>
    private const int TargetListWidth = 260;
    private const int TargetButtonLabelWidth = 220;

    public static void UpdateHotkeys()
    {
        EnsureNetworkEventsSubscribed();
        if (!CanUseHotkeys())
        {
            return;
        }

        // Keys.None means no hotkey is bound, so the press check is skipped entirely.
        if (ConfigManager.OpenMenuHotkey.Value != Keys.None && NativeInput.Pressed(ConfigManager.OpenMenuHotkey.Value))
        {
            ShowMenu();
        }
    }

    public static void ShowMenu()
    {
        EnsureNetworkEventsSubscribed();
        var desktop = UiInput.CandideUiSystem.Desktop;
        if (desktop == null || !ConfigManager.Active || !NetworkManager.ClientActive)
        {
            return;
        }

        // An open modal or a request still in flight makes further calls no-ops until the modal
        // closes or a callback clears the flag.
        if (_menuModal != null || _menuRequestPending)
        {
            return;
        }

        _menuRequestPending = true;
        // Both callbacks clear the pending flag before doing anything else, so either an answer or
        // a failure lets the next request through.
        NetworkManager.Get<WayhomeTargetsResponse>(WayhomeEventKeys.GetTargets, new WayhomeTargetsRequest(),
            response =>
            {
                _menuRequestPending = false;
                ShowTargetsModal(desktop, response);
            },
            3f,
            _ =>
            {
                _menuRequestPending = false;
                ShowError(Text("status.targets_failed"));
            },
            true);
    }

    /// <summary>
    /// Returns true whenever the tile holds a valid target, even if a request is already pending.
    /// Returns false only when the shortcut is off, the client is inactive, or the tile has no
    /// target.
    /// </summary>
    public static bool TryOpenMapShortcut(Vector2 tilePosition, CandideWindow mapWindow)
    {
        EnsureNetworkEventsSubscribed();
        if (mapWindow?.Desktop == null || !ConfigManager.Active || ConfigManager.MapShortcutEnabled?.Value != true || !NetworkManager.ClientActive)
        {
            return false;
        }

        if (!TryFindMapShortcutTarget(tilePosition, out var kind, out var targetId))
        {
            return false;
        }

        if (_mapShortcutRequestPending)
        {
            return true;
        }

        RequestMapShortcut(mapWindow, kind, targetId);
        return true;
    }

    [EventBus(WayhomeEventKeys.TeleportSucceeded, true)]
    public static void OnTeleportSucceeded(WayhomeResultMessage message)
    {
        // Falls back to a default key when the message or its key is null.
        ShowStatus(message?.MessageKey ?? "status.teleport.success");
    }

    [EventBus(WayhomeEventKeys.TeleportFailed, true)]
    public static void OnTeleportFailed(WayhomeResultMessage message)
    {
        ShowStatus(message?.MessageKey ?? "status.teleport.failed");
    }

    private static void ShowTargetsModal(CandideDesktop desktop, WayhomeTargetsResponse? response)
    {
        // The modal can already be open when the response arrives, in which case a second window
        // is not built.
        if (_menuModal != null)
        {
            return;
        }

        if (response == null)
        {
            ShowError(Text("status.targets_failed"));
            return;
        }

        _menuModal = CandideModalWindow.ShowCustomModal(desktop, true, (modal, panel) =>
        {
            panel.AddChild(new CandideTextLabel
            {
                Text = Text("ui.title"),
                TextAlign = TextHorizontalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            panel.AddChild(new CandideHorizontalSeparator { HorizontalAlignment = HorizontalAlignment.Center, Padding = new CandideThickness(0, 6) });
            panel.AddChild(new CandideTextLabel
            {
                Text = string.Format(Text("ui.coin_count"), response.CoinCount),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            // Math.Ceiling rounds partial seconds up, so 2.3 seconds remaining shows as 3.
            if (response.CooldownRemainingSeconds > 0)
            {
                panel.AddChild(new CandideTextLabel
                {
                    Text = string.Format(Text("ui.cooldown_remaining"), Math.Ceiling(response.CooldownRemainingSeconds)),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            // When both conditions hold, the coin shortage message wins over the cooldown one.
            if (response.CoinCount <= 0 || response.CooldownRemainingSeconds > 0)
            {
                panel.AddChild(new CandideTextLabel
                {
                    Text = response.CoinCount <= 0 ? Text("status.no_coin") : Text("status.cooldown"),
                    Wrap = true,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            var scrollViewer = new CandideVerticalScrollViewer
            {
                MaxHeight = 300,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new CandideThickness(0, 8, 0, 0)
            };
            var list = new CandideVerticalStackPanel
            {
                Width = TargetListWidth,
                DefaultColumnProportion = Proportion.Fill,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            scrollViewer.SetChild(list);
            panel.AddChild(scrollViewer);

            // A null target array is treated like an empty one and shows the no-targets label.
            var targets = response.Targets ?? Array.Empty<WayhomeTargetInfo>();
            if (targets.Length == 0)
            {
                list.AddChild(new CandideTextLabel
                {
                    Text = Text("ui.no_targets"),
                    Wrap = true,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                return;
            }

            foreach (var target in targets)
            {
                // Cost is clamped to at least 1 coin. Cost 0 with 1 coin is enabled, while cost 3
                // with 2 coins or any active cooldown disables the button.
                AddTargetButton(modal, list, target, response.CooldownRemainingSeconds <= 0 && response.CoinCount >= Math.Max(1, target.CoinCost));
            }
        });

        _menuModal.Closed += (_, _) => _menuModal = null;
    }

    private static void AddTargetButton(CandideModalWindow modal, CandideVerticalStackPanel list, WayhomeTargetInfo target, bool enabled)
    {
        // A blank icon name falls back to the "sell" icon.
        var button = new CandideGridIconLabelButton(
            string.IsNullOrWhiteSpace(target.Icon) ? "sell" : target.Icon,
            IconFlag.MonoFilter,
            TargetButtonLabelWidth)
        {
            Text = FormatTargetName(target),
            Enabled = enabled,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new CandideThickness(2, 2, 6, 4),
            Margin = new CandideThickness(0, 2, 0, 2)
        };
        button.TextLabel.TextAlign = TextHorizontalAlignment.Left;
        button.TextLabel.Margin = new CandideThickness(4, 0, 0, -2);
        // Confirming closes the menu modal before playing the sound and sending the request. The
        // request itself does not wait for the server reply.
        button.OnClickAction = () =>
        {
            CandideModalWindow.ShowConfirmationModal(modal.Desktop!, string.Format(Text("ui.confirm"), Math.Max(1, target.CoinCost), target.Name),
                () =>
                {
                    modal.Close();
                    PlayTeleportSound();
                    SendTeleport(target.Kind, target.TargetId);
                });
        };
        list.AddChild(button);
    }

    private static void RequestMapShortcut(CandideWindow mapWindow, WayhomeTargetKind kind, Guid targetId)
    {
        _mapShortcutRequestPending = true;
        NetworkManager.Get<WayhomeTargetsResponse>(WayhomeEventKeys.GetTargets, new WayhomeTargetsRequest(),
            response =>
            {
                _mapShortcutRequestPending = false;
                ShowMapShortcutConfirmation(mapWindow, response, kind, targetId);
            },
            3f,
            _ =>
            {
                _mapShortcutRequestPending = false;
                ShowError(Text("status.targets_failed"));
            },
            true);
    }

    /// <summary>
    /// Re-checks the clicked target against the fresh server list, because the local map lookup
    /// knows only the building, not availability, cost or cooldown.
    /// </summary>
    private static void ShowMapShortcutConfirmation(CandideWindow mapWindow, WayhomeTargetsResponse? response, WayhomeTargetKind kind, Guid targetId)
    {
        if (mapWindow?.Desktop == null || response?.Targets == null)
        {
            ShowError(Text("status.targets_failed"));
            return;
        }

        // Both kind and id must match, since a town and an altar are looked up separately.
        var target = Array.Find(response.Targets, candidate => candidate.Kind == kind && candidate.TargetId == targetId);
        if (target == null)
        {
            ShowStatus("status.target_unavailable");
            return;
        }

        var coinCost = Math.Max(1, target.CoinCost);
        // Cooldown is checked before coins here, so a player short on coins during a cooldown sees
        // the cooldown status.
        if (response.CooldownRemainingSeconds > 0)
        {
            ShowStatus("status.cooldown");
            return;
        }

        // With cost clamped to 1, a target costing 0 still needs one coin.
        if (response.CoinCount < coinCost)
        {
            ShowStatus("status.no_coin");
            return;
        }

        CandideModalWindow.ShowConfirmationModal(mapWindow.Desktop!, string.Format(Text("ui.confirm"), coinCost, target.Name),
            () =>
            {
                // The map window is closed before the teleport is sent, as the menu modal is in
                // the button path.
                mapWindow.Close();
                PlayTeleportSound();
                SendTeleport(target.Kind, target.TargetId);
            });
    }

    private static bool TryFindMapShortcutTarget(Vector2 tilePosition, out WayhomeTargetKind kind, out Guid targetId)
    {
        // Home is tried first, so a tile inside both a town core and an altar resolves to Home.
        if (ConfigManager.HomeTargetEnabled?.Value == true && TryFindMapTownTarget(tilePosition, out targetId))
        {
            kind = WayhomeTargetKind.Home;
            return true;
        }

        if (ConfigManager.AltarTargetEnabled?.Value == true && TryFindMapAltarTarget(tilePosition, out targetId))
        {
            kind = WayhomeTargetKind.Altar;
            return true;
        }

        // On failure, the out values are filled with Home and an empty id only to satisfy the
        // compiler. Callers must check the return value.
        kind = WayhomeTargetKind.Home;
        targetId = Guid.Empty;
        return false;
    }

    private static bool TryFindMapTownTarget(Vector2 tilePosition, out Guid townId)
    {
        townId = Guid.Empty;
        // Returns the first town whose core building's tile bounds contain the clicked tile. Towns
        // whose core building is not found are skipped.
        foreach (var town in GameState.Towns.Values)
        {
            if (GameState.TryGetBuilding(town.Model.TownCoreId, out Building? townCore) && ContainsTile(townCore, tilePosition))
            {
                townId = town.Model.Id;
                return true;
            }
        }

        return false;
    }

    private static bool TryFindMapAltarTarget(Vector2 tilePosition, out Guid buildingId)
    {
        buildingId = Guid.Empty;
        // Without this world flag, no altar is ever a map target.
        if (!WorldFlagsHelper.HasFlag(GameState.WorldFlags, "worship_flag:altar_teleport"))
        {
            return false;
        }

        foreach (var building in GameState.Buildings.Values)
        {
            // Only buildings of type "altar" that cover the clicked tile are considered.
            if (building.Model.BuildingTypeId != "altar" || !ContainsTile(building, tilePosition))
            {
                continue;
            }

            var construction = ConstructionDataBase.GetConstructionOrNull(building.Model.ConstructionId);
            // A missing construction makes the comparison false, so only altars at upgrade level 1
            // or higher qualify.
            if (construction?.UpgradeLevel >= 1)
            {
                buildingId = building.Model.Id;
                return true;
            }
        }

        return false;
    }

    private static bool ContainsTile(Building building, Vector2 tilePosition)
    {
        // Floor rather than a plain cast: (12.7, -0.2) maps to tile (12, -1), where a cast would
        // give (12, 0).
        return building.Model.TileBounds.Contains((int)Math.Floor(tilePosition.X), (int)Math.Floor(tilePosition.Y));
    }

    private static string FormatTargetName(WayhomeTargetInfo target)
    {
        // The cost appears in the label only when it exceeds one coin. Free and single-coin
        // targets show just the name.
        var coinCost = Math.Max(1, target.CoinCost);
        if (coinCost > 1)
        {
            return string.Format(Text("ui.target_cost"), target.Name, coinCost);
        }

        return target.Name;
    }

    private static void SendTeleport(WayhomeTargetKind kind, Guid targetId)
    {
        NetworkManager.SendMessage(WayhomeEventKeys.Teleport, new WayhomeTeleportRequest { Kind = kind, TargetId = targetId }, 2, true);
    }

    private static void PlayTeleportSound()
    {
        SoundPlayer.PlayEventOneShot("event:/interface/altar/ui_altar_teleport");
    }

    /// <summary>
    /// Hotkeys are ignored while a UI element has input focus or the terminal is active, so typing
    /// does not open the menu.
    /// </summary>
    private static bool CanUseHotkeys()
    {
        if (!ConfigManager.Active || !NetworkManager.ClientActive)
        {
            return false;
        }

        if (UiInput.UiInputSystem.InputFocusableElement != null)
        {
            return false;
        }

        var game = Globals.Game;
        return game != null && game.Terminal?.Active != true;
    }

    private static void EnsureNetworkEventsSubscribed()
    {
        var game = Globals.Game;
        // Skips resubscribing while the game instance is unchanged, so handlers are registered
        // once per game.
        if (game == null || ReferenceEquals(_subscribedGame, game))
        {
            return;
        }

        game.NetworkEventBusManager.Subscribe(Assembly.GetExecutingAssembly());
        _subscribedGame = game;
    }

    /// <summary>
    /// Takes already-localized text. Without a desktop, the text goes to the chat log instead of an
    /// error modal.
    /// </summary>
    private static void ShowError(string text)
    {
        var desktop = UiInput.CandideUiSystem.Desktop;
        if (desktop != null)
        {
            CandideModalWindow.ShowErrorModal(desktop, text);
            return;
        }

        ShowStatusDirect(text);
    }

    private static void ShowStatus(string messageKey)
    {
        // Takes a localization key, unlike ShowStatusDirect and ShowError, which take finished
        // text.
        ShowStatusDirect(Text(messageKey));
    }

    private static void ShowStatusDirect(string text)
    {
        var message = ChatLogMessage.DirectText(text, ChatMessageType.Server, null);
        // Marked silent so the local status line is logged without the normal chat alert.
        message.Silent = true;
        ChatLogManager.SendLocalChatMessage(message);
    }

    private static string Text(string key)
    {
        return I18n.L.Text(key);
    }
}
