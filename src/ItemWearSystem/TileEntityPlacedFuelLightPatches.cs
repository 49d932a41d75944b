/*
 * Harmony patches that tie the placed fuel light tile entity into the game's lifecycle. When the
 * game reads a tile entity with the custom type id, the patch builds this class instead of using
 * the game's factory. A network package aimed at a light that has no tile entity gets one created
 * first. Block loading queues a repair, dedicated servers drive burning from the world tick, and
 * block removal first stashes the tile entity's wear and then removes the tile entity and updates
 * the tracker.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ItemWearSystem
{
    [HarmonyPatch(typeof(TileEntity), nameof(TileEntity.InstantiateFromRead))]
    public static class TileEntityPlacedFuelLightInstantiatePatch
    {
        private static bool Prefix(
            PooledBinaryReader _br,
            StreamModeRead _eStreamMode,
            TileEntityType _type,
            Chunk _chunk,
            ref TileEntity __result)
        {
            // Every other type id goes to the game's own factory.
            if (_type != (TileEntityType)TileEntityPlacedFuelLight.TypeId)
            {
                return true;
            }

            TileEntityPlacedFuelLight tile = new TileEntityPlacedFuelLight(_chunk);
            tile.read(_br, _eStreamMode);
            __result = tile;
            // Returning false skips the original method, so the instance in __result is the only
            // one created.
            return false;
        }
    }

    [HarmonyPatch(typeof(NetPackageTileEntity), "ProcessPackage")]
    public static class NetPackageTileEntityPlacedFuelLightEnsurePatch
    {
        // Server processes SetTileEntity from clients; without a TE the package allocates bufferTileEntity and throws.
        private static void Prefix(NetPackageTileEntity __instance, World _world)
        {
            if (_world == null)
            {
                return;
            }

            Vector3i pos = __instance.teWorldPos;
            // A position that already has a tile entity needs nothing.
            if (_world.GetTileEntity(pos) != null)
            {
                return;
            }

            BlockValue bv = _world.GetBlock(pos);
            // A tile entity is created only for the root block whose id matches the package. Child
            // cells of a multi-block and blocks that have since changed are skipped.
            if (bv.ischild || (int)bv.type != __instance.teBlockId)
            {
                return;
            }

            if (!PlacedLightBlockTracker.IsPlacedFuelLightBlock(bv))
            {
                return;
            }

            PlacedLightBlockTracker.EnsureTe(pos);
        }
    }

    /// <summary>
    /// RebuildTileEntities / out-of-sync restore callbacks can land during <see cref="Block.OnBlockLoaded"/> before
    /// the block value has been committed to chunk storage. Queue TE heal and let the main thread retry.
    /// </summary>
    [HarmonyPatch(typeof(Block), nameof(Block.OnBlockLoaded))]
    public static class BlockLoadedPlacedFuelLightTeHealPatch
    {
        private static void Postfix(Vector3i _blockPos, BlockValue _blockValue)
        {
            // The tracker does the filtering, so every loaded block passes through this call.
            PlacedLightBlockTracker.QueueTeHealIfPlayerLight(_blockPos, _blockValue);
        }
    }

    [HarmonyPatch(typeof(World), nameof(World.OnUpdateTick))]
    public static class WorldUpdateTickPlacedFuelLightsPatch
    {
        private static void Postfix()
        {
            // TileEntity.UpdateTick often does not run on dedicated; this is the reliable server pass for burn + swap.
            if (GameManager.IsDedicatedServer)
            {
                // Only dedicated servers run this pass; other builds rely on the tile entity's own
                // UpdateTick.
                PlacedLightBlockTracker.TickPlacedLights();
            }
        }
    }

    [HarmonyPatch(typeof(Block), nameof(Block.OnBlockRemoved))]
    [HarmonyPatch(new Type[] { typeof(WorldBase), typeof(Chunk), typeof(Vector3i), typeof(BlockValue) })]
    public static class BlockFuelLightTeRemovePatch
    {
        // World calls RemoveTileEntityAt before OnBlockRemoved; stash wear so dummy/swap can adopt it.
        private static void Prefix(Vector3i _blockPos, BlockValue _blockValue)
        {
            // Child cells of a multi-block are skipped here; only the root block's tile entity is
            // stashed.
            if (_blockValue.ischild)
            {
                return;
            }

            if (!PlacedLightBlockTracker.IsPlacedFuelLightBlock(_blockValue))
            {
                return;
            }

            PlacedLightBlockTracker.StashWearFromTeAt(_blockPos);
        }

        private static void Postfix(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
        {
            if (_chunk == null || _blockValue.ischild)
            {
                return;
            }

            if (!PlacedLightBlockTracker.IsPlacedFuelLightBlock(_blockValue))
            {
                return;
            }

            // Falls back to the running game's world when the given WorldBase is not a World.
            World world = _world as World ?? GameManager.Instance?.World;
            if (world == null)
            {
                return;
            }

            // World.toBlock converts the world position into the chunk-local position the chunk
            // expects.
            _chunk.RemoveTileEntityAt<TileEntityPlacedFuelLight>(world, World.toBlock(_blockPos));
            PlacedLightBlockTracker.MarkEmptyDarkCell(_blockPos, false);
        }
    }
}
