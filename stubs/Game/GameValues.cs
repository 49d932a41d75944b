/*
 * Stand-in for the host game's small value types (not the real game): integer block positions,
 * block values, references to a damaged block, a seeded random source and XML-style property
 * tables.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An integer world or chunk position.</summary>
public struct Vector3i : IEquatable<Vector3i>
{
    public int x;
    public int y;
    public int z;

    public static readonly Vector3i zero = new Vector3i(0, 0, 0);

    public Vector3i(int _x, int _y, int _z)
    {
        x = _x;
        y = _y;
        z = _z;
    }

    public Vector3 ToVector3()
    {
        return new Vector3(x, y, z);
    }

    public static Vector3i operator +(Vector3i a, Vector3i b)
    {
        return new Vector3i(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public static Vector3i operator -(Vector3i a, Vector3i b)
    {
        return new Vector3i(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static bool operator ==(Vector3i a, Vector3i b)
    {
        return a.x == b.x && a.y == b.y && a.z == b.z;
    }

    public static bool operator !=(Vector3i a, Vector3i b)
    {
        return !(a == b);
    }

    public bool Equals(Vector3i other)
    {
        return this == other;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector3i v && this == v;
    }

    public override int GetHashCode()
    {
        return (x * 73856093) ^ (y * 19349663) ^ (z * 83492791);
    }

    public override string ToString()
    {
        return $"{x}, {y}, {z}";
    }
}

/// <summary>A block id with its rotation, meta, damage and multi-block child flag.</summary>
public struct BlockValue
{
    public static readonly BlockValue Air = new BlockValue(0);

    public uint type;
    public byte rotation;
    public byte meta;
    public int damage;
    public bool ischild;
    public Vector3i parent;

    public BlockValue(uint _type)
    {
        type = _type;
        rotation = 0;
        meta = 0;
        damage = 0;
        ischild = false;
        parent = Vector3i.zero;
    }

    public bool isair
    {
        get { return type == 0; }
    }

    public Block Block
    {
        get { return type > 0 && type < Block.list.Length ? Block.list[type] : null; }
    }

    /// <summary>The packed form: type in the low 16 bits, rotation and meta above it.</summary>
    public uint rawData
    {
        get { return (type & 0xFFFF) | ((uint)rotation << 16) | ((uint)meta << 24); }
    }

    /// <summary>The item that stands for this block (the block's own item class).</summary>
    public ItemValue ToItemValue()
    {
        Block b = Block;
        ItemClass ic = b == null ? null : ItemClass.GetItemClass(b.blockName, true);
        return ic == null ? ItemValue.None.Clone() : new ItemValue(ic.Id);
    }
}

/// <summary>Kinds of block reference a hit can carry.</summary>
public enum BlockValueRefType
{
    None,
    BlockPosition
}

/// <summary>A reference to a block being damaged.</summary>
public class BlockValueRef
{
    public BlockValueRefType Type;
    public Vector3i BlockPosition;

    public BlockValueRef(Vector3i _pos)
    {
        Type = BlockValueRefType.BlockPosition;
        BlockPosition = _pos;
    }

    public bool TryGetBlockPos(out Vector3i _pos)
    {
        _pos = BlockPosition;
        return Type == BlockValueRefType.BlockPosition;
    }
}

/// <summary>The host's seeded random source.</summary>
public class GameRandom
{
}

/// <summary>Key/value properties read from the host's XML data.</summary>
public class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

    public bool Contains(string _name)
    {
        return Values.ContainsKey(_name);
    }

    public string GetString(string _name)
    {
        return Values.TryGetValue(_name, out string v) ? v : string.Empty;
    }

    public void SetValue(string _name, string _value)
    {
        Values[_name] = _value;
    }

    public void ParseBool(string _name, ref bool _value)
    {
        if (Values.TryGetValue(_name, out string v))
        {
            _value = StringParsers.ParseBool(v);
        }
    }
}

/// <summary>The host's string parsing helpers.</summary>
public static class StringParsers
{
    public static bool ParseBool(string _input, int _startIndex = 0, int _endIndex = -1, bool _bDefault = true)
    {
        string s = (_input ?? string.Empty).Trim();
        if (s.Length == 0)
        {
            return false;
        }
        return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
    }
}
