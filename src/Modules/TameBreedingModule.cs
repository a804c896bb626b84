/*
 * Rolls a weighted star tier for a tame's offspring when the tame becomes pregnant, then hands
 * that tier to the newborn at birth. A postfix on Procreation.MakePregnant looks for the in-range
 * matching partner with the most stars. It rolls the child tier from both parents' stars and
 * writes the level under a fixed hash key in the pregnant creature's ZDO. A transpiler on
 * Procreation.Procreate swaps its two Character.GetLevel calls for GetOffspringLevel, which reads
 * that key back. The ZDO entry is the only state the two patches share, so the mating patch must
 * run before birth for the rolled level to apply; otherwise the parent's own clamped level is
 * used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Weighted tame breeding. At mating time the offspring level is rolled from the
    /// star stages of both parents and stored in the pregnant parent's ZDO. At birth the
    /// stored level replaces the parent level that vanilla would hand to the offspring.
    /// </summary>
    internal sealed class TameBreedingModule : IQoLModule
    {
        /// <summary>
        /// Stable hash of a fixed string, so the same int key is computed in every session and on
        /// every peer; ZDO getters and setters take int keys.
        /// </summary>
        private static readonly int ChildLevelKey = StringExtensionMethods.GetStableHashCode("EncounterQoL.TameBreeding.ChildLevel");
        /// <summary>
        /// Static so the static Harmony patch methods can log. It is nulled on Shutdown, which is
        /// why every use checks for null first.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Owned by this module; UnpatchSelf in Shutdown removes only the patches registered under
        /// this instance's id.
        /// </summary>
        private Harmony _harmony;

        internal TameBreedingModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Tame Breeding";

        /// <summary>
        /// Registers both patch classes on one Harmony instance so Shutdown can remove them
        /// together.
        /// </summary>
        public void Initialize()
        {
            _harmony = new Harmony("com.taltavia.encounterqol.tamebreeding");
            _harmony.PatchAll(typeof(ProcreationMakePregnantPatch));
            _harmony.PatchAll(typeof(ProcreationBirthLevelPatch));
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            _log = null;
        }

        /// <summary>
        /// Maps a creature level to a star count in 0..2: level 1 or lower is 0 stars, level 2 is 1
        /// star, and level 3 and above all count as 2, so level 5 gives 2.
        /// </summary>
        private static int ToStars(int level)
        {
            if (level <= 1)
            {
                return 0;
            }

            return level == 2 ? 1 : 2;
        }

        /// <summary>
        /// Inverse of ToStars: 0 or fewer stars gives level 1, 1 star gives level 2, anything
        /// higher gives level 3, so results always stay in 1..3.
        /// </summary>
        private static int ToLevel(int stars)
        {
            if (stars <= 0)
            {
                return 1;
            }

            return stars == 1 ? 2 : 3;
        }

        /// <summary>
        /// Rolls the child's star count from an unordered pair of parent star counts. Sorting the
        /// pair into low and high makes (2, 0) and (0, 2) share one table row.
        /// </summary>
        private static int RollChildStars(int firstStars, int secondStars)
        {
            int low = Math.Min(firstStars, secondStars);
            int high = Math.Max(firstStars, secondStars);
            // Clamping both ends to 0..2 keeps out-of-range inputs on the defined rows; after this
            // only six pairs are possible.
            low = Math.Max(0, Math.Min(2, low));
            high = Math.Max(0, Math.Min(2, high));

            // One uniform roll in [0, 1] decides the outcome, and each branch compares it against
            // cumulative thresholds.
            float roll = UnityEngine.Random.value;

            if (low == 0 && high == 0)
            {
                // Two unstarred parents have a 5% chance of a 1-star child and otherwise produce
                // no stars.
                return roll < 0.05f ? 1 : 0;
            }

            if (low == 0 && high == 1)
            {
                return roll < 0.25f ? 1 : 0;
            }

            // For 0 and 2 stars, a roll below 0.10 gives 2 stars, 0.10 up to 0.60 gives 1 star
            // (50%), and the remaining 40% gives 0; a roll of 0.35 yields 1 star.
            if (low == 0 && high == 2)
            {
                if (roll < 0.10f) return 2;
                if (roll < 0.60f) return 1;
                return 0;
            }

            if (low == 1 && high == 1)
            {
                // Two 1-star parents never drop below 1 star and have a 5% chance of 2.
                return roll < 0.05f ? 2 : 1;
            }

            if (low == 1 && high == 2)
            {
                return roll < 0.25f ? 2 : 1;
            }

            // Only the (2, 2) pair reaches this line, and it always yields 2 stars.
            return 2;
        }

        /// <summary>
        /// Picks the partner whose stars are weighed against the parent's. It scans every character
        /// for one that has a matching GameObject name, lies within m_partnerCheckRange of the
        /// parent, and is ready to procreate if it has a Procreation component. It keeps the
        /// candidate with the most stars.
        /// </summary>
        private static Character FindHighestEligiblePartner(Procreation procreation, Character parent)
        {
            if (procreation == null || parent == null)
            {
                return null;
            }

            string partnerName;
            if (procreation.m_seperatePartner != null)
            {
                // Spawned instances carry Unity's "(Clone)" suffix, so the suffix is appended to
                // the prefab name to match live objects.
                partnerName = procreation.m_seperatePartner.name + "(Clone)";
            }
            else
            {
                // Without a separate partner prefab, the partner is matched by the parent's own
                // object name.
                partnerName = parent.gameObject.name;
            }

            List<Character> all = Character.GetAllCharacters();
            if (all == null)
            {
                return null;
            }

            Character best = null;
            int bestStars = -1;
            Vector3 pos = parent.transform.position;
            float range = procreation.m_partnerCheckRange;

            foreach (Character candidate in all)
            {
                if (candidate == null || candidate == parent)
                {
                    continue;
                }

                if (candidate.gameObject.name != partnerName)
                {
                    continue;
                }

                if (Vector3.Distance(pos, candidate.transform.position) > range)
                {
                    continue;
                }

                Procreation candidateProcreation = candidate.GetComponent<Procreation>();
                // Candidates without a Procreation component are still accepted; only those that
                // have one and report not ready are skipped.
                if (candidateProcreation != null && !candidateProcreation.ReadyForProcreation())
                {
                    continue;
                }

                int stars = ToStars(candidate.GetLevel());
                // Strict greater-than keeps the first candidate found on ties. Starting bestStars
                // at -1 lets a 0-star partner be chosen.
                if (stars > bestStars)
                {
                    bestStars = stars;
                    best = candidate;
                    // 2 is the highest value ToStars can return, so no later candidate can beat
                    // it.
                    if (bestStars >= 2)
                    {
                        break;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Runs on the pregnant creature after MakePregnant and writes the child level that
        /// GetOffspringLevel reads at birth. Both paths past the ZDO checks write the key,
        /// replacing any level left from an earlier pregnancy.
        /// </summary>
        private static void RecordPregnancyResult(Procreation procreation)
        {
            if (procreation == null)
            {
                return;
            }

            ZNetView view = procreation.GetComponent<ZNetView>();
            Character parent = procreation.GetComponent<Character>();
            if (view == null || !view.IsValid() || parent == null)
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return;
            }

            int parentStars = ToStars(parent.GetLevel());
            Character partner = FindHighestEligiblePartner(procreation, parent);
            if (partner == null)
            {
                // No eligible partner found: keep the single-parent tier.
                int fallbackLevel = ToLevel(parentStars);
                // Storing the parent's own tier means the child keeps the parent's star count,
                // capped at 2 stars (level 3).
                zdo.Set(ChildLevelKey, fallbackLevel);
                if (_log != null)
                {
                    _log.LogInfo("[TameBreeding] Pregnancy: " + parent.gameObject.name +
                                 " had no eligible partner to resolve; child remains " + parentStars + " star(s).");
                }

                return;
            }

            int partnerStars = ToStars(partner.GetLevel());
            // A 0-star parent with a 2-star partner and a roll of 0.05 gives 2 stars, which is
            // stored as level 3.
            int childStars = RollChildStars(parentStars, partnerStars);
            int childLevel = ToLevel(childStars);
            zdo.Set(ChildLevelKey, childLevel);

            if (_log != null)
            {
                _log.LogInfo("[TameBreeding] Pregnancy: " + parent.gameObject.name + " " + parentStars +
                             " star(s) + " + partnerStars + " star(s) -> " + childStars + " star(s).");
            }
        }

        /// <summary>
        /// Stands in for Character.GetLevel inside Procreation.Procreate, so it takes the Character
        /// the original call was made on and returns an int. It returns the level stored at mating
        /// when present and otherwise the parent's own level, both clamped to 1..3.
        /// </summary>
        private static int GetOffspringLevel(Character parent)
        {
            if (parent == null)
            {
                return 1;
            }

            int fallbackLevel = parent.GetLevel();
            // A level 5 parent with no stored value gives level 3 offspring.
            fallbackLevel = Math.Max(1, Math.Min(3, fallbackLevel));

            ZNetView view = parent.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return fallbackLevel;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return fallbackLevel;
            }

            // The default of 0 means nothing is stored, since ToLevel never produces a level below
            // 1.
            int storedLevel = zdo.GetInt(ChildLevelKey, 0);
            if (storedLevel < 1)
            {
                return fallbackLevel;
            }

            return Math.Max(1, Math.Min(3, storedLevel));
        }

        /// <summary>
        /// Compares module and metadata token as well as reference, so a MethodInfo in an
        /// instruction operand still matches when it is a different object for the same method.
        /// </summary>
        private static bool SameMethod(MethodInfo first, MethodInfo second)
        {
            if (first == null || second == null)
            {
                return false;
            }

            if (first == second)
            {
                return true;
            }

            return first.Module == second.Module && first.MetadataToken == second.MetadataToken;
        }

        [HarmonyPatch(typeof(Procreation), "MakePregnant")]
        private static class ProcreationMakePregnantPatch
        {
            /// <summary>
            /// Running as a postfix means the level is recorded only after the original
            /// MakePregnant has finished.
            /// </summary>
            private static void Postfix(Procreation __instance)
            {
                RecordPregnancyResult(__instance);
            }
        }

        /// <summary>
        /// Replaces the two parent GetLevel calls in Procreation.Procreate with the
        /// offspring level stored at mating time.
        /// </summary>
        [HarmonyPatch(typeof(Procreation), "Procreate")]
        private static class ProcreationBirthLevelPatch
        {
            /// <summary>
            /// Rewrites the IL only when exactly two parameterless GetLevel calls are found; if the
            /// lookups fail or the count differs, the method is returned unchanged.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
                MethodInfo getLevel = AccessTools.Method(typeof(Character), "GetLevel", Type.EmptyTypes);
                MethodInfo helper = AccessTools.Method(typeof(TameBreedingModule), "GetOffspringLevel");

                if (getLevel == null || helper == null)
                {
                    if (_log != null)
                    {
                        _log.LogError("Tame Breeding could not resolve its birth-level methods. Vanilla offspring inheritance will remain active.");
                    }

                    return codes;
                }

                int matches = 0;
                foreach (CodeInstruction instruction in codes)
                {
                    MethodInfo method = instruction.operand as MethodInfo;
                    if (SameMethod(method, getLevel))
                    {
                        matches++;
                    }
                }

                if (matches != 2)
                {
                    if (_log != null)
                    {
                        _log.LogError("Tame Breeding expected exactly 2 offspring GetLevel calls in Procreation.Procreate but found " + matches + ". Birth inheritance was left vanilla for safety.");
                    }

                    return codes;
                }

                foreach (CodeInstruction instruction in codes)
                {
                    MethodInfo method = instruction.operand as MethodInfo;
                    if (!SameMethod(method, getLevel))
                    {
                        continue;
                    }

                    // The instance call leaves its Character on the stack. The static
                    // GetOffspringLevel(Character) consumes that same argument and pushes an int,
                    // so the stack shape is unchanged. Call replaces any Callvirt because the
                    // helper is static.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = helper;
                }

                return codes;
            }
        }
    }
}
