/*
 * Stand-in for the host game's blocks (not the real game): block definitions with names and
 * properties, the block events that the mod's patches sit on, block values, placement results and
 * the light, particle and heat-map block kinds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A block definition: name, properties, downgrade and the events a placed block raises.</summary>
public class Block
{
    public static Block[] list = new Block[0];
    private static readonly Dictionary<string, Block> byName = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);

    public int blockID;
    public string blockName;
    public DynamicProperties Properties = new DynamicProperties();
    public BlockValue DowngradeBlock = BlockValue.Air;
    public bool isMultiBlock;
    public MultiBlockArray multiBlockPos;
    /// <summary>Builds the block's model at a position; null for blocks without one.</summary>
    public Func<Vector3i, Transform> ModelFactory;

    /// <summary>Registers the block under a new id and returns it (host data loading).</summary>
    public static T Register<T>(T block, string name) where T : Block
    {
        block.blockName = name;
        block.blockID = list.Length == 0 ? 1 : list.Length;
        Block[] grown = new Block[block.blockID + 1];
        Array.Copy(list, grown, list.Length);
        grown[block.blockID] = block;
        list = grown;
        byName[name] = block;
        return block;
    }

    /// <summary>Forgets every registered block.</summary>
    public static void ClearRegistry()
    {
        list = new Block[0];
        byName.Clear();
    }

    public static Block GetBlockByName(string _blockname, bool _caseInsensitive = false)
    {
        if (_blockname != null && byName.TryGetValue(_blockname, out Block b) && (_caseInsensitive || b.blockName == _blockname))
        {
            return b;
        }
        return null;
    }

    public string GetBlockName()
    {
        return blockName;
    }

    public virtual bool HasBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        return false;
    }

    public virtual BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        return new BlockActivationCommand[0];
    }

    public virtual bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        return _commandName == "take" && OnBlockActivated(_world, _blockPos, _blockValue, _player);
    }

    public virtual bool OnBlockActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        PickupOrDrop(_world, _blockPos, _blockValue, _player, true);
        return true;
    }

    /// <summary>Picks the block up for the player.</summary>
    public void PickupOrDrop(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player, bool _bPickup)
    {
        GameManager.Instance.PickupBlockServer(_blockPos, _blockValue, _player.entityId, null);
    }

    /// <summary>Places the block for the entity and returns nothing; patches read the result.</summary>
    public virtual void PlaceBlock(WorldBase _world, BlockPlacement.Result _result, EntityAlive _ea)
    {
        _world.SetBlockRPC(_result.blockPos, _result.blockValue);
    }

    public virtual void OnBlockLoaded(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue)
    {
    }

    public virtual void OnBlockRemoved(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
    }

    public virtual void OnBlockEntityTransformAfterActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd)
    {
    }

    /// <summary>The item a player gets when picking the block up.</summary>
    public virtual ItemStack OnBlockPickedUp(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, int _entityId)
    {
        return new ItemStack(_blockValue.ToItemValue(), 1);
    }

    /// <summary>Applies damage; a killing hit removes the block and drops its item.</summary>
    public virtual int OnBlockDamaged(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, int _damagePoints, int _entityIdThatDamaged, BlockValueRef _bvRef)
    {
        int damage = _blockValue.damage + _damagePoints;
        if (damage >= MaxDamage)
        {
            DropItemsOnEvent(_world, _blockValue, EnumDropEvent.Destroy, 1f, _blockPos.ToVector3(), Vector3.zero, 60f, _entityIdThatDamaged, true);
            _world.SetBlockRPC(_blockPos, BlockValue.Air);
            return MaxDamage;
        }
        _blockValue.damage = damage;
        _world.SetBlockRPC(_blockPos, _blockValue);
        return damage;
    }

    public int MaxDamage = 100;

    /// <summary>Drops the block's own item for a destroy event.</summary>
    public virtual void DropItemsOnEvent(WorldBase _world, BlockValue _blockValue, EnumDropEvent _eEvent, float _overallProb, Vector3 _dropPos, Vector3 _randomPosAdd, float _lifetime, int _entityId, bool _bGetSameItemIfNoneFound)
    {
        ItemValue iv = _blockValue.ToItemValue();
        if (iv.ItemClass != null)
        {
            GameManager.Instance.ItemDropServer(new ItemStack(iv, 1), _dropPos, _randomPosAdd, _entityId, _lifetime, false);
        }
    }
}

/// <summary>Offsets of the cells a multi-block covers beyond its parent.</summary>
public class MultiBlockArray
{
    public int Length;

    /// <summary>The parent cell of a child cell: the child's position plus its stored offset.</summary>
    public Vector3i GetParentPos(Vector3i _childPos, BlockValue _blockValue)
    {
        return _childPos + _blockValue.parent;
    }
}

/// <summary>A block light (lantern) whose on state is stored in its meta.</summary>
public class BlockLight : Block
{
    /// <summary>The block value with the lit bit (2) of its meta set or cleared.</summary>
    public BlockValue SetLightState(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, bool _bSwitchLightOn)
    {
        _blockValue.meta = (byte)(_bSwitchLightOn ? _blockValue.meta | 2 : _blockValue.meta & ~2);
        return _blockValue;
    }
}

/// <summary>A block that can be picked up as a torch.</summary>
public class BlockTorch : Block
{
    public override ItemStack OnBlockPickedUp(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, int _entityId)
    {
        return new ItemStack(_blockValue.ToItemValue(), 1);
    }
}

/// <summary>A block that shows particles while lit.</summary>
public class BlockParticle : Block
{
    /// <summary>Starts the block's particle effect at the cell, kept by the game manager.</summary>
    public void checkParticles(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue)
    {
        ((World)_world).GetGameManager().BlockParticleEffects.Add(_blockPos);
    }
}

/// <summary>A torch block that warms the heat map on each tick.</summary>
public class BlockTorchHeatMap : BlockTorch
{
    /// <summary>Heat map updates per cell.</summary>
    public static readonly Dictionary<Vector3i, int> HeatTicks = new Dictionary<Vector3i, int>();

    public virtual bool UpdateTick(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, bool _bRandomTick, ulong _ticksIfLoaded, GameRandom _rnd)
    {
        HeatTicks.TryGetValue(_blockPos, out int n);
        HeatTicks[_blockPos] = n + 1;
        return true;
    }
}

/// <summary>A command offered when looking at a block.</summary>
public class BlockActivationCommand
{
    public string text;
    public string icon;
    public bool enabled;

    public BlockActivationCommand(string _text, string _icon, bool _enabled)
    {
        text = _text;
        icon = _icon;
        enabled = _enabled;
    }
}

/// <summary>Block placement data.</summary>
public class BlockPlacement
{
    /// <summary>Where and what a placement puts.</summary>
    public struct Result
    {
        public Vector3i blockPos;
        public BlockValue blockValue;

        public Result(Vector3i _pos, BlockValue _bv)
        {
            blockPos = _pos;
            blockValue = _bv;
        }
    }
}

/// <summary>Events on which a block drops items.</summary>
public enum EnumDropEvent
{
    Destroy,
    Harvest,
    Fall
}
