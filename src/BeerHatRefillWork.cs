/*
 * Lets colonists refill empty beer hats. The work giver offers each spawned free colonist who
 * wears a TelleVex hat whose reservoir is at 0, pairs them with the nearest reachable, reservable
 * Beer, and builds a job with the wearer as target A, the beer as target B and a count of two. The
 * job driver reserves both, takes the beer into the worker's inventory, walks to the wearer and
 * pours for a timed delay. It then sets the hat's level back to full and removes beer from the
 * inventory. The JobDef is resolved through the DefOf class.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace TelleVex
{
    // ------------------------------------------------------------------
    // DefOf for our custom job
    // ------------------------------------------------------------------
    [DefOf]
    public static class BeerHatJobDefOf
    {
        /// <summary>
        /// Filled from the JobDef whose defName matches this field's name.
        /// </summary>
        public static JobDef RefillBeerHatOnPawn;

        static BeerHatJobDefOf()
        {
            // Lets the game warn if this class is read before defs are bound.
            DefOfHelper.EnsureInitializedInCtor(typeof(BeerHatJobDefOf));
        }
    }

    // ------------------------------------------------------------------
    // WorkGiver: find colonists wearing an empty beer hat and pair them
    // with a Beer stack to refill it.
    // ------------------------------------------------------------------
    public class WorkGiver_RefillBeerHat : WorkGiver_Scanner
    {
        /// <summary>
        /// Amount of Beer reserved and picked up per refill; it becomes job.count.
        /// </summary>
        private const int BeerRequired = 2;

        public override IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn)
        {
            // Scan all free colonists on the map for a worn beer hat
            // whose reservoir is empty.
            foreach (Pawn colonist in pawn.Map.mapPawns.FreeColonistsSpawned)
            {
                // Yields the wearer, not the hat, so the job targets the pawn and the hat is
                // looked up again later.
                if (FindEmptyHat(colonist) != null)
                    yield return colonist;
            }
        }

        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false)
        {
            if (!(t is Pawn wearer))
                return false;
            // Beer search and reach use the worker's map, so a wearer on another map is rejected.
            if (wearer.Map != pawn.Map)
                return false;

            if (FindEmptyHat(wearer) == null)
                return false;

            // Deadly tolerance lets the path cross any danger level.
            if (!pawn.CanReserveAndReach(wearer, PathEndMode.Touch, Danger.Deadly))
                return false;

            // JobOnThing repeats this search, so the job takes whichever stack is closest at that
            // moment.
            return FindBeer(pawn, BeerRequired) != null;
        }

        public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false)
        {
            if (!(t is Pawn wearer))
                return null;

            if (FindEmptyHat(wearer) == null)
                return null;

            Thing beer = FindBeer(pawn, BeerRequired);
            if (beer == null)
                return null;

            Job job = JobMaker.MakeJob(
                BeerHatJobDefOf.RefillBeerHatOnPawn,
                wearer,
                beer
            );
            // Read by the driver's reservation and pickup steps.
            job.count = BeerRequired;
            return job;
        }

        /// <summary>
        /// Find an actually-worn beer hat on this pawn whose comp is empty —
        /// i.e. dried out and in need of a refill from a stack of Beer.
        /// </summary>
        public static Apparel FindEmptyHat(Pawn wearer)
        {
            if (wearer?.apparel == null)
                return null;

            foreach (Apparel worn in wearer.apparel.WornApparel)
            {
                // Hats are matched by def name, so other apparel that carries the comp is ignored.
                if (worn.def.defName != "TelleVex")
                    continue;
                var comp = Comp_BeerHatDrip.GetFrom(worn);
                // Returns the first empty one; a partly full hat is passed over.
                if (comp != null && comp.beerLevel <= 0f)
                    return worn;
            }

            return null;
        }

        private static Thing FindBeer(Pawn pawn, int count)
        {
            ThingDef beerDef = DefDatabase<ThingDef>.GetNamedSilentFail("Beer");
            if (beerDef == null)
                return null;

            // Searches up to 9999 cells. The validator skips forbidden beer and requires that one
            // pawn can reserve count items of the stack.
            return GenClosest.ClosestThingReachable(
                pawn.Position,
                pawn.Map,
                ThingRequest.ForDef(beerDef),
                PathEndMode.ClosestTouch,
                TraverseParms.For(pawn),
                9999f,
                t => !t.IsForbidden(pawn) && pawn.CanReserve(t, 1, count),
                null
            );
        }
    }

    // ------------------------------------------------------------------
    // JobDriver: carry beer over, pour it into the wearer's empty hat
    // and fill the reservoir. Runs at the wearer's position.
    // ------------------------------------------------------------------
    public class JobDriver_RefillBeerHatOnPawn : JobDriver
    {
        private const TargetIndex WearerIndex = TargetIndex.A;
        private const TargetIndex BeerIndex = TargetIndex.B;
        private const int WorkTicks = 120; // 2 seconds at normal speed

        private Pawn Wearer => (Pawn)job.GetTarget(WearerIndex).Thing;
        private Thing Beer => job.GetTarget(BeerIndex).Thing;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // The wearer is reserved for one pawn and the beer for job.count items of its stack;
            // both must succeed for the job to start.
            return pawn.Reserve(Wearer, job, 1, -1, null, errorOnFailed) &&
                   pawn.Reserve(Beer, job, 1, job.count, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            // Ends the whole job if the wearer despawns at any point.
            this.FailOnDespawnedOrNull(WearerIndex);

            // Phase 1: go to the beer, pick it up.
            yield return Toils_Goto.GotoThing(BeerIndex, PathEndMode.ClosestTouch)
                .FailOnDespawnedNullOrForbidden(BeerIndex);
            // Takes job.count items into the worker's inventory, and the finish step later removes
            // beer from there.
            yield return Toils_Haul.TakeToInventory(BeerIndex, job.count);

            // Phase 2: walk to wearer.
            yield return Toils_Goto.GotoThing(WearerIndex, PathEndMode.Touch);

            // Phase 3: pour at their location — visible work.
            Toil pour = ToilMaker.MakeToil("RefillBeerHat");
            // Stops any leftover movement so the pour happens in place.
            pour.initAction = () => pawn.pather.StopDead();
            pour.tickAction = () =>
            {
                // Adds 0.05 crafting XP per tick, about 6 over the 120-tick pour, when the worker
                // has skills.
                pawn.skills?.Learn(SkillDefOf.Crafting, 0.05f);
            };
            pour.defaultCompleteMode = ToilCompleteMode.Delay;
            pour.defaultDuration = WorkTicks;
            // The progress bar is drawn at the wearer.
            pour.WithProgressBarToilDelay(WearerIndex);
            yield return pour;

            // Phase 4: apply the effect.
            Toil finish = ToilMaker.MakeToil("FinishRefill");
            finish.initAction = () =>
            {
                // Fills the first hat of the def that has the comp, whether or not it was still
                // empty, then stops.
                foreach (Apparel hat in Wearer.apparel.WornApparel)
                {
                    if (hat.def.defName != "TelleVex") continue;
                    var comp = Comp_BeerHatDrip.GetFrom(hat);
                    if (comp != null)
                    {
                        comp.beerLevel = 1f;
                        break;
                    }
                }

                // Consume the beer.
                Thing beerToConsume = pawn.inventory?.innerContainer
                    .FirstOrDefault(t => t.def.defName == "Beer");
                // Takes job.count items from the first inventory thing of def Beer; if none is
                // found, the hat is still refilled.
                if (beerToConsume != null)
                    pawn.inventory.innerContainer.Take(beerToConsume, job.count);

                // Non-historical, so it is shown but not kept in the message history.
                Messages.Message(
                    pawn.LabelShort + " refilled " + Wearer.LabelShort + "'s beer hat.",
                    Wearer,
                    MessageTypeDefOf.PositiveEvent,
                    historical: false
                );
            };
            finish.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return finish;
        }
    }
}
