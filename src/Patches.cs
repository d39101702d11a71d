/*
 * Hooks the game's player, ragdoll and customization-screen methods with Harmony. Apply patches
 * six methods by name through TryPatch, each failing on its own with a log entry, then processes
 * the two attribute-driven classes. Player Awake attaches ScaleBody. A death copies the player's
 * scale data into the ragdoll's ZDO and gives the ragdoll a ScaleBody. Customization Update,
 * Cancel and Apply are forwarded to ScalePanel. The clothing and equip patches drive BodyShaper
 * around mesh setup and equipment changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimPlayerScaling
{
    // Na troca de roupa (SetupCloth) o shaper prepara a peça antes e restaura o
    // mapa de ossos no fim, mesmo se der erro.
    [HarmonyPatch(typeof(VisEquipment), "SetupCloth")]
    internal static class BodyShaperClothPatch
    {
        /// <summary>
        /// __0 is SetupCloth's first argument, the clothing object handed to PrepareCloth.
        /// </summary>
        static void Prefix(VisEquipment __instance, GameObject __0)
        {
            BodyShaper bs = __instance.GetComponent<BodyShaper>();
            if (bs != null) bs.PrepareCloth(__0);
        }

        /// <summary>
        /// A Harmony finalizer runs whether or not SetupCloth throws. Because this one returns
        /// void, the original exception still propagates after the bone map is restored.
        /// </summary>
        static void Finalizer(VisEquipment __instance)
        {
            BodyShaper bs = __instance.GetComponent<BodyShaper>();
            if (bs != null) bs.RestoreBoneMap();
        }
    }

    // cada Set...Equipped que trocou alguma peça marca o shaper pra remontar
    [HarmonyPatch]
    internal static class BodyShaperEquipPatch
    {
        /// <summary>
        /// Matches every method declared on VisEquipment whose name starts with Set, ends with
        /// Equipped and returns bool, so one Postfix covers them all.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(VisEquipment)))
            {
                if (m.Name.StartsWith("Set") && m.Name.EndsWith("Equipped") && m.ReturnType == typeof(bool))
                    yield return m;
            }
        }

        static void Postfix(VisEquipment __instance, bool __result)
        {
            // A false result means nothing changed, so no rebuild is scheduled.
            if (!__result) return;
            BodyShaper bs = __instance.GetComponent<BodyShaper>();
            if (bs != null) bs.MarkDirty();
        }
    }

    internal static class Patches
    {
        internal static void Apply(Harmony h)
        {
            // The prefix and postfix arguments name private static methods of this class, which
            // HarmonyMethod looks up by name.
            TryPatch(h, typeof(Player), "Awake", null, "Player_Awake_Postfix");
            TryPatch(h, typeof(PlayerCustomizaton), "Update", null, "Customization_Update_Postfix");
            // This is a prefix, so ScalePanel handles the cancel before the game's own OnCancel
            // runs.
            TryPatch(h, typeof(PlayerCustomizaton), "OnCancel", "Customization_OnCancel_Prefix");
            TryPatch(h, typeof(PlayerCustomizaton), "OnApply", null, "Customization_OnApply_Postfix");
            TryPatch(h, typeof(Player), "CreateDeathEffects", null, "Player_CreateDeathEffects_Postfix");
            TryPatch(h, typeof(Ragdoll), "Awake", null, "Ragdoll_Awake_Postfix");

            // CreateClassProcessor reads each class's HarmonyPatch attributes. Each class sits in
            // its own try, so one failure does not block the other.
            foreach (Type t in new[] { typeof(BodyShaperClothPatch), typeof(BodyShaperEquipPatch) })
            {
                try { h.CreateClassProcessor(t).Patch(); }
                catch (Exception ex) { Plugin.Log.LogError(string.Format("Falha ao aplicar {0}: {1}", t.Name, ex)); }
            }
        }

        private static void TryPatch(Harmony h, Type type, string method, string prefix = null, string postfix = null)
        {
            try
            {
                // DeclaredMethod ignores inherited methods. A null result is logged as a warning
                // and that hook is skipped.
                MethodInfo m = AccessTools.DeclaredMethod(type, method);
                if (m == null)
                {
                    Plugin.Log.LogWarning(type.Name + "." + method + " não encontrado, patch ignorado.");
                    return;
                }
                h.Patch(m,
                    prefix != null ? new HarmonyMethod(typeof(Patches), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(Patches), postfix) : null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format("Falha ao patchear {0}.{1}: {2}", type.Name, method, ex));
            }
        }

        // cada jogador ganha o componente que aplica o tamanho
        private static void Player_Awake_Postfix(Player __instance)
        {
            if (__instance == null) return;
            if (__instance.GetComponent<ScaleBody>() == null) __instance.gameObject.AddComponent<ScaleBody>();
        }

        /// <summary>
        /// Resolved once when the class loads. If it is null, the ?.Invoke below yields null and
        /// the postfix returns early.
        /// </summary>
        private static readonly MethodInfo GetRagdollMethod = AccessTools.Method(typeof(Player), "GetRagdoll");

        // na morte, grava os dados do jogador no ragdoll pra ele ficar do mesmo tamanho
        private static void Player_CreateDeathEffects_Postfix(Player __instance)
        {
            try
            {
                if (__instance == null) return;
                string data = ScaleValues.GetPlayerData(__instance);
                // Empty player data means there is nothing to store on the ragdoll.
                if (string.IsNullOrEmpty(data)) return;
                Ragdoll ragdoll = GetRagdollMethod?.Invoke(__instance, null) as Ragdoll;
                if (ragdoll == null) return;
                // só grava se o ragdoll tiver um ZDO válido
                ZNetView zn = ragdoll.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid() && zn.GetZDO() != null)
                    zn.GetZDO().Set(ScaleValues.ZdoKey, data);
                // This runs even when the ZDO write was skipped.
                AddToRagdoll(ragdoll);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Tamanho no ragdoll: " + ex.Message); }
        }

        private static void Ragdoll_Awake_Postfix(Ragdoll __instance)
        {
            try { AddToRagdoll(__instance); }
            catch (Exception ex) { Plugin.Log.LogWarning("Tamanho no ragdoll: " + ex.Message); }
        }

        private static void AddToRagdoll(Ragdoll ragdoll)
        {
            // Only ragdolls with a VisEquipment, that is player bodies, get scaled.
            if (ragdoll == null || ragdoll.GetComponent<VisEquipment>() == null) return;
            ScaleBody sb = ragdoll.GetComponent<ScaleBody>();
            // A new ScaleBody applies on its first Update because its timer starts at zero. Since
            // both Ragdoll Awake and the death postfix call this, the second call finds the
            // component and only marks it dirty, so it rereads the data just written.
            if (sb == null) { ragdoll.gameObject.AddComponent<ScaleBody>(); return; }
            sb.MarkDirty();
        }

        private static void Customization_Update_Postfix(PlayerCustomizaton __instance)
        {
            // Exceptions from ScalePanel are logged and swallowed so they never break the game's
            // customization screen.
            try { ScalePanel.PostUpdate(__instance); }
            catch (Exception ex) { Plugin.Log.LogError(ex); }
        }

        private static void Customization_OnCancel_Prefix()
        {
            try { ScalePanel.OnCancel(); }
            catch (Exception ex) { Plugin.Log.LogError(ex); }
        }

        private static void Customization_OnApply_Postfix()
        {
            try { ScalePanel.OnApply(); }
            catch (Exception ex) { Plugin.Log.LogError(ex); }
        }
    }
}
