// Stand-in for the content companion mod's API: registers a mod's item in the game's item data and
// its name and description in the game's text table.
using Shared.Data;
using Shared.Models.Items;
using Shared.Text;
using System;

namespace RomesteadContentFramework.Api;

public static class RomesteadContent
{
    public static ItemRegistry Items { get; } = new();
}

public sealed class ItemRegistry
{
    /// <summary>
    /// Registering an id again replaces the item and its texts.
    /// </summary>
    public void Register(string id, string name, string description, Action<ItemData> configure)
    {
        var item = new ItemData { Id = id };
        configure(item);
        ItemDataBase.DataMap[id] = item;
        LocalizationManager.Texts[$"{id}*item:name"] = name;
        LocalizationManager.Texts[$"{id}*item:description"] = description;
    }
}
