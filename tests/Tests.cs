/*
 * The mod's jobs, through the mod as the stand-in loads it from this folder: loading, a worn hat's
 * reservoir ticked, taken off, spawned, inspected, saved and shown on the health tab, the work
 * scan, and the refill job.
 */
using System;
using System.IO;
using System.Reflection;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelleVex.Tests
{
    // ------------------------------------------------------------------
    // The game's part
    // ------------------------------------------------------------------
    internal static class Host
    {
        /// <summary>
        /// The static constructor runs once, before the first use of any Host member, so the mod is
        /// loaded a single time for the whole test run and every test class shares the resulting
        /// def databases and static state.
        /// </summary>
        static Host()
        {
            // Loaded here first, so the mod load reuses this assembly.
            _ = typeof(Comp_BeerHatDrip).Assembly;
            // Walks up from the test binary's folder until it finds a folder holding
            // About/About.xml. If none exists, GetDirectoryName eventually returns null and
            // Path.Combine throws.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "About", "About.xml")))
                root = Path.GetDirectoryName(root);
            LoadedModManager.LoadMod(root);
        }

        /// <summary>A new hat at the level on a new colonist at x, 0.</summary>
        public static Comp_BeerHatDrip Wear(Map map, string name, float level = 1f, int x = 0)
        {
            // The pawn is spawned before the hat is made and worn, so the hat's comp sees a wearer
            // that is already on the map.
            var pawn = (Pawn)GenSpawn.Spawn(new Pawn(name), new IntVec3(x, 0), map);
            var hat = (Apparel)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("TelleVex"));
            pawn.apparel.Wear(hat);
            Comp_BeerHatDrip drip = hat.GetComp<Comp_BeerHatDrip>();
            // Set after Wear, so this value replaces whatever level the comp started with.
            drip.beerLevel = level;
            return drip;
        }

        public static void Tick(Map map, int ticks)
        {
            // Runs one map tick per pass. Tests pass 250 where one drain step is wanted, and 200
            // to let a refill job finish.
            for (int i = 0; i < ticks; i++)
                map.DoSingleTick();
        }

        /// <summary>The wearer's hediff of the def.</summary>
        public static Hediff Find(Comp_BeerHatDrip drip, string defName) =>
            Wearer(drip).health.hediffSet.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed(defName));

        public static Pawn Wearer(Comp_BeerHatDrip drip) => ((Apparel)drip.parent).Wearer;
    }

    // ------------------------------------------------------------------
    // The reservoir
    // ------------------------------------------------------------------
    public class ReservoirTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh Map; pawns and
        /// hats never carry over between tests.
        /// </summary>
        private readonly Map map = new Map();

        [Fact]
        public void ModLoadsAndBindsItsJob()
        {
            Assert.Equal(typeof(JobDriver_RefillBeerHatOnPawn), BeerHatJobDefOf.RefillBeerHatOnPawn.driverClass);
            Assert.IsType<Apparel_BeerHat>(Host.Wear(map, "Alice").parent);
        }

        [Fact]
        public void WornHatDrainsBuzzesShowsLevelAndWears()
        {
            // Worked numbers: one step after 250 ticks takes 0.5/240 off a full hat, leaving about
            // 0.99792. The buzz is expected at 0.2 of that, about 0.19958. After 120000 more ticks
            // the indicator is gone, and after another 120000 the hat has 79 hit points.
            Comp_BeerHatDrip drip = Host.Wear(map, "Alice");
            Host.Tick(map, 250);
            float level = 1f - 0.5f / 240f;
            Assert.Equal(level, Host.Find(drip, "BeerHatLevel").Severity, 5);
            Assert.Equal(0.2f * level, Host.Find(drip, "AlcoholHigh").Severity, 5);
            Host.Tick(map, 120000);
            Assert.Null(Host.Find(drip, "BeerHatLevel"));
            Host.Tick(map, 120000);
            Assert.Equal(79, drip.parent.HitPoints);
        }

        [Fact]
        public void WithoutAlcoholHighTheTickDoesNothing()
        {
            Comp_BeerHatDrip drip = Host.Wear(map, "Alice");
            HediffDef alcohol = DefDatabase<HediffDef>.GetNamed("AlcoholHigh");
            DefDatabase<HediffDef>.AllDefsListForReading.Remove(alcohol);
            // The comp keeps the def in a static field from earlier tests, so the field is cleared
            // by reflection as well as removing the def. The def goes back into the database
            // before the asserts, so later tests still find it.
            typeof(Comp_BeerHatDrip).GetField("alcoholHighDef", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Host.Tick(map, 250);
            DefDatabase<HediffDef>.AllDefsListForReading.Add(alcohol);
            Assert.Equal(1f, drip.beerLevel);
            Assert.Empty(Host.Wearer(drip).health.hediffSet.hediffs);
        }

        [Fact]
        public void HigherBuzzKeptAndDamageInWholePoints()
        {
            Comp_BeerHatDrip drip = Host.Wear(map, "Alice");
            // Replacing props raises the damage rate, so only a few hundred ticks take whole hit
            // points: 78 after the first 250 ticks and 75 after the next 250.
            drip.props = new CompProperties_BeerHatDrip { damagePerDay = 600f };
            Host.Tick(map, 250);
            // A buzz set above what the hat gives must survive the next tick unchanged, as the
            // final assert checks.
            Host.Find(drip, "AlcoholHigh").Severity = 0.9f;
            Assert.Equal(78, drip.parent.HitPoints);
            Host.Tick(map, 250);
            Assert.Equal(75, drip.parent.HitPoints);
            Assert.Equal(0.9f, Host.Find(drip, "AlcoholHigh").Severity);
        }

        [Fact]
        public void IndicatorLeavesDeadOrUnequippedWearer()
        {
            // Alice's wearer is marked dead and Bob takes his hat off, one case each. After
            // another 250 ticks, Alice's indicator is gone and her level is still one step below
            // full, so nothing more drained. Bob keeps a single hediff, and his removed hat shows
            // an empty inspect string.
            Comp_BeerHatDrip alices = Host.Wear(map, "Alice"), bobs = Host.Wear(map, "Bob");
            Host.Tick(map, 250);
            Pawn bob = Host.Wearer(bobs);
            Host.Wearer(alices).Dead = true;
            bob.apparel.Remove((Apparel)bobs.parent);
            Host.Tick(map, 250);
            Assert.Null(Host.Find(alices, "BeerHatLevel"));
            Assert.Single(bob.health.hediffSet.hediffs);
            Assert.Equal(1f - 0.5f / 240f, alices.beerLevel, 5);
            Assert.Equal("", bobs.parent.GetInspectString());
        }

        [Fact]
        public void SaveLoadsAndFreshSpawnStripsIndicator()
        {
            // 0.456 less one step of 0.5/240 is about 0.4539, which the inspect string shows as
            // 45%.
            Comp_BeerHatDrip drip = Host.Wear(map, "Alice", 0.456f);
            Host.Tick(map, 250);
            Assert.Equal("Beer reservoir: 45%", drip.parent.GetInspectString());
            Pawn alice = Host.Wearer(drip);
            // Round-trips the worn hat through save and load. A bare thing element is also loaded,
            // to check the defaults of level 1 and a zero damage accumulator.
            var loaded = (Apparel)Scribe.LoadThing(Scribe.SaveThing(drip.parent), map, alice.Position);
            var bare = (Apparel)Scribe.LoadThing("<thing def=\"TelleVex\" />", map, alice.Position);
            FieldInfo damage = typeof(Comp_BeerHatDrip).GetField("damageAccumulator", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(drip.beerLevel, loaded.GetComp<Comp_BeerHatDrip>().beerLevel);
            Assert.Equal(damage.GetValue(drip), damage.GetValue(loaded.GetComp<Comp_BeerHatDrip>()));
            Assert.Equal(1f, bare.GetComp<Comp_BeerHatDrip>().beerLevel);
            Assert.Equal(0f, damage.GetValue(bare.GetComp<Comp_BeerHatDrip>()));
            // Both loaded hats sit on the ground at Alice's position and she still has two
            // hediffs. Respawning one of them leaves her with only one.
            Assert.Equal(2, alice.health.hediffSet.hediffs.Count);
            loaded.DeSpawn();
            GenSpawn.Spawn(loaded, alice.Position, map);
            Assert.Single(alice.health.hediffSet.hediffs);
        }

        [Fact]
        public void HealthTabShowsStagePercentAndLine()
        {
            // Adding one drain step makes the level exactly 0.73 after the 250 ticks, which the
            // label shows as 73%.
            Comp_BeerHatDrip drip = Host.Wear(map, "Alice", 0.73f + 0.5f / 240f);
            Host.Tick(map, 250);
            Hediff level = Host.Find(drip, "BeerHatLevel");
            Assert.Equal("beer hat (half full 73%)", level.Label);
            Assert.StartsWith("Or half empty", level.GetTooltip(null, false));
            // An unlabeled fifth stage.
            level.def = new HediffDef { stages = new() { new(), new(), new(), new(), new() } };
            level.Severity = 1f;
            Assert.Equal("100%", level.LabelInBrackets);
            Assert.StartsWith("This dumb hat", level.GetTooltip(null, false));
        }
    }

    // ------------------------------------------------------------------
    // Refilling: Bob, Alice with an empty hat, and three Beer
    // ------------------------------------------------------------------
    public class RefillTests
    {
        private readonly Map map = new Map();
        private readonly Pawn bob;
        private readonly Comp_BeerHatDrip drip;
        private readonly Thing beer;

        /// <summary>
        /// Every test starts with Bob at the origin, Alice at x 10 wearing an empty hat, and one
        /// stack of three Beer at (4, 3).
        /// </summary>
        public RefillTests()
        {
            bob = (Pawn)GenSpawn.Spawn(new Pawn("Bob"), new IntVec3(0, 0), map);
            drip = Host.Wear(map, "Alice", 0f, 10);
            beer = Beer(4);
        }

        /// <summary>Three Beer spawned at x, 3.</summary>
        private Thing Beer(int x)
        {
            Thing stack = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Beer"));
            stack.stackCount = 3;
            return GenSpawn.Spawn(stack, new IntVec3(x, 3), map);
        }

        [Fact]
        public void ScanFindsWearerAndNearestBeer()
        {
            // A second stack at (20, 3) is farther from Bob, so the scan must pick the stack at x
            // 4. Two Beer are asked for.
            Beer(20);
            Assert.True(bob.jobs.TryFindAndStartWork());
            Assert.Same(BeerHatJobDefOf.RefillBeerHatOnPawn, bob.jobs.curJob.def);
            Assert.Same(Host.Wearer(drip), bob.jobs.curJob.targetA.Thing);
            Assert.Same(beer, bob.jobs.curJob.targetB.Thing);
            Assert.Equal(2, bob.jobs.curJob.count);
        }

        [Fact]
        public void JobPoursTwoBeer()
        {
            // Console output is captured so the refill message can be checked. It is restored
            // before the asserts.
            TextWriter output = Console.Out;
            var console = new StringWriter();
            Console.SetOut(console);
            // Bob's own inventory Beer must stay untouched: after the job it is still one stack of
            // one. Two Beer leave the ground stack, taking it from 3 to 1, and the hat is full.
            bob.inventory.innerContainer.TryAdd(ThingMaker.MakeThing(beer.def));
            Host.Tick(map, 200);
            Console.SetOut(output);
            Assert.Equal(1f, drip.beerLevel);
            Assert.Equal(1, beer.stackCount);
            Assert.Equal(1, Assert.Single(bob.inventory.innerContainer).stackCount);
            Assert.Equal(6f, bob.skills.xpLearned[SkillDefOf.Crafting], 3);
            Assert.Contains("Bob refilled Alice's beer hat.", console.ToString());
        }

        [Fact]
        public void NoJobWithoutEmptyHatFreeBeerOrSameMap()
        {
            // Each guard is checked in turn, each one alone blocking the job: forbidden beer, beer
            // reserved for Carol's wearer, despawned beer, and a hat that is only half empty. A
            // wearer on another map is checked last.
            beer.forbidden = true;
            Assert.False(bob.jobs.TryFindAndStartWork());
            beer.forbidden = false;
            map.reservationManager.Reserve(Host.Wearer(Host.Wear(map, "Carol")), new Job(), beer, 2);
            Assert.False(bob.jobs.TryFindAndStartWork());
            beer.DeSpawn();
            Assert.False(bob.jobs.TryFindAndStartWork());
            Beer(6);
            drip.beerLevel = 0.5f;
            Assert.False(bob.jobs.TryFindAndStartWork());
            Assert.False(new WorkGiver_RefillBeerHat().HasJobOnThing(bob, Host.Wearer(Host.Wear(new Map(), "Dan", 0f))));
        }

        [Fact]
        public void JobEndsWhenWearerDespawns()
        {
            // Despawning Alice mid-job ends Bob's job before any beer is poured, so her level
            // stays at 0.
            Assert.True(bob.jobs.TryFindAndStartWork());
            Host.Wearer(drip).DeSpawn();
            Host.Tick(map, 200);
            Assert.Null(bob.jobs.curJob);
            Assert.Equal(0f, drip.beerLevel);
        }
    }
}
