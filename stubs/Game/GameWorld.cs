/*
 * Stand-in for the host game's world (not the real game): blocks by position in 16x16 chunks,
 * chunk tile entities with their save format, block entity models with LightLOD lights, the
 * world tick and unload, and the game timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>The world as block code sees it.</summary>
public abstract class WorldBase
{
    public abstract BlockValue GetBlock(Vector3i _pos);

    public abstract void SetBlockRPC(Vector3i _pos, BlockValue _bv);
}

/// <summary>The loaded world: blocks, chunks, players.</summary>
public class World : WorldBase
{
    private readonly Dictionary<long, Chunk> chunks = new Dictionary<long, Chunk>();
    public readonly List<EntityPlayer> Players = new List<EntityPlayer>();
    public GameManager gameManager;
    private EntityPlayerLocal primaryPlayer;

    public static Vector3i toChunkXYZ(Vector3i _pos)
    {
        return new Vector3i(_pos.x >> 4, 0, _pos.z >> 4);
    }

    /// <summary>The position inside its chunk.</summary>
    public static Vector3i toBlock(Vector3i _pos)
    {
        return new Vector3i(_pos.x & 15, _pos.y, _pos.z & 15);
    }

    public static Vector3i worldToBlockPos(Vector3 _pos)
    {
        return new Vector3i(Mathf.FloorToInt(_pos.x), Mathf.FloorToInt(_pos.y), Mathf.FloorToInt(_pos.z));
    }

    private static long ChunkKey(int _cx, int _cz)
    {
        return ((long)_cx << 32) ^ (uint)_cz;
    }

    /// <summary>The chunk at that position, made on first use.</summary>
    public Chunk GetChunkFromWorldPos(Vector3i _pos)
    {
        Vector3i c = toChunkXYZ(_pos);
        long key = ChunkKey(c.x, c.z);
        if (!chunks.TryGetValue(key, out Chunk chunk))
        {
            chunk = new Chunk(this, c.x, c.z);
            chunks[key] = chunk;
        }
        return chunk;
    }

    public override BlockValue GetBlock(Vector3i _pos)
    {
        return GetChunkFromWorldPos(_pos).GetBlock(toBlock(_pos));
    }

    /// <summary>Sets a block: the old one is removed, the new one loaded and its model rebuilt.</summary>
    public override void SetBlockRPC(Vector3i _pos, BlockValue _bv)
    {
        Chunk chunk = GetChunkFromWorldPos(_pos);
        BlockValue old = chunk.GetBlock(toBlock(_pos));
        if (!old.isair && old.type != _bv.type)
        {
            old.Block?.OnBlockRemoved(this, chunk, _pos, old);
        }
        chunk.SetBlockRaw(toBlock(_pos), _bv);
        if (!_bv.isair && old.type != _bv.type)
        {
            _bv.Block?.OnBlockLoaded(this, 0, _pos, _bv);
        }
        chunk.RebuildBlockEntity(_pos, _bv);
    }

    public TileEntity GetTileEntity(Vector3i _pos)
    {
        return GetChunkFromWorldPos(_pos).GetTileEntity(toBlock(_pos));
    }

    public GameManager GetGameManager()
    {
        return gameManager;
    }

    public Entity GetEntity(int _entityId)
    {
        return Players.Find(p => p.entityId == _entityId);
    }

    public EntityPlayerLocal GetPrimaryPlayer()
    {
        return primaryPlayer;
    }

    public void SetPrimaryPlayer(EntityPlayerLocal _player)
    {
        primaryPlayer = _player;
        if (!Players.Contains(_player))
        {
            Players.Add(_player);
        }
    }

    /// <summary>One world tick: ticks every loaded tile entity.</summary>
    public void OnUpdateTick(float _partialTicks, ArraySegment<long> _activeChunks)
    {
        foreach (Chunk chunk in new List<Chunk>(chunks.Values))
        {
            foreach (TileEntity te in new List<TileEntity>(chunk.TileEntities))
            {
                te.UpdateTick(this);
            }
        }
    }

    /// <summary>Drops every chunk and player.</summary>
    public void UnloadWorld(bool _bUnloadRespawnBlocks)
    {
        chunks.Clear();
        Players.Clear();
        primaryPlayer = null;
    }
}

/// <summary>A 16x16 column of blocks with its tile entities and block models.</summary>
public class Chunk
{
    public readonly World world;
    public readonly int X;
    public readonly int Z;
    public bool isModified;
    private readonly Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();
    private readonly Dictionary<Vector3i, TileEntity> tileEntities = new Dictionary<Vector3i, TileEntity>();
    private readonly Dictionary<Vector3i, BlockEntityData> blockEntities = new Dictionary<Vector3i, BlockEntityData>();

    public Chunk(World _world, int _x, int _z)
    {
        world = _world;
        X = _x;
        Z = _z;
    }

    public IEnumerable<TileEntity> TileEntities
    {
        get { return tileEntities.Values; }
    }

    public Vector3i ToWorldPos(Vector3i _local)
    {
        return new Vector3i((X << 4) + _local.x, _local.y, (Z << 4) + _local.z);
    }

    public BlockValue GetBlock(Vector3i _local)
    {
        return blocks.TryGetValue(_local, out BlockValue bv) ? bv : BlockValue.Air;
    }

    public void SetBlockRaw(Vector3i _local, BlockValue _bv)
    {
        if (_bv.isair)
        {
            blocks.Remove(_local);
        }
        else
        {
            blocks[_local] = _bv;
        }
        isModified = true;
    }

    public void AddTileEntity(TileEntity _te)
    {
        _te.chunk = this;
        tileEntities[_te.localChunkPos] = _te;
    }

    public TileEntity GetTileEntity(Vector3i _local)
    {
        return tileEntities.TryGetValue(_local, out TileEntity te) ? te : null;
    }

    public void RemoveTileEntityAt<T>(World _world, Vector3i _local) where T : TileEntity
    {
        if (tileEntities.TryGetValue(_local, out TileEntity te) && te is T)
        {
            tileEntities.Remove(_local);
            isModified = true;
        }
    }

    /// <summary>The model of the block at a world position, if it has one.</summary>
    public BlockEntityData GetBlockEntity(Vector3i _worldPos)
    {
        return blockEntities.TryGetValue(_worldPos, out BlockEntityData bed) ? bed : null;
    }

    /// <summary>Builds the block's model from its block's model factory, then lets the block see it.</summary>
    public void RebuildBlockEntity(Vector3i _worldPos, BlockValue _bv)
    {
        if (blockEntities.TryGetValue(_worldPos, out BlockEntityData old))
        {
            UnityEngine.Object.Destroy(old.transform.gameObject);
            blockEntities.Remove(_worldPos);
        }
        Block block = _bv.Block;
        if (block?.ModelFactory == null)
        {
            return;
        }
        BlockEntityData bed = new BlockEntityData(_bv, _worldPos) { transform = block.ModelFactory(_worldPos) };
        blockEntities[_worldPos] = bed;
        if (block is BlockParticle particle)
        {
            particle.checkParticles(world, _worldPos, _bv);
        }
        block.OnBlockEntityTransformAfterActivated(world, _worldPos, _bv, bed);
    }

    /// <summary>Writes every tile entity: count, then type id and data of each.</summary>
    public void WriteTileEntities(BinaryWriter _bw)
    {
        PooledBinaryWriter w = new PooledBinaryWriter(_bw.BaseStream);
        w.Write(tileEntities.Count);
        foreach (TileEntity te in tileEntities.Values)
        {
            w.Write((int)te.GetTileEntityType());
            te.write(w, StreamModeWrite.Persistency);
        }
        w.Flush();
    }

    /// <summary>Reads tile entities written by WriteTileEntities and calls OnLoad on each.</summary>
    public void ReadTileEntities(BinaryReader _br)
    {
        PooledBinaryReader r = new PooledBinaryReader(_br.BaseStream);
        int count = r.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            TileEntityType type = (TileEntityType)r.ReadInt32();
            TileEntity te = TileEntity.InstantiateFromRead(r, this, type, StreamModeRead.Persistency);
            AddTileEntity(te);
            te.OnLoad();
        }
    }
}

/// <summary>The live model of a placed block.</summary>
public class BlockEntityData
{
    public BlockValue blockValue;
    public Vector3i pos;
    public Transform transform;

    public BlockEntityData(BlockValue _bv, Vector3i _pos)
    {
        blockValue = _bv;
        pos = _pos;
    }
}

/// <summary>Type ids of tile entities in saved data.</summary>
public enum TileEntityType
{
    None = 0,
    Light = 1
}

/// <summary>Data attached to one block cell, saved with its chunk.</summary>
public abstract class TileEntity
{
    public Chunk chunk;
    public Vector3i localChunkPos;
    /// <summary>Times the tile entity reported a change to be synced.</summary>
    public int ModifiedCount;

    protected TileEntity(Chunk _chunk)
    {
        chunk = _chunk;
    }

    /// <summary>Makes the tile entity of a saved type and reads its data; the host itself saves no kind of its own.</summary>
    public static TileEntity InstantiateFromRead(PooledBinaryReader _br, Chunk _chunk, TileEntityType _type, StreamModeRead _eStreamMode)
    {
        throw new InvalidDataException("Unknown tile entity type " + _type);
    }

    public abstract TileEntityType GetTileEntityType();

    public virtual bool IsActive(World _world)
    {
        return false;
    }

    public abstract TileEntity Clone();

    public virtual void CopyFrom(TileEntity _other)
    {
    }

    public virtual void OnLoad()
    {
    }

    public virtual void UpdateTick(World _world)
    {
    }

    public Vector3i ToWorldPos()
    {
        return chunk == null ? localChunkPos : chunk.ToWorldPos(localChunkPos);
    }

    /// <summary>Marks the data changed: the chunk is saved and clients are told.</summary>
    public void setModified()
    {
        ModifiedCount++;
        SetChunkModified();
    }

    public void SetChunkModified()
    {
        if (chunk != null)
        {
            chunk.isModified = true;
        }
    }

    /// <summary>Whether persistent data carries the tile entity's own version number.</summary>
    protected bool UseLocalVersioning()
    {
        return true;
    }

    public virtual void read(PooledBinaryReader _br, StreamModeRead _eStreamMode)
    {
        localChunkPos = new Vector3i(_br.ReadInt32(), _br.ReadInt32(), _br.ReadInt32());
    }

    public virtual void write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode)
    {
        _bw.Write(localChunkPos.x);
        _bw.Write(localChunkPos.y);
        _bw.Write(localChunkPos.z);
    }
}

/// <summary>How data is read: from a save, from a client or from the server.</summary>
public enum StreamModeRead
{
    Persistency,
    FromClient,
    FromServer
}

/// <summary>How data is written: to a save, to a client or to the server.</summary>
public enum StreamModeWrite
{
    Persistency,
    ToClient,
    ToServer
}

/// <summary>A binary reader the host pools.</summary>
public class PooledBinaryReader : BinaryReader
{
    public PooledBinaryReader(Stream _stream) : base(_stream, System.Text.Encoding.UTF8, true)
    {
    }
}

/// <summary>A binary writer the host pools.</summary>
public class PooledBinaryWriter : BinaryWriter
{
    public PooledBinaryWriter(Stream _stream) : base(_stream, System.Text.Encoding.UTF8, true)
    {
    }
}

/// <summary>A network package that carries one tile entity's data.</summary>
public class NetPackageTileEntity
{
    public Vector3i teWorldPos;
    public int teBlockId;
    private readonly byte[] data;
    private readonly TileEntityType teType;

    /// <summary>Packs the tile entity's data as a client sends it.</summary>
    public NetPackageTileEntity(TileEntity _te, int _blockId)
    {
        teWorldPos = _te.ToWorldPos();
        teBlockId = _blockId;
        teType = _te.GetTileEntityType();
        using MemoryStream ms = new MemoryStream();
        using (PooledBinaryWriter w = new PooledBinaryWriter(ms))
        {
            _te.write(w, StreamModeWrite.ToServer);
        }
        data = ms.ToArray();
    }

    /// <summary>Applies the data to the tile entity at the position; fails when there is none.</summary>
    public void ProcessPackage(World _world, GameManager _callbacks)
    {
        TileEntity te = _world.GetTileEntity(teWorldPos);
        if (te == null)
        {
            throw new InvalidOperationException("No tile entity at " + teWorldPos);
        }
        using MemoryStream ms = new MemoryStream(data);
        using PooledBinaryReader r = new PooledBinaryReader(ms);
        te.read(r, StreamModeRead.FromClient);
        te.setModified();
    }
}

/// <summary>Counts game ticks (20 a second) while a world runs.</summary>
public class GameTimer
{
    public static GameTimer Instance;
    public ulong ticks;
}

/// <summary>The render origin shift: world positions are render positions plus this.</summary>
public static class Origin
{
    public static Vector3 position;
}

/// <summary>A light on a block model that switches with its block and fades by distance.</summary>
public class LightLOD : MonoBehaviour
{
    public bool bSwitchedOn = true;
    public BlockEntityData bed;
    public GameObject LitRootObject;
    public AudioPlayer audioPlayer;
    public AudioHandle cyclingAudioHandle;
    /// <summary>Whether the emissive material shows lit.</summary>
    public bool EmissiveOn = true;

    public Light GetLight()
    {
        return GetComponent<Light>();
    }

    public void SetBlockEntityData(BlockEntityData _bed)
    {
        bed = _bed;
    }

    public void SetEmissiveColor(bool _on)
    {
        EmissiveOn = _on;
    }

    /// <summary>Switches the light and its lit parts on or off.</summary>
    public void SwitchOnOff(bool _isOn, bool _force)
    {
        bSwitchedOn = _isOn;
        Light light = GetLight();
        if (light != null)
        {
            light.enabled = _isOn;
        }
        if (LitRootObject != null)
        {
            LitRootObject.SetActive(_isOn);
        }
        SetEmissiveColor(_isOn);
    }

    /// <summary>Per-frame update: a switched-on light shines.</summary>
    public void FrameUpdate(Vector3 _cameraPos)
    {
        Light light = GetLight();
        if (light != null && bSwitchedOn && enabled)
        {
            light.enabled = true;
        }
    }
}

/// <summary>A sound source on a block model.</summary>
public class AudioPlayer : MonoBehaviour
{
}

/// <summary>A looping sound that plays while the light burns.</summary>
public class AudioHandle
{
    public float Volume = 1f;

    public void SetVolume(float _volume)
    {
        Volume = _volume;
    }
}
