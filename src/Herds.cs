using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RemoteChunk
{
    /// <summary>Tamed animals of one kind near a point, with a guess at what each one is waiting for.</summary>
    internal class Herd
    {
        public string Species;
        public int Adults;
        public int Young;
        public int Ready;
        public int Pregnant;
        public int Alarmed;
        public int Hungry;
        public int Crowded;
        public int NoPartner;
        /// <summary>Where each young one stands, remembered while its zone is loaded.</summary>
        public readonly List<Vector3> YoungAt = new List<Vector3>();
        /// <summary>How many of this kind are within reach, young ones included (the same count the game uses).</summary>
        public int Around;
        /// <summary>The game's per-herd limit.</summary>
        public int MaxCreatures;
        /// <summary>The game's herd radius; animals only count and breed close to each other.</summary>
        public float CheckRange;
        /// <summary>How close another adult has to be to count as a partner.</summary>
        public float PartnerRange;
    }

    /// <summary>The main reason a herd breeds or does not.</summary>
    internal enum Verdict
    {
        Breeding,
        OnlyYoung,
        PenFull,
        Hungry,
        Alarmed,
        NoPartner
    }

    /// <summary>
    /// Reads the game's own conditions for breeding from the objects in a zone, using SpawnSystem.GetNrOfInstances
    /// and the Procreation ranges, so the verdict matches what the game will do.
    /// </summary>
    internal static class Breeding
    {
        /// <summary>
        /// IsPregnant is not public, so it is bound once through Harmony into a delegate and reused
        /// for every adult.
        /// </summary>
        private static readonly Func<Procreation, bool> IsPregnant = AccessTools.MethodDelegate<Func<Procreation, bool>>(AccessTools.Method(typeof(Procreation), "IsPregnant"));
        private static readonly string[] Compass = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };

        /// <summary>Groups the tamed animals in these objects by kind and reports how their breeding is going.</summary>
        internal static List<Herd> Inspect(List<ZDO> zdos)
        {
            List<Herd> herds = new List<Herd>();
            ZNetScene scene = ZNetScene.instance;
            // Returns an empty list when no scene is loaded.
            if (scene == null)
            {
                return herds;
            }
            foreach (ZDO zdo in zdos)
            {
                ZNetView netView = scene.FindInstance(zdo);
                if (netView == null)
                {
                    continue;
                }
                Character character = netView.GetComponent<Character>();
                if (character == null || !character.IsTamed())
                {
                    continue;
                }
                Procreation procreation = netView.GetComponent<Procreation>();
                if (procreation == null)
                {
                    // Young ones have no Procreation; they are counted with the kind they grow into.
                    Growup growup = netView.GetComponent<Growup>();
                    if (growup != null)
                    {
                        // Falls back to the young one's own prefab name when no grown form is set,
                        // which gives it a herd of its own.
                        string grown = growup.m_grownPrefab != null ? growup.m_grownPrefab.name : Utils.GetPrefabName(netView.gameObject);
                        Herd herd = Find(herds, grown);
                        herd.Young++;
                        herd.YoungAt.Add(netView.transform.position);
                    }
                    continue;
                }
                Herd h = Find(herds, Utils.GetPrefabName(netView.gameObject));
                h.Adults++;
                h.MaxCreatures = procreation.m_maxCreatures;
                h.CheckRange = procreation.m_totalCheckRange;
                h.PartnerRange = procreation.m_partnerCheckRange;
                Vector3 position = netView.transform.position;
                GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                GameObject young = procreation.m_offspring != null ? scene.GetPrefab(procreation.m_offspring.name) : null;
                // Adults and young are counted with the game's own counter over the herd radius,
                // so the pen figure is the one the game itself compares against the limit.
                int here = Count(prefab, position, procreation.m_totalCheckRange, false) + Count(young, position, procreation.m_totalCheckRange, false);
                // Keeps the largest count seen from any adult, so the pen figure reflects the most
                // crowded spot in the herd rather than the last adult checked.
                h.Around = Mathf.Max(h.Around, here);
                // The checks below run in a fixed order and each adult lands in exactly one
                // bucket, so Ready, Pregnant, Alarmed, Hungry, Crowded and NoPartner always add up
                // to Adults.
                if (IsPregnant(procreation))
                {
                    h.Pregnant++;
                    continue;
                }
                BaseAI ai = netView.GetComponent<BaseAI>();
                if (ai != null && ai.IsAlerted())
                {
                    h.Alarmed++;
                    continue;
                }
                Tameable tameable = netView.GetComponent<Tameable>();
                if (tameable != null && tameable.IsHungry())
                {
                    // A hungry herd does not breed until fed, whatever the pen count.
                    h.Hungry++;
                    continue;
                }
                // The limit is tested against the count around this adult, not the herd total, so
                // one herd can hold both crowded and ready adults.
                if (here >= procreation.m_maxCreatures)
                {
                    // The game only breeds within the herd radius and stops at the limit there, so a pair standing in the
                    // open among a crowd of its kind keeps failing until there is room around them.
                    h.Crowded++;
                    continue;
                }
                bool separate = procreation.m_seperatePartner != null;
                // With a separate partner kind only that kind is counted; otherwise the adult's
                // own kind is counted, and the adult itself is among them.
                int partners = Count(separate ? procreation.m_seperatePartner : prefab, position, procreation.m_partnerCheckRange, true);
                // Because the adult counts itself, its own kind needs two to give one real
                // partner, while a separate partner kind needs only one.
                if (partners < (separate ? 1 : 2))
                {
                    h.NoPartner++;
                }
                else
                {
                    h.Ready++;
                }
            }
            // Largest herds come first, counting young as well; herds of equal size keep no
            // guaranteed order, since List.Sort is not stable.
            herds.Sort((a, b) => (b.Adults + b.Young).CompareTo(a.Adults + a.Young));
            return herds;
        }

        private static Herd Find(List<Herd> herds, string species)
        {
            foreach (Herd herd in herds)
            {
                if (herd.Species == species)
                {
                    return herd;
                }
            }
            Herd created = new Herd { Species = species };
            herds.Add(created);
            return created;
        }

        /// <summary>The main reason for the herd's state: breeding, or the most common obstacle.</summary>
        internal static Verdict GetVerdict(Herd herd)
        {
            // Checked first: a herd made only of young ones has no ranges or limit of its own to
            // report.
            if (herd.Adults == 0)
            {
                return Verdict.OnlyYoung;
            }
            // A single ready or pregnant adult is enough to call the herd breeding, whatever the
            // other adults are doing.
            if (herd.Ready + herd.Pregnant > 0)
            {
                return Verdict.Breeding;
            }
            // Picks the obstacle with the largest count. Ties go to the earlier one in the order
            // pen full, hungry, alarmed, no partner, because each later one must strictly beat it;
            // with Crowded 3 and Hungry 3 the result is pen full.
            Verdict verdict = Verdict.PenFull;
            int most = herd.Crowded;
            if (herd.Hungry > most)
            {
                verdict = Verdict.Hungry;
                most = herd.Hungry;
            }
            if (herd.Alarmed > most)
            {
                verdict = Verdict.Alarmed;
                most = herd.Alarmed;
            }
            if (herd.NoPartner > most)
            {
                verdict = Verdict.NoPartner;
            }
            return verdict;
        }

        internal static string Label(Verdict verdict)
        {
            switch (verdict)
            {
                case Verdict.Breeding:
                    return "Breeding";
                case Verdict.OnlyYoung:
                    return "Only young";
                case Verdict.PenFull:
                    return "Pen full";
                case Verdict.Hungry:
                    return "Hungry";
                case Verdict.Alarmed:
                    return "Alarmed";
                default:
                    return "No partner";
            }
        }

        internal static string Hint(Verdict verdict, Herd herd)
        {
            switch (verdict)
            {
                case Verdict.Breeding:
                    return "'ready' adults get pregnant by chance over the next minutes";
                case Verdict.OnlyYoung:
                    return "no adults of this kind here; the young grow up by themselves";
                case Verdict.PenFull:
                    // Adults and young count together.
                    return herd.MaxCreatures + " or more of this kind within " + herd.CheckRange.ToString("0") + " m, young included: "
                        + "move some to a pen at least " + herd.CheckRange.ToString("0") + " m away";
                case Verdict.Hungry:
                    return "they only breed when fed: put their food on the ground near them";
                case Verdict.Alarmed:
                    return "enemies nearby scare them; they calm down once it's quiet";
                default:
                    return "each needs another adult of its kind within " + herd.PartnerRange.ToString("0") + " m";
            }
        }

        /// <summary>The adult breakdown, zeros left out.</summary>
        internal static string AdultsText(Herd herd)
        {
            if (herd.Adults == 0)
            {
                return "no adults";
            }
            List<string> parts = new List<string>();
            Add(parts, herd.Ready, "ready");
            Add(parts, herd.Pregnant, "pregnant");
            Add(parts, herd.Hungry, "hungry");
            Add(parts, herd.Alarmed, "alarmed");
            Add(parts, herd.Crowded, "pen full");
            Add(parts, herd.NoPartner, "no partner");
            return herd.Adults + " adult" + (herd.Adults == 1 ? "" : "s") + ": " + string.Join(", ", parts);
        }

        internal static string YoungText(Herd herd)
        {
            return herd.Young != 0 ? herd.Young + " young" : "no young";
        }

        /// <summary>How full the pen is, null when there is nothing to say.</summary>
        internal static string PenText(Herd herd)
        {
            return herd.Adults != 0 ? herd.Around + "/" + herd.MaxCreatures + " in " + herd.CheckRange.ToString("0") + " m" : null;
        }

        /// <summary>The game's two conditions, null when there is nothing to say.</summary>
        internal static string Rule(Herd herd)
        {
            return herd.Adults != 0
                ? herd.Species + ": " + herd.MaxCreatures + " within " + herd.CheckRange.ToString("0") + " m, partner within " + herd.PartnerRange.ToString("0") + " m"
                : null;
        }

        /// <summary>The game will not breed more: what is there now counts against its limit.</summary>
        internal static bool PenFull(Herd herd)
        {
            // Uses the most crowded spot, so this can be true even while some adults elsewhere in
            // the herd are ready.
            return herd.Adults > 0 && herd.Around >= herd.MaxCreatures;
        }

        /// <summary>The informative part of one herd as a single sentence.</summary>
        internal static string Describe(Herd herd)
        {
            Verdict verdict = GetVerdict(herd);
            string line = herd.Species + ": " + Label(verdict) + " · " + AdultsText(herd) + " · " + YoungText(herd);
            string pen = PenText(herd);
            if (pen != null)
            {
                line += " · pen " + pen;
            }
            if (verdict != Verdict.Breeding)
            {
                line += " (" + Hint(verdict, herd) + ")";
            }
            return line;
        }

        /// <summary>Where the young ones are, as directions and distances from you.</summary>
        internal static string DescribeYoung(Herd herd, Vector3 from)
        {
            if (herd.YoungAt.Count == 0)
            {
                return null;
            }
            List<string> spots = new List<string>();
            int shown = 0;
            // Lists at most six positions; with 9 young the text ends in "3 more".
            while (shown < herd.YoungAt.Count && shown < 6)
            {
                Vector3 offset = herd.YoungAt[shown] - from;
                // The distance is measured on the ground plane only; height is reported
                // separately, and only when it is 2 m or more.
                float distance = new Vector2(offset.x, offset.z).magnitude;
                string spot = distance < 1f ? "where you stand" : distance.ToString("0") + " m " + Direction(offset) + " of you";
                if (Mathf.Abs(offset.y) >= 2f)
                {
                    spot += ", " + Mathf.Abs(offset.y).ToString("0") + " m " + (offset.y < 0f ? "below" : "above");
                }
                spots.Add(spot);
                shown++;
            }
            if (herd.YoungAt.Count > shown)
            {
                spots.Add((herd.YoungAt.Count - shown) + " more");
            }
            return herd.Species + " young: " + string.Join(" · ", spots);
        }

        private static string Direction(Vector3 offset)
        {
            // Atan2(x, z) gives 0° along +z and 90° along +x, so +z reads as north and +x as east.
            float angle = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
            // Shifts into 0–360, then rounds to the nearest 45° sector and wraps 8 back to 0, so
            // 350° falls to north. For example, -100° becomes 260°, which is 5.78 sectors,
            // rounding to 6: west.
            return Compass[Mathf.RoundToInt((angle + 360f) % 360f / 45f) % 8];
        }

        private static void Add(List<string> parts, int count, string what)
        {
            if (count > 0)
            {
                parts.Add(count + " " + what);
            }
        }

        /// <summary>The game's own counter for instances of a prefab around a point.</summary>
        private static int Count(GameObject prefab, Vector3 position, float range, bool readyOnly)
        {
            // Returns 0 when there is no prefab, such as a kind with no offspring set, so a
            // missing prefab never counts as a partner or adds to the pen.
            return prefab != null ? SpawnSystem.GetNrOfInstances(prefab, position, range, false, readyOnly) : 0;
        }
    }
}
