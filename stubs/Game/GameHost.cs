/*
 * Stand-in for the host game's manager, UI and console (not the real game): the game manager with
 * tooltips, item drops, block pickup and particle effects, localization, the player UI windows
 * the mod binds to, the console with its commands, and the mod interface the host loads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>The running game: world, tooltips, drops and pickups.</summary>
public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public static bool IsDedicatedServer;

    public World World;
    /// <summary>Tooltips shown to the local player, in order.</summary>
    public readonly List<string> Tooltips = new List<string>();
    /// <summary>Item stacks dropped into the world, in order.</summary>
    public readonly List<ItemStack> DroppedItems = new List<ItemStack>();
    /// <summary>Cells with a block particle effect.</summary>
    public readonly HashSet<Vector3i> BlockParticleEffects = new HashSet<Vector3i>();

    public static void ShowTooltip(EntityPlayerLocal _player, string _text, bool _showImmediately, bool _pinTooltip = false, float _timeout = 0f)
    {
        Instance?.Tooltips.Add(_text);
    }

    public static void ShowTooltip(EntityPlayerLocal _player, string _text, string[] _args, string _alertSound)
    {
        Instance?.Tooltips.Add(_args == null ? _text : string.Format(_text, _args));
    }

    public void ItemDropServer(ItemStack _itemStack, Vector3 _dropPos, Vector3 _randomPosAdd, int _entityId, float _lifetime, bool _bDropPosIsRelativeToHead)
    {
        DroppedItems.Add(_itemStack);
    }

    /// <summary>Picks a block up for a player: the block gives its item to the player's bag, then is removed.</summary>
    public void PickupBlockServer(Vector3i _blockPos, BlockValue _blockValue, int _playerId, PlatformUserIdentifierAbs _persistentPlayerId)
    {
        Block block = _blockValue.Block;
        if (block == null)
        {
            return;
        }
        ItemStack stack = block.OnBlockPickedUp(World, _blockPos, _blockValue, _playerId);
        EntityPlayer player = World.Players.Find(p => p.entityId == _playerId);
        if (player != null && stack != null && !stack.IsEmpty())
        {
            for (int i = 0; i < player.bag.SlotCount; i++)
            {
                if (player.bag.ItemGrid[i].IsEmpty())
                {
                    player.bag.SetSlot(i, stack);
                    break;
                }
            }
        }
        World.SetBlockRPC(_blockPos, BlockValue.Air);
    }

    public bool HasBlockParticleEffect(Vector3i _blockPos)
    {
        return BlockParticleEffects.Contains(_blockPos);
    }

    public void RemoveBlockParticleEffect(Vector3i _blockPos)
    {
        BlockParticleEffects.Remove(_blockPos);
    }
}

/// <summary>The host's general helpers.</summary>
public static class GameUtils
{
    /// <summary>Finds a descendant by name, or by an "a/b" path below some descendant; inactive ones included.</summary>
    public static Transform FindDeepChild(Transform _parent, string _name)
    {
        if (_parent == null || string.IsNullOrEmpty(_name))
        {
            return null;
        }
        Transform hit = _name.IndexOf('/') >= 0 ? _parent.Find(_name) : null;
        for (int i = 0; hit == null && i < _parent.childCount; i++)
        {
            Transform c = _parent.GetChild(i);
            hit = c.name == _name ? c : FindDeepChild(c, _name);
        }
        return hit;
    }

    /// <summary>Like FindDeepChild, but only active objects are searched.</summary>
    public static Transform FindDeepChildActive(Transform _parent, string _name)
    {
        if (_parent == null || string.IsNullOrEmpty(_name))
        {
            return null;
        }
        for (int i = 0; i < _parent.childCount; i++)
        {
            Transform c = _parent.GetChild(i);
            if (!c.gameObject.activeSelf)
            {
                continue;
            }
            if (c.name == _name)
            {
                return c;
            }
            Transform hit = FindDeepChildActive(c, _name);
            if (hit != null)
            {
                return hit;
            }
        }
        return null;
    }

    /// <summary>Gives a harvested item to the harvesting entity's bag.</summary>
    public static void collectHarvestedItem(ItemActionData _actionData, ItemValue _iv, int _count, float _prob, bool _bScaleCountOnDamage = true)
    {
        EntityAlive ea = _actionData?.holder;
        if (ea == null)
        {
            return;
        }
        for (int i = 0; i < ea.bag.SlotCount; i++)
        {
            if (ea.bag.ItemGrid[i].IsEmpty())
            {
                ea.bag.SetSlot(i, new ItemStack(_iv, _count));
                return;
            }
        }
    }
}

/// <summary>Transform helpers the host adds.</summary>
public static class TransformExtensions
{
    /// <summary>Finds a descendant by name, inactive ones included.</summary>
    public static Transform FindInChildren(this Transform _t, string _name)
    {
        return GameUtils.FindDeepChild(_t, _name);
    }
}

/// <summary>Localized strings by key.</summary>
public static class Localization
{
    public static readonly Dictionary<string, string> Entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static bool Exists(string _key, bool _caseInsensitive = false)
    {
        return _key != null && Entries.ContainsKey(_key);
    }

    /// <summary>The text for the key, or the key itself when there is none.</summary>
    public static string Get(string _key, bool _caseInsensitive = false)
    {
        return _key != null && Entries.TryGetValue(_key, out string v) ? v : _key;
    }
}

/// <summary>Formats a colour as the UI's "r,g,b,a" binding text.</summary>
public class CachedStringFormatterXuiRgbaColor
{
    public string Format(Color32 _color)
    {
        return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", _color.r, _color.g, _color.b, _color.a);
    }
}

/// <summary>The UI of the local player.</summary>
public class LocalPlayerUI
{
    private static readonly Dictionary<EntityPlayerLocal, LocalPlayerUI> byPlayer = new Dictionary<EntityPlayerLocal, LocalPlayerUI>();

    public EntityPlayerLocal entityPlayer;
    public XUi xui;

    public static LocalPlayerUI GetUIForPlayer(EntityPlayerLocal _player)
    {
        if (_player == null)
        {
            return null;
        }
        if (!byPlayer.TryGetValue(_player, out LocalPlayerUI ui))
        {
            ui = new LocalPlayerUI { entityPlayer = _player };
            ui.xui = new XUi(ui);
            byPlayer[_player] = ui;
        }
        return ui;
    }
}

/// <summary>The player's window groups.</summary>
public class XUi
{
    public readonly LocalPlayerUI playerUI;
    public readonly XUiM_PlayerInventory PlayerInventory;
    private readonly Dictionary<string, XUiWindowGroup> groups = new Dictionary<string, XUiWindowGroup>();

    public XUi(LocalPlayerUI _ui)
    {
        playerUI = _ui;
        PlayerInventory = new XUiM_PlayerInventory(_ui.entityPlayer);
        groups[XUiC_InteractionPrompt.ID] = new XUiWindowGroup(new XUiC_InteractionPrompt());
    }

    public XUiWindowGroup FindWindowGroupByName(string _name)
    {
        return groups.TryGetValue(_name, out XUiWindowGroup g) ? g : null;
    }
}

/// <summary>A window group holding one controller.</summary>
public class XUiWindowGroup
{
    private readonly object controller;

    public XUiWindowGroup(object _controller)
    {
        controller = _controller;
    }

    public T GetChildByType<T>() where T : class
    {
        return controller as T;
    }
}

/// <summary>The player's bag and toolbelt as the UI sees them.</summary>
public class XUiM_PlayerInventory
{
    private readonly EntityPlayerLocal player;

    public XUiM_PlayerInventory(EntityPlayerLocal _player)
    {
        player = _player;
    }

    public int GetItemCount(ItemValue _itemValue)
    {
        return player.bag.GetItemCount(_itemValue) + player.inventory.GetItemCount(_itemValue);
    }

    /// <summary>Removes the stack's count, bag first, then toolbelt.</summary>
    public bool RemoveItem(ItemStack _itemStack)
    {
        int left = _itemStack.count - player.bag.DecItem(_itemStack.itemValue, _itemStack.count);
        left -= player.inventory.DecItem(_itemStack.itemValue, left);
        return left == 0;
    }
}

/// <summary>The prompt shown when looking at something usable.</summary>
public class XUiC_InteractionPrompt
{
    public const string ID = "interactionPrompt";

    public string Text { get; set; }

    public static void SetText(LocalPlayerUI _playerUi, string _text)
    {
        XUiC_InteractionPrompt prompt = _playerUi?.xui?.FindWindowGroupByName(ID)?.GetChildByType<XUiC_InteractionPrompt>();
        if (prompt != null)
        {
            prompt.Text = _text;
        }
    }
}

/// <summary>One item slot in the UI.</summary>
public class XUiC_ItemStack
{
    public ItemStack ItemStack = ItemStack.Empty;

    /// <summary>Binding values the slot shows: the quality number, durability text and colour.</summary>
    public bool GetBindingValueInternal(ref string _value, string _bindingName)
    {
        ItemValue iv = ItemStack.itemValue;
        switch (_bindingName)
        {
            case "itemcount":
                _value = iv.HasQuality ? iv.Quality.ToString(CultureInfo.InvariantCulture) : ItemStack.count.ToString(CultureInfo.InvariantCulture);
                return true;
            case "durabilitytext":
                _value = iv.MaxUseTimes > 0 ? iv.Quality.ToString(CultureInfo.InvariantCulture) : string.Empty;
                return true;
            case "durabilitycolor":
                Color32 c = bindingDurabilityColor();
                _value = new CachedStringFormatterXuiRgbaColor().Format(c);
                return true;
        }
        return false;
    }

    /// <summary>The tier colour of the item's quality.</summary>
    public Color bindingDurabilityColor()
    {
        return TierColor(ItemStack.itemValue.Quality);
    }

    /// <summary>Red at quality 0 to green at quality 6.</summary>
    public static Color TierColor(int _quality)
    {
        return Color.Lerp(new Color(1f, 0f, 0f), new Color(0f, 1f, 0f), _quality / 6f);
    }
}

/// <summary>The item info window.</summary>
public class XUiC_ItemInfoWindow
{
    public ItemStack itemStack;
    public ItemClass itemClass;

    public bool GetBindingValueInternal(ref string value, string bindingName)
    {
        ItemValue iv = itemStack?.itemValue;
        switch (bindingName)
        {
            case "itemcount":
            case "durabilitytext":
                value = iv == null ? string.Empty : iv.Quality.ToString(CultureInfo.InvariantCulture);
                return true;
            case "durabilitycolor":
                value = new CachedStringFormatterXuiRgbaColor().Format(XUiC_ItemStack.TierColor(iv?.Quality ?? 0));
                return true;
        }
        return false;
    }
}

/// <summary>The radial menu; its activatable-item page toggles lights and mods.</summary>
public class XUiC_Radial
{
    public XUi xui;
    public List<ItemValue> activatableItemPool = new List<ItemValue>();

    /// <summary>Fills the activatable page from the player.</summary>
    public void SetActivatableItemData(EntityPlayerLocal _player)
    {
        xui = LocalPlayerUI.GetUIForPlayer(_player).xui;
        activatableItemPool.Clear();
        _player.CollectActivatableItems(activatableItemPool);
    }

    /// <summary>Toggles the chosen item.</summary>
    public void handleActivatableItemCommand(int _commandIndex)
    {
        if (_commandIndex < 0 || _commandIndex >= activatableItemPool.Count)
        {
            return;
        }
        ItemValue iv = activatableItemPool[_commandIndex];
        iv.Activated = !iv.Activated;
        Inventory inventory = xui.playerUI.entityPlayer.inventory;
        // Switching the held item or one of its mods shows or hides the held model's light.
        ItemValue held = inventory.holdingItemItemValue;
        Transform light = GameUtils.FindDeepChild(inventory.HeldModel(), "lightSource");
        if (light != null && (iv == held || Array.IndexOf(held.modifications, iv) >= 0))
        {
            light.gameObject.SetActive(iv.Activated);
        }
        inventory.CallOnToolbeltChangedInternal();
    }
}

/// <summary>The main menu window.</summary>
public class XUiC_MainMenu
{
    public bool IsOpen;

    public void OnOpen()
    {
        IsOpen = true;
    }
}

/// <summary>A platform user id.</summary>
public class PlatformUserIdentifierAbs
{
}

/// <summary>Network connections: this machine is the server when it has no remote server.</summary>
public class ConnectionManager : MonoBehaviour
{
    public bool IsServer = true;
}

/// <summary>One shared instance of a component.</summary>
public class SingletonMonoBehaviour<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance;
}

/// <summary>A loaded mod.</summary>
public class Mod
{
    public string Name;
}

/// <summary>The entry point the host calls in a mod's assembly.</summary>
public interface IModApi
{
    void InitMod(Mod _modInstance);
}

/// <summary>Who sent a console command.</summary>
public class CommandSenderInfo
{
}

/// <summary>A console command the host finds by its names.</summary>
public abstract class ConsoleCmdAbstract
{
    public virtual bool IsExecuteOnClient
    {
        get { return false; }
    }

    public abstract string[] getCommands();

    public abstract string getDescription();

    public abstract void Execute(List<string> _params, CommandSenderInfo _senderInfo);
}

/// <summary>The console: output lines of the commands run, kept for whoever reads the console.</summary>
public class SdtdConsole
{
    public static SdtdConsole Instance = new SdtdConsole();
    public readonly List<string> Lines = new List<string>();

    public void Output(string _line)
    {
        Lines.Add(_line);
    }
}
