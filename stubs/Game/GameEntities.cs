/*
 * Stand-in for the host game's entities (not the real game): players with cvars, body parts, a
 * root transform, inventory (toolbelt and held model), bag and equipment, and the per-frame
 * update methods that the host loop calls and the mod's patches sit on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Anything in the world with an id.</summary>
public class Entity : MonoBehaviour
{
    public int entityId;
    public World world;

    /// <summary>The entity's model root: its own transform, under which parts and the held model hang.</summary>
    public Transform RootTransform
    {
        get { return transform; }
    }
}

/// <summary>A living entity with inventory, bag, equipment, cvars and model parts.</summary>
public class EntityAlive : Entity
{
    public Inventory inventory;
    public Bag bag = new Bag(32);
    public Equipment equipment = new Equipment();
    public MinEventParams MinEventContext = new MinEventParams();
    public readonly Dictionary<string, float> CVars = new Dictionary<string, float>();

    /// <summary>Sets up the inventory and the model; the host calls it once the object exists.</summary>
    public virtual void Init(int _entityId)
    {
        entityId = _entityId;
        inventory = new Inventory(this, 10);
        MinEventContext.Self = this;
    }

    public float GetCVar(string _name)
    {
        return CVars.TryGetValue(_name, out float v) ? v : 0f;
    }

    public void SetCVar(string _name, float _value)
    {
        CVars[_name] = _value;
    }

    /// <summary>Shows or hides a named model part (a child transform of the root).</summary>
    public void SetPartActive(string _part, bool _isActive)
    {
        Transform t = GameUtils.FindDeepChild(RootTransform, _part);
        if (t != null)
        {
            t.gameObject.SetActive(_isActive);
        }
    }

    /// <summary>Destroys a named model part.</summary>
    public void RemovePart(string _part)
    {
        Transform t = GameUtils.FindDeepChild(RootTransform, _part);
        if (t != null)
        {
            UnityEngine.Object.Destroy(t.gameObject);
        }
    }

    /// <summary>Adds every activatable item: the held item and its mods, then equipment and its mods.</summary>
    public void CollectActivatableItems(List<ItemValue> _pool)
    {
        ItemValue held = inventory?.holdingItemItemValue;
        AddActivatable(_pool, held);
        for (int i = 0; i < equipment.GetSlotCount(); i++)
        {
            AddActivatable(_pool, equipment.GetSlotItem(i));
        }
    }

    private static void AddActivatable(List<ItemValue> _pool, ItemValue _iv)
    {
        if (_iv == null || _iv.IsEmpty())
        {
            return;
        }
        if (_iv.ItemClass != null && _iv.ItemClass.Properties.Contains("Activatable"))
        {
            _pool.Add(_iv);
        }
        foreach (ItemValue mod in _iv.modifications)
        {
            if (mod != null && !mod.IsEmpty() && mod.ItemClass != null && mod.ItemClass.Properties.Contains("Activatable"))
            {
                _pool.Add(mod);
            }
        }
    }
}

/// <summary>A player: local or remote.</summary>
public class EntityPlayer : EntityAlive
{
    public bool bPlayerStatsChanged;

    /// <summary>Per-frame update of a live entity, called by the host for every player.</summary>
    public virtual void OnUpdateLive()
    {
    }
}

/// <summary>The player at this machine.</summary>
public class EntityPlayerLocal : EntityPlayer
{
    public MovementInput MoveController = new MovementInput();
    public WorldRayHitInfo HitInfo = new WorldRayHitInfo();
    public ScreenEffectManager ScreenEffectManager = new ScreenEffectManager();
    /// <summary>Frames this player has been updated.</summary>
    public int UpdateCount;

    /// <summary>Per-frame update, called by the host loop.</summary>
    public void Update()
    {
        UpdateCount++;
    }

    /// <summary>Late per-frame update, called by the host loop after every Update.</summary>
    public void LateUpdate()
    {
    }
}

/// <summary>The player's move controller: where the focus box is.</summary>
public class MovementInput
{
    public Vector3i FocusBoxPosition;
}

/// <summary>What the player's view ray hits.</summary>
public class WorldRayHitInfo
{
    public Vector3i lastBlockPos;
    public HitInfoDetails hit = new HitInfoDetails();
}

/// <summary>Details of one ray hit.</summary>
public class HitInfoDetails
{
    public Vector3i blockPos;
}

/// <summary>Full-screen effects on the local player, by name.</summary>
public class ScreenEffectManager
{
    public readonly Dictionary<string, float> Intensity = new Dictionary<string, float>();

    public void SetScreenEffect(string _name, float _intensity, float _fadeTime)
    {
        Intensity[_name] = _intensity;
    }
}

/// <summary>The toolbelt: item slots, the held slot and the held model.</summary>
public class Inventory
{
    public readonly EntityAlive entity;
    private readonly ItemStack[] slots;
    private int holdingIdx;
    private Transform heldModel;
    public readonly HandSlot Hand;
    public readonly ItemInventoryData holdingItemData = new ItemInventoryData();
    /// <summary>Times the toolbelt-changed event was raised.</summary>
    public int ToolbeltChangedCount;

    public Inventory(EntityAlive _entity, int _slotCount)
    {
        entity = _entity;
        slots = new ItemStack[_slotCount];
        for (int i = 0; i < slots.Length; i++)
        {
            slots[i] = ItemStack.Empty.Clone();
        }
        Hand = new HandSlot(this);
    }

    public int Length
    {
        get { return slots.Length; }
    }

    public int holdingItemIdx
    {
        get { return holdingIdx; }
    }

    public ItemStack holdingItemStack
    {
        get { return slots[holdingIdx]; }
    }

    public ItemValue holdingItemItemValue
    {
        get { return slots[holdingIdx].itemValue; }
    }

    public ItemClass holdingItem
    {
        get { return holdingItemItemValue?.ItemClass; }
    }

    public ItemStack GetItem(int _idx)
    {
        return slots[_idx];
    }

    public void SetItem(int _idx, ItemStack _stack)
    {
        slots[_idx] = _stack;
        if (_idx == holdingIdx)
        {
            holdingItemData.itemStack = _stack;
            holdingItemData.physicalItemValue = _stack.itemValue;
        }
    }

    /// <summary>Selects the held slot; the held model is rebuilt by the host for the new item.</summary>
    public void SetHoldingItemIdx(int _idx)
    {
        holdingIdx = _idx;
        holdingItemData.itemStack = slots[_idx];
        holdingItemData.physicalItemValue = slots[_idx].itemValue;
        Hand.Reconcile();
    }

    /// <summary>The model of the held item, under the player's root.</summary>
    public Transform HeldModel()
    {
        return heldModel;
    }

    /// <summary>Puts a model in the player's hand (the host builds it from the item).</summary>
    public void SetHeldModel(Transform _model)
    {
        if (heldModel != null && heldModel != _model)
        {
            UnityEngine.Object.Destroy(heldModel.gameObject);
        }
        heldModel = _model;
        if (_model != null)
        {
            _model.SetParent(entity.RootTransform);
        }
    }

    public int GetItemCount(ItemValue _itemValue)
    {
        return ItemSlots.Count(slots, _itemValue);
    }

    /// <summary>Removes up to count items of that type; returns how many were removed.</summary>
    public int DecItem(ItemValue _itemValue, int _count, bool _ignoreModdedItems = false, IList<ItemStack> _removedItems = null)
    {
        return ItemSlots.Dec(slots, _itemValue, _count, SetItem);
    }

    public void CallOnToolbeltChangedInternal()
    {
        ToolbeltChangedCount++;
    }

    /// <summary>How much light the entity gives off: the light values of its switched-on items, 0 to 1.</summary>
    public float GetLightLevel()
    {
        List<ItemValue> items = new List<ItemValue>();
        entity.CollectActivatableItems(items);
        float sum = 0f;
        foreach (ItemValue iv in items)
        {
            if (iv.Activated && iv.ItemClass != null)
            {
                sum += iv.ItemClass.lightValue;
            }
        }
        return Mathf.Clamp01(sum);
    }
}

/// <summary>What the held slot carries: its stack and the item value the model shows.</summary>
public class ItemInventoryData
{
    public ItemStack itemStack;
    public ItemValue physicalItemValue;
}

/// <summary>The hand that holds the toolbelt item: equips and unequips it.</summary>
public class HandSlot
{
    private readonly Inventory inventory;
    public bool IsSwitching;
    public ItemValue equipped;

    public HandSlot(Inventory _inventory)
    {
        inventory = _inventory;
    }

    public void Unequip()
    {
        equipped = null;
    }

    /// <summary>Equips the held item again.</summary>
    public void Reconcile()
    {
        equipped = inventory.holdingItemItemValue;
    }
}

/// <summary>The backpack grid.</summary>
public class Bag
{
    private readonly ItemStack[] items;

    public Bag(int _slots)
    {
        items = new ItemStack[_slots];
        for (int i = 0; i < items.Length; i++)
        {
            items[i] = ItemStack.Empty.Clone();
        }
    }

    public int SlotCount
    {
        get { return items.Length; }
    }

    public ItemStack[] ItemGrid
    {
        get { return items; }
    }

    public void SetSlot(int _idx, ItemStack _stack)
    {
        items[_idx] = _stack;
    }

    public int GetItemCount(ItemValue _itemValue)
    {
        return ItemSlots.Count(items, _itemValue);
    }

    /// <summary>Removes up to count items of that type; returns how many were removed.</summary>
    public int DecItem(ItemValue _itemValue, int _count, bool _ignoreModdedItems = false, IList<ItemStack> _removedItems = null)
    {
        return ItemSlots.Dec(items, _itemValue, _count, SetSlot);
    }
}

/// <summary>Worn items: one item value per slot (0 is the head).</summary>
public class Equipment
{
    private readonly ItemValue[] slots = new ItemValue[12];

    public Equipment()
    {
        for (int i = 0; i < slots.Length; i++)
        {
            slots[i] = ItemValue.None.Clone();
        }
    }

    public int GetSlotCount()
    {
        return slots.Length;
    }

    public ItemValue GetSlotItem(int _idx)
    {
        return slots[_idx];
    }

    public void SetSlotItem(int _idx, ItemValue _iv)
    {
        slots[_idx] = _iv;
    }
}

/// <summary>Counting and removing items over a row of slots, for the toolbelt and the bag.</summary>
internal static class ItemSlots
{
    internal static int Count(ItemStack[] _slots, ItemValue _itemValue)
    {
        int n = 0;
        foreach (ItemStack s in _slots)
        {
            if (!s.IsEmpty() && s.itemValue.type == _itemValue.type)
            {
                n += s.count;
            }
        }
        return n;
    }

    /// <summary>Takes up to count items of the type, slot by slot; an emptied slot gets an empty stack through set.</summary>
    internal static int Dec(ItemStack[] _slots, ItemValue _itemValue, int _count, Action<int, ItemStack> _set)
    {
        int left = _count;
        for (int i = 0; i < _slots.Length && left > 0; i++)
        {
            ItemStack s = _slots[i];
            if (s.IsEmpty() || s.itemValue.type != _itemValue.type)
            {
                continue;
            }
            int take = Math.Min(left, s.count);
            s.count -= take;
            left -= take;
            if (s.count <= 0)
            {
                _set(i, ItemStack.Empty.Clone());
            }
        }
        return _count - left;
    }
}
