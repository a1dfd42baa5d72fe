/*
 * Decides whether a networked bed counts as a shared double bed. Its prefab name must be in the
 * set built from the configured comma-separated list, and that prefab's Bed must have a spawn
 * point and a ZNetView. CheckConfiguration rebuilds the set and warns about unusable names.
 * IsSupported calls it before every lookup, so the set tracks the current settings. TryIdentify
 * goes from a live Bed component to its ZDO through the same checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WhySleepAlone.Model;

namespace WhySleepAlone.Beds
{
    internal static class DragonBedDetector
    {
        /// <summary>
        /// The scene instance and the raw setting text together act as the cache key, so the set is
        /// rebuilt only when either one changes.
        /// </summary>
        private static ZNetScene _scene;
        private static string _csv=""; private static BedPrefabNames _names=new BedPrefabNames("");
        /// <summary>
        /// Cleared on every rebuild, so a name that is still unusable after a settings change is
        /// reported once more.
        /// </summary>
        private static readonly HashSet<string> Warned=new HashSet<string>(StringComparer.Ordinal);
        internal static void CheckConfiguration()
        {
            var s=ZNetScene.instance; if(!s)return;
            var csv=Plugin.Instance?.Network.Settings.AdditionalDoubleBeds??"";
            if(s==_scene&&string.Equals(csv,_csv,StringComparison.Ordinal))return;
            _scene=s;_csv=csv;_names=new BedPrefabNames(csv);Warned.Clear();
            foreach(var name in _names.Names)
            {
                // piece_bed02 is always in the set and is never warned about, here or in
                // IsSupported.
                if(name=="piece_bed02")continue;
                var prefab=s.GetPrefab(name);
                if(!prefab || !Compatible(prefab.GetComponent<Bed>()))Warn(name);
            }
        }
        private static void Warn(string name){if(Warned.Add(name))
            Plugin.Instance?.Warn("Configured custom bed '"+name+"' is missing or lacks a compatible Bed/ZNetView/spawn point; ignoring / Cama ausente o incompatible.");}
        private static bool Compatible(Bed bed)
        {
            return bed && bed.m_spawnPoint && bed.GetComponent<ZNetView>();
        }
        internal static bool IsSupported(ZDO candidate)
        {
            if(candidate==null || !ZNetScene.instance)return false;
            CheckConfiguration();
            var prefab=ZNetScene.instance.GetPrefab(candidate.GetPrefab());
            if(!prefab || !_names.Contains(prefab.name))return false;
            if(!Compatible(prefab.GetComponent<Bed>())){if(prefab.name!="piece_bed02")Warn(prefab.name);return false;}
            return true;
        }
        internal static bool TryIdentify(Bed bed,out ZDO zdo)
        {
            zdo=null;
            if(!Compatible(bed))return false;
            var view=bed.GetComponent<ZNetView>();
            if(!view || !view.IsValid()) return false;
            var candidate=view.GetZDO();
            if(!IsSupported(candidate))return false;
            zdo=candidate;return true;
        }
    }
}
