/*
 * Runs a worn hat's beer reservoir on each rare tick. While a living pawn wears the hat, the
 * reservoir drains, the hat takes deterioration damage, the wearer's alcohol severity is raised
 * toward a share of the level, and a level-indicator hediff on the wearer mirrors the reservoir.
 * Both hediff defs are looked up by name and cached in static fields shared by every hat. The comp
 * remembers its last wearer so the indicator can be stripped once the hat is off or respawned, and
 * it saves the level, pending damage and that wearer. Nothing here refills the reservoir; it
 * starts full and outside code resets beerLevel.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace TelleVex
{
    // ------------------------------------------------------------------
    // Component properties
    // ------------------------------------------------------------------
    public class CompProperties_BeerHatDrip : CompProperties
    {
        /// <summary>Alcohol severity held at a full reservoir.</summary>
        public float targetSeverity = 0.2f;

        /// <summary>Reservoir level lost per full day of being worn.</summary>
        public float drainPerDay = 0.5f;

        /// <summary>Hat durability lost per full day worn.</summary>
        public float damagePerDay = 0.25f;

        /// <summary>
        /// Binds these properties to Comp_BeerHatDrip, so a def using them gets that comp.
        /// </summary>
        public CompProperties_BeerHatDrip()
        {
            compClass = typeof(Comp_BeerHatDrip);
        }
    }

    // ------------------------------------------------------------------
    // Comp — a beer reservoir.
    //
    // The hat drips alcohol from a reservoir that is refilled with real
    // beer. While the reservoir holds beer the wearer is held at a mild,
    // persistent buzz proportional to its level; as it drains the effect
    // fades; when it is empty the hat must be refilled with actual beer.
    // ------------------------------------------------------------------
    public class Comp_BeerHatDrip : ThingComp
    {
        /// <summary>
        /// Game ticks between CompTickRare calls; each per-tick rate is multiplied by it.
        /// </summary>
        private const float RareTickInterval = 250f;
        /// <summary>
        /// Ticks in one game day, used to turn the per-day props into per-rare-tick steps.
        /// </summary>
        private const float TicksPerDay = 60000f;

        /// <summary>
        /// Static, so each def is resolved once and shared by all hats; a failed lookup stays null
        /// and is retried on the next rare tick.
        /// </summary>
        private static HediffDef alcoholHighDef;
        private static HediffDef beerHatLevelDef;

        /// <summary>Current reservoir level, 0 (empty) .. 1 (full).</summary>
        public float beerLevel = 1f;

        /// <summary>
        /// Fractional durability owed. DegradeHat deals only whole points and carries the remainder
        /// over, across saves too.
        /// </summary>
        private float damageAccumulator;
        /// <summary>
        /// Saved by reference so the indicator can be cleared from this pawn after the hat has left
        /// them.
        /// </summary>
        private Pawn lastWearer;

        private CompProperties_BeerHatDrip Props => (CompProperties_BeerHatDrip)props;

        // ------------------------------------------------------------
        // Drain, drip, hold — at rare tick
        // ------------------------------------------------------------
        public override void CompTickRare()
        {
            base.CompTickRare();

            // Acts only when the parent is apparel; only apparel can have a wearer.
            if (!(parent is Apparel apparel))
                return;

            Pawn wearer = apparel.Wearer;
            // Not worn, or the wearer is dead: strip the indicator from whoever wore it last and
            // stop, so the reservoir drains only while worn.
            if (wearer == null || wearer.Dead || wearer.health == null)
            {
                RemoveLevelHediff(lastWearer);
                lastWearer = null;
                return;
            }

            lastWearer = wearer;

            if (alcoholHighDef == null)
                alcoholHighDef = DefDatabase<HediffDef>.GetNamedSilentFail("AlcoholHigh");
            // Without the alcohol def the whole tick is skipped, drain and damage included.
            if (alcoholHighDef == null)
                return;

            // This def is optional: if it stays null, SyncLevelHediff and RemoveLevelHediff do
            // nothing.
            if (beerHatLevelDef == null)
                beerHatLevelDef = DefDatabase<HediffDef>.GetNamedSilentFail("BeerHatLevel");

            // Drain runs before the hold, so the severity set this tick already reflects the
            // lowered level.
            DrainBeer();
            DegradeHat();
            HoldAlcoholSeverity(wearer);
            SyncLevelHediff(wearer);
        }

        /// <summary>The reservoir slowly empties over the day worn.</summary>
        private void DrainBeer()
        {
            // With the defaults, 0.5 / 60000 * 250 ≈ 0.00208 per rare tick, so a full reservoir
            // empties after 480 rare ticks, two days of wear; the clamp then keeps it at 0.
            beerLevel -= (Props.drainPerDay / TicksPerDay) * RareTickInterval;
            beerLevel = Mathf.Clamp01(beerLevel);
        }

        /// <summary>Hat durability degrades slowly over a day worn.</summary>
        private void DegradeHat()
        {
            // With damagePerDay 0.25 this adds about 0.00104 per rare tick and reaches 1 after 960
            // rare ticks, four days, when one hit point is taken.
            damageAccumulator += (Props.damagePerDay / TicksPerDay) * RareTickInterval;
            if (damageAccumulator >= 1f)
            {
                // Floors so only whole points are dealt; a large damagePerDay can deal several in
                // one tick.
                int amount = Mathf.FloorToInt(damageAccumulator);
                damageAccumulator -= amount;

                parent.TakeDamage(new DamageInfo(
                    DamageDefOf.Deterioration,
                    amount,
                    0f,
                    -1f,
                    null,   // instigator
                    null,   // hitPart — whole-item, no body part
                    null,   // weapon
                    DamageInfo.SourceCategory.ThingOrUnknown,
                    null,   // intendedTarget
                    true,   // instigatorGuilty
                    true,   // spawnFilth
                    QualityCategory.Normal,
                    true,   // checkForJobOverride
                    false   // preventCascade
                ));
            }
        }

        /// <summary>
        /// Holds the wearer at a mild buzz proportional to how much beer is
        /// left in the reservoir. Never lowers an existing higher severity,
        /// and only lets the buzz settle off as the reservoir runs down.
        /// </summary>
        private void HoldAlcoholSeverity(Pawn wearer)
        {
            // Scales with the level: a half-full reservoir with the default 0.2 targets 0.1.
            float targetSeverity = Props.targetSeverity * beerLevel;
            if (targetSeverity <= 0f)
                return; // empty reservoir: nothing to hold — the buzz fades

            Hediff existing = wearer.health.hediffSet.GetFirstHediffOfDef(alcoholHighDef);
            if (existing == null)
            {
                Hediff hediff = HediffMaker.MakeHediff(alcoholHighDef, wearer);
                hediff.Severity = targetSeverity;
                wearer.health.AddHediff(hediff);
            }
            else if (existing.Severity < targetSeverity)
            {
                // Only raise, never lower — preserves a higher dose from
                // actually drinking while the hat is worn.
                existing.Severity = targetSeverity;
            }
        }

        /// <summary>Mirrors the beer level onto the on-body level-indicator hediff.</summary>
        private void SyncLevelHediff(Pawn wearer)
        {
            if (beerHatLevelDef == null)
                return;

            Hediff levelHediff = wearer.health.hediffSet.GetFirstHediffOfDef(beerHatLevelDef);
            // At 0 the indicator is removed rather than shown at 0%.
            if (beerLevel <= 0f)
            {
                // Empty reservoir: the indicator is removed.
                if (levelHediff != null)
                    wearer.health.RemoveHediff(levelHediff);
                return;
            }
            if (levelHediff == null)
            {
                Hediff hediff = HediffMaker.MakeHediff(beerHatLevelDef, wearer);
                hediff.Severity = beerLevel;
                wearer.health.AddHediff(hediff);
            }
            else
            {
                levelHediff.Severity = beerLevel;
            }
        }

        /// <summary>
        /// Public wrapper so the apparel class can clear the indicator on unequip.
        /// </summary>
        public void RemoveLevelHediffPublic(Pawn wearer) => RemoveLevelHediff(wearer);

        private void RemoveLevelHediff(Pawn wearer)
        {
            // Returns quietly on a null pawn, the case when lastWearer was never set or was
            // already cleared.
            if (beerHatLevelDef == null || wearer == null || wearer.health == null)
                return;

            Hediff levelHediff = wearer.health.hediffSet.GetFirstHediffOfDef(beerHatLevelDef);
            if (levelHediff != null)
                wearer.health.RemoveHediff(levelHediff);
        }

        // ------------------------------------------------------------
        // fresh spawn: clear the indicator from the previous wearer
        // ------------------------------------------------------------
        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            // On a fresh spawn the hat is on the map, not worn, so any indicator left on the last
            // wearer is stale. A load keeps lastWearer intact.
            if (!respawningAfterLoad)
            {
                RemoveLevelHediff(lastWearer);
                lastWearer = null;
            }
        }

        // ------------------------------------------------------------
        // inspect panel: show beer level while worn
        // ------------------------------------------------------------
        public override string CompInspectStringExtra()
        {
            if (parent is Apparel apparel && apparel.Wearer != null)
            {
                // Rounds to a whole percent: a level of 0.456 shows as 46%.
                int pct = Mathf.RoundToInt(beerLevel * 100f);
                return "Beer reservoir: " + pct + "%";
            }

            // Null adds no line while the hat is unworn.
            return null;
        }

        // ------------------------------------------------------------
        // Static helpers
        // ------------------------------------------------------------
        public static Comp_BeerHatDrip GetFrom(Apparel hat)
        {
            // A null hat yields null, and so does a hat without this comp.
            return hat?.GetComp<Comp_BeerHatDrip>();
        }

        // ------------------------------------------------------------
        // save
        // ------------------------------------------------------------
        public override void PostExposeData()
        {
            base.PostExposeData();
            // These defaults load a save that lacks the keys as full, with no pending damage.
            Scribe_Values.Look(ref beerLevel, "beerLevel", 1f);
            Scribe_Values.Look(ref damageAccumulator, "damageAccumulator", 0f);
            Scribe_References.Look(ref lastWearer, "lastWearer");
        }
    }
}
