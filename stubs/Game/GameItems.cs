/*
 * Stand-in for the host game's items (not the real game): item classes with XML properties, item
 * values with wear, quality, activation, mods and metadata, item stacks and the events an item
 * fires.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XMLData.Item
{
    /// <summary>Base of the host's item class data.</summary>
    public class ItemData
    {
        public string Name;
        public int Id;
    }
}

/// <summary>An item definition read from the host's XML data.</summary>
public class ItemClass : XMLData.Item.ItemData
{
    public const string PropShowQuality = "ShowQuality";

    public static ItemClass[] list = new ItemClass[0];
    private static readonly Dictionary<string, ItemClass> byName = new Dictionary<string, ItemClass>(StringComparer.OrdinalIgnoreCase);

    public DynamicProperties Properties = new DynamicProperties();
    public DataItem<int> Stacknumber = new DataItem<int>(64);
    public DataItem<bool> AlwaysActive = new DataItem<bool>(false);
    public bool ShowQualityBar;
    public float lightValue;
    /// <summary>Max uses of one item of this class at any quality; 0 means it does not wear.</summary>
    public int MaxUseTimes;

    /// <summary>Registers the class under the next free id (host data loading) and returns it.</summary>
    public static T Register<T>(T ic, string name) where T : ItemClass
    {
        ic.Name = name;
        ic.Id = list.Length == 0 ? 1 : list.Length;
        ItemClass[] grown = new ItemClass[ic.Id + 1];
        Array.Copy(list, grown, list.Length);
        grown[ic.Id] = ic;
        list = grown;
        byName[name] = ic;
        ic.Init();
        return ic;
    }

    /// <summary>Forgets every registered item class.</summary>
    public static void ClearRegistry()
    {
        list = new ItemClass[0];
        byName.Clear();
    }

    /// <summary>Reads the class settings from its properties once it is registered.</summary>
    public virtual void Init()
    {
        if (Properties.Contains("Stacknumber"))
        {
            Stacknumber = new DataItem<int>(int.Parse(Properties.GetString("Stacknumber")));
        }
        if (Properties.Contains("LightValue"))
        {
            lightValue = float.Parse(Properties.GetString("LightValue"), System.Globalization.CultureInfo.InvariantCulture);
        }
        if (Properties.Contains("DegradationBase"))
        {
            MaxUseTimes = int.Parse(Properties.GetString("DegradationBase"));
        }
        Properties.ParseBool("ShowQualityBar", ref ShowQualityBar);
        bool alwaysActive = AlwaysActive.Value;
        Properties.ParseBool("AlwaysActive", ref alwaysActive);
        AlwaysActive = new DataItem<bool>(alwaysActive);
    }

    public static ItemClass GetItemClass(string _itemName, bool _caseInsensitive = false)
    {
        if (_itemName != null && byName.TryGetValue(_itemName, out ItemClass ic) && (_caseInsensitive || ic.Name == _itemName))
        {
            return ic;
        }
        return null;
    }

    public static ItemValue GetItem(string _itemName, bool _caseInsensitive = false)
    {
        ItemClass ic = GetItemClass(_itemName, _caseInsensitive);
        return ic == null ? ItemValue.None.Clone() : new ItemValue(ic.Id);
    }

    /// <summary>True when items of this class carry a quality tier.</summary>
    public virtual bool HasQuality
    {
        get { return ShowQualityBar; }
    }

    public virtual bool IsBlock()
    {
        return false;
    }

    /// <summary>The block this item places; null for items that are not blocks.</summary>
    public virtual Block GetBlock()
    {
        return null;
    }

    public string GetLocalizedItemName()
    {
        return Localization.Get(Name);
    }
}

/// <summary>An item class that places a block.</summary>
public class ItemClassBlock : ItemClass
{
    /// <summary>Name of the block this item places; the item's own name when unset.</summary>
    public string BlockName;

    public override void Init()
    {
        base.Init();
    }

    public override bool IsBlock()
    {
        return true;
    }

    public override Block GetBlock()
    {
        return Block.GetBlockByName(BlockName ?? Name, true);
    }
}

/// <summary>A value read from item XML that may be overridden.</summary>
public class DataItem<T>
{
    public T Value;

    public DataItem(T _value)
    {
        Value = _value;
    }
}

/// <summary>One item: its class, wear, quality, activation, mods and metadata.</summary>
public class ItemValue
{
    public static readonly ItemValue None = new ItemValue(0);

    public int type;
    public float useTimes;
    public ushort Quality;
    public bool Activated;
    public int Seed;
    public ItemValue[] modifications = new ItemValue[0];
    public ItemValue[] cosmeticMods = new ItemValue[0];
    private Dictionary<string, object> metadata;

    public ItemValue()
    {
    }

    public ItemValue(int _type)
    {
        type = _type;
        if (ItemClass?.HasQuality == true)
        {
            Quality = 1;
        }
    }

    /// <summary>A new item of the type; with create, mod slots are made for it.</summary>
    public ItemValue(int _type, bool _bCreateDefaultParts) : this(_type)
    {
    }

    /// <summary>A new item of the type with a quality drawn between min and max.</summary>
    public ItemValue(int _type, int _minQuality, int _maxQuality) : this(_type)
    {
        if (HasQuality)
        {
            Seed = new System.Random().Next();
            Quality = (ushort)new System.Random(Seed).Next(_minQuality, _maxQuality + 1);
        }
    }

    /// <summary>A property of the item's class, or of a mod that overrides it; the default when none has it.</summary>
    public string GetPropertyOverride(string _propertyName, string _originalValue)
    {
        foreach (ItemValue mod in modifications)
        {
            if (mod?.ItemClass != null && mod.ItemClass.Properties.Contains(_propertyName))
            {
                return mod.ItemClass.Properties.GetString(_propertyName);
            }
        }
        return _originalValue;
    }

    public ItemClass ItemClass
    {
        get { return type > 0 && type < ItemClass.list.Length ? ItemClass.list[type] : null; }
    }

    public bool IsEmpty()
    {
        return type == 0;
    }

    /// <summary>Wear so far; the host clamps it at the max when set.</summary>
    public float UseTimes
    {
        get { return useTimes; }
        set { useTimes = value; }
    }

    public bool HasQuality
    {
        get { return ItemClass != null && ItemClass.HasQuality; }
    }

    public bool IsMod
    {
        get { return ItemClass != null && ItemClass.Name.StartsWith("mod", StringComparison.Ordinal); }
    }

    /// <summary>How many uses the item has before it is worn out.</summary>
    public int MaxUseTimes
    {
        get { return ItemClass == null ? 0 : ItemClass.MaxUseTimes; }
    }

    /// <summary>The max shown in the UI.</summary>
    public int MaxUseTimesUI
    {
        get { return MaxUseTimes; }
    }

    public ItemValue Clone()
    {
        ItemValue c = (ItemValue)MemberwiseClone();
        c.modifications = Array.ConvertAll(modifications, m => m?.Clone());
        c.cosmeticMods = Array.ConvertAll(cosmeticMods, m => m?.Clone());
        c.metadata = metadata == null ? null : new Dictionary<string, object>(metadata);
        return c;
    }

    public void SetMetadata(string _key, object _value, string _typeTag)
    {
        metadata ??= new Dictionary<string, object>();
        metadata[_key] = _value;
    }

    public bool TryGetMetadata<T>(string _key, out T _value)
    {
        if (metadata != null && metadata.TryGetValue(_key, out object o) && o is T t)
        {
            _value = t;
            return true;
        }
        _value = default;
        return false;
    }

    /// <summary>Events fired on this item, in order, for the host to read.</summary>
    public readonly List<MinEventTypes> FiredEvents = new List<MinEventTypes>();

    public void FireEvent(MinEventTypes _eventType, MinEventParams _eventParms)
    {
        FiredEvents.Add(_eventType);
    }
}

/// <summary>A count of one item value.</summary>
public class ItemStack
{
    public static ItemStack Empty
    {
        get { return new ItemStack(ItemValue.None.Clone(), 0); }
    }

    public ItemValue itemValue;
    public int count;

    public ItemStack()
    {
        itemValue = ItemValue.None.Clone();
    }

    public ItemStack(ItemValue _itemValue, int _count)
    {
        itemValue = _itemValue;
        count = _count;
    }

    public bool IsEmpty()
    {
        return count < 1 || itemValue == null || itemValue.type == 0;
    }

    public ItemStack Clone()
    {
        return new ItemStack(itemValue?.Clone(), count);
    }
}

/// <summary>Item events that buffs and effects listen for.</summary>
public enum MinEventTypes
{
    onSelfItemActivate,
    onSelfItemDeactivate
}

/// <summary>Parameters handed to an item event.</summary>
public class MinEventParams
{
    public static MinEventParams CachedEventParam = new MinEventParams();

    public EntityAlive Self;
    public ItemValue ItemValue;

    public static void CopyTo(MinEventParams _source, MinEventParams _target)
    {
        if (_source == null || _target == null)
        {
            return;
        }
        _target.Self = _source.Self;
        _target.ItemValue = _source.ItemValue;
    }
}

/// <summary>Per-action state of an item in use (attack results among it).</summary>
public class ItemActionData
{
    public EntityAlive holder;
    public AttackHitInfo attackDetails = new AttackHitInfo();
}

/// <summary>What an attack hit and whether it killed it.</summary>
public class AttackHitInfo
{
    public bool bKilled;
    public bool bBlockHit;
    public Vector3i raycastHitPosition;
    public BlockValueRef hitRef = new BlockValueRef(Vector3i.zero) { Type = BlockValueRefType.None };
    public BlockValue blockBeingDamaged;
}
