// Stand-in for the game client (Candide.*): the engine and its update, keyboard input that a host
// presses, the desktop with its windows and widgets that a host reads and clicks, local chat, sounds,
// the client's copy of the world, item use and the world map.
using Candide.CandideUI;
using Candide.CandideUI.Components;
using Candide.CandideUI.Components.Buttons;
using Candide.CandideUI.Containers;
using Candide.CandideUI.Windows;
using Candide.GameModels.Models.Constructions;
using Candide.Input.InputProviders.Native;
using CandideCreator.Shared.Graphics;
using CandideServer.EventBus;
using FontStashSharp.RichText;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Shared.Helpers;
using Shared.Models.Construction;
using Shared.Models.Items;
using Shared.Models.Texts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Candide
{
    public static class Globals
    {
        public static CandideEngine? Game { get; set; }
    }

    public sealed class CandideEngine
    {
        public EventBusManager NetworkEventBusManager { get; } = new();
        public Terminal Terminal { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update(GameTime gameTime)
        {
            NativeInput.Update();
        }
    }

    public sealed class Terminal
    {
        public bool Active { get; set; }
    }
}

namespace Candide.Input.InputProviders.Native
{
    public static class NativeInput
    {
        private static readonly HashSet<Keys> Queued = new();
        private static readonly HashSet<Keys> PressedThisFrame = new();

        /// <summary>
        /// The host presses a key; it reads as pressed during the next engine update.
        /// </summary>
        public static void Press(Keys key) => Queued.Add(key);

        public static bool Pressed(Keys key) => PressedThisFrame.Contains(key);

        internal static void Update()
        {
            PressedThisFrame.Clear();
            PressedThisFrame.UnionWith(Queued);
            Queued.Clear();
        }
    }
}

namespace Candide.CandideUI
{
    public static class UiInput
    {
        public static CandideUiSystem CandideUiSystem { get; } = new();
        public static UiInputSystem UiInputSystem { get; } = new();
    }

    public sealed class CandideUiSystem
    {
        public CandideDesktop? Desktop { get; set; }
    }

    public sealed class UiInputSystem
    {
        public object? InputFocusableElement { get; set; }
    }

    public sealed class CandideDesktop
    {
        public List<CandideWindow> Windows { get; } = new();

        public void AddWindow(CandideWindow window)
        {
            window.Desktop = this;
            Windows.Add(window);
        }
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public readonly record struct CandideThickness(int Left, int Top, int Right, int Bottom)
    {
        public CandideThickness(int horizontal, int vertical)
            : this(horizontal, vertical, horizontal, vertical)
        {
        }
    }

    public sealed class Proportion
    {
        public static readonly Proportion Fill = new();
    }

    public class CandideWidget
    {
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public CandideThickness Padding { get; set; }
        public CandideThickness Margin { get; set; }
        public int? Width { get; set; }
        public int? MaxHeight { get; set; }
    }

    public class CandideContainer : CandideWidget
    {
        public List<CandideWidget> Children { get; } = new();

        public void AddChild(CandideWidget child) => Children.Add(child);

        /// <summary>
        /// Every widget below this one, depth first.
        /// </summary>
        public IEnumerable<CandideWidget> Descendants()
            => Children.SelectMany(child => child is CandideContainer container ? container.Descendants().Prepend(child) : [child]);
    }
}

namespace Candide.CandideUI.Containers
{
    public sealed class CandideVerticalStackPanel : CandideContainer
    {
        public Proportion? DefaultColumnProportion { get; set; }
    }

    public sealed class CandideVerticalScrollViewer : CandideContainer
    {
        public void SetChild(CandideWidget child)
        {
            Children.Clear();
            Children.Add(child);
        }
    }
}

namespace Candide.CandideUI.Components
{
    public sealed class CandideTextLabel : CandideWidget
    {
        public string Text { get; set; } = string.Empty;
        public TextHorizontalAlignment TextAlign { get; set; }
        public bool Wrap { get; set; }
    }

    public sealed class CandideHorizontalSeparator : CandideWidget;
}

namespace Candide.CandideUI.Components.Buttons
{
    public sealed class CandideGridIconLabelButton(string icon, IconFlag iconFlag, int labelWidth) : CandideWidget
    {
        public string Icon { get; } = icon;
    public IconFlag IconFlag { get; } = iconFlag;
        public CandideTextLabel TextLabel { get; } = new() { Width = labelWidth };
        public string Text { get => TextLabel.Text; set => TextLabel.Text = value; }
        public bool Enabled { get; set; } = true;
        public Action? OnClickAction { get; set; }

        public void Click()
        {
            if (Enabled)
                OnClickAction?.Invoke();
        }
    }
}

namespace Candide.CandideUI.Windows
{
    public class CandideWindow
    {
        public CandideDesktop? Desktop { get; internal set; }
        public CandideVerticalStackPanel Content { get; } = new();

        public event EventHandler? Closed;

        public void Close()
        {
            Desktop?.Windows.Remove(this);
            Desktop = null;
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class CandideModalWindow : CandideWindow
    {
        public static CandideModalWindow ShowCustomModal(CandideDesktop desktop, bool closeable, Action<CandideModalWindow, CandideVerticalStackPanel> build)
        {
            var modal = new CandideModalWindow();
            build(modal, modal.Content);
            desktop.AddWindow(modal);
            return modal;
        }

        /// <summary>
        /// Shows the text with a "Yes" button that closes the modal and confirms, and a "No" button
        /// that only closes it.
        /// </summary>
        public static CandideModalWindow ShowConfirmationModal(CandideDesktop desktop, string text, Action onConfirm)
            => ShowCustomModal(desktop, true, (modal, panel) =>
            {
                panel.AddChild(new CandideTextLabel { Text = text, Wrap = true });
                panel.AddChild(new CandideGridIconLabelButton("check", IconFlag.None, 80)
                {
                    Text = "Yes",
                    OnClickAction = () =>
                    {
                        modal.Close();
                        onConfirm();
                    }
                });
                panel.AddChild(new CandideGridIconLabelButton("close", IconFlag.None, 80) { Text = "No", OnClickAction = modal.Close });
            });

        public static CandideModalWindow ShowErrorModal(CandideDesktop desktop, string text)
            => ShowCustomModal(desktop, true, (_, panel) => panel.AddChild(new CandideTextLabel { Text = text, Wrap = true }));
    }
}

namespace Candide.CandideUI.WorldOverview
{
    public sealed class WorldOverviewWindow : CandideWindow
    {
        /// <summary>
        /// The map's own handling of a click at a tile position.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CursorClickOnMap(Vector2 tilePosition) => true;
    }
}

namespace Candide.Multiplayer.Chat
{
    public sealed class ChatLogMessage
    {
        public string Text { get; private init; } = string.Empty;
        public ChatMessageType Type { get; private init; }
        public string? Sender { get; private init; }
        public bool Silent { get; set; }

        public static ChatLogMessage DirectText(string text, ChatMessageType type, string? sender)
            => new() { Text = text, Type = type, Sender = sender };
    }

    public static class ChatLogManager
    {
        public static List<ChatLogMessage> LocalMessages { get; } = new();

        public static void SendLocalChatMessage(ChatLogMessage message) => LocalMessages.Add(message);
    }
}

namespace Candide.Sound
{
    public static class SoundPlayer
    {
        public static List<string> PlayedEvents { get; } = new();

        public static void PlayEventOneShot(string eventPath) => PlayedEvents.Add(eventPath);
    }
}

namespace Candide.GameModels
{
    public sealed class Town
    {
        public TownModel Model { get; set; } = new();
    }

    /// <summary>
    /// The client's copy of the world.
    /// </summary>
    public static class GameState
    {
        public static Dictionary<Guid, Town> Towns { get; } = new();
        public static Dictionary<Guid, Building> Buildings { get; } = new();
        public static WorldFlags WorldFlags { get; } = new();

        public static bool TryGetBuilding(Guid id, out Building? building)
            => Buildings.TryGetValue(id, out building);
    }
}

namespace Candide.GameModels.Models.Constructions
{
    public sealed class Building
    {
        public BuildingInstanceModel Model { get; set; } = new();
    }
}

namespace Candide.GameModels.Managers
{
    public static class ItemInstanceManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryUseItem(ItemInstanceModel item)
        {
            if (item.StackCount <= 0)
                return false;
            item.StackCount--;
            return true;
        }
    }
}
