/*
 * Runs as a Harmony postfix on every player's live update and skips the local player. For each
 * other player it reads seven numeric entity variables, and any value of 1 or more hides the
 * matching light visual until the value drops back below 1. One per-entity map of timestamps
 * limits how often this runs, and a second map keeps the transforms found under the player's root
 * so the deep child searches are not repeated on every pass. Flames have their particles stopped
 * and cleared before being deactivated, and lasers also lose their line renderers and emissive
 * materials.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ItemWearSystem
{
    // Hides remote players' held torch / candle / BurningShaft / flashlight / gun laser / head light visuals
    // while the matching entity Cvars are set:
    //   'TorchOff' / 'CandleOff' / 'BurningShaftOff' / 'HeldFlashlightOff' / 'GunFlashlightOff' / 'GunLaserOff' / 'HelmetLightOff'.
    //
    // This patch fires after OnUpdateLive() for entities that are not EntityPlayerLocal
    // and runs at most once per remote entity every half second. Transform lookups are
    // cached per entity and re-resolved when the root changes or after a few seconds.
    [HarmonyPatch(typeof(EntityPlayer), "OnUpdateLive")]
    public static class RemoteLightVisualSyncPatch
    {
        /// <summary>
        /// Concatenates the arrays in argument order, which matters for the laser list, where the
        /// earliest name found wins.
        /// </summary>
        private static string[] Join(params string[][] lists)
        {
            List<string> l = new List<string>();
            foreach (string[] a in lists) { l.AddRange(a); }
            return l.ToArray();
        }

        private static readonly string[] FlashlightTransformNames = Join(
            new[] { "lightSource", "Flashlight", "flashlight" },
            HandheldLightDurabilityPatch.ThirdPartyGunFlashlightTransformLeaves,
            HandheldLightDurabilityPatch.ThirdPartyGunFlashlightTransformPaths);
        // The first name found is used as the laser transform.
        private static readonly string[] LaserTransformNames = Join(
            HandheldLightDurabilityPatch.ThirdPartyGunLaserTransformPaths,
            new[] { "LaserSight", "laserSight", "Laser" },
            HandheldLightDurabilityPatch.ThirdPartyGunLaserTransformLeaves);

        /// <summary>
        /// Each array slot lines up with the name at the same index in its list and stays null when
        /// that name was not found.
        /// </summary>
        private sealed class RemoteEntityLightCache
        {
            internal Transform Root;
            internal Transform[] FlameTransforms;
            internal Transform[] FlashlightTransforms;
            internal Transform LaserTransform;
            internal bool TransformsResolved;
            internal float LastResolveTime;
            // What the passes hid, so it is shown again once its cvar is back below 1: the
            // objects of each group, the laser lines with their point counts, and the head light.
            internal readonly List<GameObject> HiddenFlames = new List<GameObject>();
            internal readonly List<GameObject> HiddenFlashlights = new List<GameObject>();
            internal readonly List<GameObject> HiddenLaser = new List<GameObject>();
            internal readonly Dictionary<LineRenderer, int> HiddenLaserLines = new Dictionary<LineRenderer, int>();
            internal bool HeadLightHidden;
        }

        /// <summary>
        /// Both maps are keyed by entityId, and ClearCaches is the only code here that removes
        /// entries.
        /// </summary>
        private static readonly Dictionary<int, float> _lastSyncTimeByEntity = new Dictionary<int, float>();
        private static readonly Dictionary<int, RemoteEntityLightCache> _entityCaches = new Dictionary<int, RemoteEntityLightCache>();
        private const float SyncIntervalSeconds = 0.5f;
        private const float TransformReResolveIntervalSeconds = 5f;

        internal static void ClearCaches()
        {
            _lastSyncTimeByEntity.Clear();
            _entityCaches.Clear();
        }

        /// <summary>
        /// A new cache starts with TransformsResolved false, so the first NeedsReResolve check
        /// always forces a lookup.
        /// </summary>
        private static RemoteEntityLightCache GetOrCreateCache(int entityId)
        {
            RemoteEntityLightCache cache;
            if (_entityCaches.TryGetValue(entityId, out cache))
                return cache;

            cache = new RemoteEntityLightCache();
            _entityCaches[entityId] = cache;
            return cache;
        }

        private static void ResolveTransforms(RemoteEntityLightCache cache, Transform root, float now)
        {
            cache.Root = root;

            string[] flameNames = LightDurabilityConstants.FlameVisualRootNames;
            cache.FlameTransforms = new Transform[flameNames.Length];
            for (int i = 0; i < flameNames.Length; i++)
                cache.FlameTransforms[i] = GameUtils.FindDeepChild(root, flameNames[i]);

            cache.FlashlightTransforms = new Transform[FlashlightTransformNames.Length];
            for (int i = 0; i < FlashlightTransformNames.Length; i++)
                cache.FlashlightTransforms[i] = GameUtils.FindDeepChild(root, FlashlightTransformNames[i]);

            // Reset first so that a laser found by an earlier lookup is not kept when no name
            // matches now.
            cache.LaserTransform = null;
            for (int i = 0; i < LaserTransformNames.Length; i++)
            {
                Transform t = GameUtils.FindDeepChild(root, LaserTransformNames[i]);
                if (t != null)
                {
                    cache.LaserTransform = t;
                    break;
                }
            }

            cache.TransformsResolved = true;
            cache.LastResolveTime = now;
        }

        /// <summary>
        /// Example: a lookup done at 12.0 s and checked at 17.0 s gives 5.0, which is not below 5,
        /// so the lookup runs again; a different root object forces it at once.
        /// </summary>
        private static bool NeedsReResolve(RemoteEntityLightCache cache, Transform root, float now)
        {
            if (!cache.TransformsResolved)
                return true;
            if (cache.Root != root)
                return true;
            if (now - cache.LastResolveTime >= TransformReResolveIntervalSeconds)
                return true;
            return false;
        }

        /// <summary>
        /// Shows again the objects that earlier passes hid: each one is reactivated, and a flame's
        /// particle system emits and plays again. Objects destroyed since are skipped.
        /// </summary>
        private static void ShowAgain(List<GameObject> hidden)
        {
            for (int i = 0; i < hidden.Count; i++)
            {
                GameObject go = hidden[i];
                if (go == null) continue;
                go.SetActive(true);
                ParticleSystem ps = go.GetComponent<ParticleSystem>();
                if (ps == null) continue;
                ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = true;
                ps.Play(true);
            }
            hidden.Clear();
        }

        private static void Postfix(EntityPlayer __instance)
        {
            if (__instance == null || __instance is EntityPlayerLocal)
                return;

            // Real time keeps advancing when game time is scaled or paused, so the half-second
            // limit follows wall-clock time.
            float now = Time.realtimeSinceStartup;
            int id = __instance.entityId;

            float lastSync;
            // Example: a last sync at 10.0 s and now at 10.3 s gives 0.3 < 0.5, so this pass is
            // skipped; at 10.5 s it goes ahead.
            if (_lastSyncTimeByEntity.TryGetValue(id, out lastSync) && (now - lastSync) < SyncIntervalSeconds)
                return;

            // The time is stamped before the root check, so an entity without a root also waits a
            // full interval before it is tried again.
            _lastSyncTimeByEntity[id] = now;

            Transform root = __instance.RootTransform;
            if (root == null)
                return;

            // Each flag is true when its cvar is at least 1, and a true flag means the matching
            // visual is hidden.
            bool torchOff    = __instance.GetCVar("TorchOff")          >= 1f;
            bool candleOff   = __instance.GetCVar("CandleOff")         >= 1f;
            bool burningShaftOff = __instance.GetCVar("BurningShaftOff")   >= 1f;
            bool flashlightOff = __instance.GetCVar("HeldFlashlightOff") >= 1f;
            bool gunFlashlightOff = __instance.GetCVar("GunFlashlightOff") >= 1f;
            bool gunLaserOff  = __instance.GetCVar("GunLaserOff")      >= 1f;
            bool helmetOff   = __instance.GetCVar("HelmetLightOff")    >= 1f;

            // Returning before GetOrCreateCache means players with nothing to hide, and nothing
            // hidden before, never get a cache or a transform search.
            if (!torchOff && !candleOff && !burningShaftOff && !flashlightOff && !gunFlashlightOff && !gunLaserOff && !helmetOff &&
                !_entityCaches.ContainsKey(id))
                return;

            RemoteEntityLightCache cache = GetOrCreateCache(id);
            if (NeedsReResolve(cache, root, now))
                ResolveTransforms(cache, root, now);

            if (helmetOff)
                __instance.SetPartActive("HeadLight", false);
            else if (cache.HeadLightHidden)
                __instance.SetPartActive("HeadLight", true);
            cache.HeadLightHidden = helmetOff;

            if (torchOff || candleOff || burningShaftOff)
            {
                Transform[] flames = cache.FlameTransforms;
                for (int i = 0; i < flames.Length; i++)
                {
                    Transform ft = flames[i];
                    // Objects that are already inactive are skipped, so the particle and SetActive
                    // calls are not repeated on every pass.
                    if (ft == null || !ft.gameObject.activeSelf) continue;

                    ParticleSystem ps = ft.GetComponent<ParticleSystem>();
                    if (ps != null)
                    {
                        // Stopping with clear also throws away particles already emitted, and
                        // turning emission off means the system emits nothing even if it is played
                        // again.
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        ParticleSystem.EmissionModule em = ps.emission;
                        em.enabled = false;
                    }
                    cache.HiddenFlames.Add(ft.gameObject);
                    ft.gameObject.SetActive(false);
                }
            }
            else
            {
                ShowAgain(cache.HiddenFlames);
            }

            // Held and gun flashlights share one transform list, so either flag hides every match.
            if (flashlightOff || gunFlashlightOff)
            {
                Transform[] lights = cache.FlashlightTransforms;
                for (int i = 0; i < lights.Length; i++)
                {
                    Transform fl = lights[i];
                    if (fl == null || !fl.gameObject.activeSelf)
                        continue;

                    cache.HiddenFlashlights.Add(fl.gameObject);
                    fl.gameObject.SetActive(false);
                }
            }
            else
            {
                ShowAgain(cache.HiddenFlashlights);
            }

            if (gunLaserOff)
            {
                Transform lt = cache.LaserTransform;
                if (lt != null && lt.gameObject.activeSelf)
                {
                    cache.HiddenLaser.Add(lt.gameObject);
                    lt.gameObject.SetActive(false);
                }

                // Disable every LineRenderer under the combo gun model.
                // The combo gun is searched for on every pass instead of being cached, so a model
                // that appears between lookups is still found.
                Transform comboGun = GameUtils.FindDeepChild(root, HandheldLightDurabilityPatch.ThirdPartyFlashlightLaserComboMeshName);
                if (comboGun != null)
                {
                    LineRenderer[] comboLines = comboGun.GetComponentsInChildren<LineRenderer>(true);
                    if (comboLines != null)
                    {
                        for (int li = 0; li < comboLines.Length; li++)
                        {
                            LineRenderer lr = comboLines[li];
                            if (lr == null) continue;
                            if (lr.enabled) cache.HiddenLaserLines[lr] = lr.positionCount;
                            if (lr.gameObject.activeSelf) cache.HiddenLaser.Add(lr.gameObject);
                            lr.enabled = false;
                            // With zero positions the renderer has no line left to draw.
                            lr.positionCount = 0;
                            lr.gameObject.SetActive(false);
                        }
                    }
                }

                // Runs whenever the laser flag is set, even if no laser transform or combo gun was
                // found.
                HandheldLightDurabilityPatch.SuppressThirdPartyGunLaserEmissiveMaterials(root);
            }
            else
            {
                ShowAgain(cache.HiddenLaser);
                foreach (KeyValuePair<LineRenderer, int> line in cache.HiddenLaserLines)
                {
                    if (line.Key == null) continue;
                    line.Key.positionCount = line.Value;
                    line.Key.enabled = true;
                }
                cache.HiddenLaserLines.Clear();
            }
        }
    }
}
