/*
 * The start: loads this mod folder through the stand-in as the game does, prints its defs, and
 * plays the hat: worn, saved and loaded, run dry, refilled by another colonist, and taken off.
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace TelleVex.Example
{
    // ------------------------------------------------------------------
    // The start
    // ------------------------------------------------------------------
    public static class Program
    {
        private static readonly Map map = new Map();
        private static Pawn alice;
        private static Apparel hat;

        public static void Main()
        {
            string root = AppContext.BaseDirectory;
            // Climbs one parent folder at a time from the output folder until a folder holds
            // About/About.xml. The run must therefore start somewhere beneath the mod folder, and
            // that folder is then loaded as the mod root.
            while (!File.Exists(Path.Combine(root, "About", "About.xml")))
                root = Path.GetDirectoryName(root);
            string name = LoadedModManager.LoadMod(root);
            ThingDef hatDef = DefDatabase<ThingDef>.GetNamed("TelleVex");
            HediffDef levelDef = DefDatabase<HediffDef>.GetNamed("BeerHatLevel");
            CompProperties props = hatDef.comps[0];
            // The job def is read by reflection from the assembly that holds the hat's thing
            // class. Its static field is filled only by the def binding inside LoadMod, so this
            // read has to come after LoadMod.
            var jobDef = (JobDef)hatDef.thingClass.Assembly.GetType("TelleVex.BeerHatJobDefOf").GetField("RefillBeerHatOnPawn").GetValue(null);
            Console.WriteLine($"Loaded {name} from {root}\nThingDef {hatDef.defName}: {hatDef.thingClass}, ticker {hatDef.tickerType}"
                + $"\n  comp {props.compClass} from {props.GetType()}: "
                + string.Join(", ", props.GetType().GetFields().Select(f => f.Name + " " + f.GetValue(props)))
                + $"\nHediffDef {levelDef.defName}: {levelDef.hediffClass}, stages "
                + string.Join(", ", levelDef.stages.Select(s => s.label + " from " + s.minSeverity))
                + $"\nBeerHatJobDefOf.RefillBeerHatOnPawn: JobDef {jobDef.defName}, driver {jobDef.driverClass}");
            foreach (WorkGiverDef giverDef in DefDatabase<WorkGiverDef>.AllDefsListForReading)
                Console.WriteLine($"WorkGiverDef {giverDef.defName}: {giverDef.Worker.GetType()}");

            // Bob stands at (0,0) and the Beer at (4,3), so the Beer is 5 cells from Bob and about
            // 6.7 from Alice at (10,0).
            var bob = (Pawn)GenSpawn.Spawn(new Pawn("Bob"), new IntVec3(0, 0), map);
            alice = (Pawn)GenSpawn.Spawn(new Pawn("Alice"), new IntVec3(10, 0), map);
            Thing beer = GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Beer")), new IntVec3(4, 3), map);
            beer.stackCount = 5;
            hat = (Apparel)ThingMaker.MakeThing(hatDef);
            alice.apparel.Wear(hat);
            // Rare ticks run only when ticksGame is a multiple of 250, so tick 250 is the first
            // one in which the worn hat's comps run CompTickRare.
            Show("Alice wears the hat; Bob and 5 Beer are on the map:", () => map.ticksGame == 250);
            // 60000 ticks is the length that Show divides by to print days, so this state prints
            // as Day 1.00.
            Show("A day later:", () => map.ticksGame == 60000);
            // The hat comes off before loading because LoadThing makes a new hat and spawns it at
            // Alice's cell with respawningAfterLoad true. Wear then takes that new hat off the map
            // again, and the old hat object is no longer referenced.
            string save = Scribe.SaveThing(hat);
            alice.apparel.Remove(hat);
            hat = (Apparel)Scribe.LoadThing(save, map, alice.Position);
            alice.apparel.Wear(hat);
            Show("Saved, loaded and worn again; a rare tick later:", () => map.ticksGame == 60250);
            // Ticks, with no tick limit, until Alice carries no hediff of the BeerHatLevel def.
            Show("The reservoir runs dry:", () => alice.health.hediffSet.GetFirstHediffOfDef(levelDef) == null);
            // Bob looks for work only on ticks when he has no job. The condition needs both some
            // Beer gone from the stack and his job ended, so it keeps ticking while he is still
            // working.
            Show("Bob's work scan finds the empty hat:", () => beer.stackCount < 5 && bob.jobs.curJob == null);
            Console.WriteLine($"Beer left on the map: {beer.stackCount}, in Bob's inventory: {bob.inventory.innerContainer.Count}, "
                + $"Bob's Crafting XP: {bob.skills.xpLearned[SkillDefOf.Crafting]:0.00}");
            // Keeps ticking the worn hat until its hit points drop below 80.
            Show("Worn on until it loses a hit point:", () => hat.HitPoints < 80);
            alice.apparel.TryDrop(hat);
            // The condition holds at once, so no tick runs and only the state right after the drop
            // is printed.
            Show("Alice drops the hat:", () => true);
        }

        /// <summary>Prints the title, ticks the map until the condition holds and prints what a player sees.</summary>
        private static void Show(string title, Func<bool> done)
        {
            Console.WriteLine("\n" + title);
            // done is checked before each tick, so a condition that already holds prints without
            // ticking.
            while (!done())
                map.DoSingleTick();
            // Days are ticks divided by 60000 as a float; for example, 60250 ticks print as 1.00.
            Console.WriteLine($"Day {map.ticksGame / 60000f:0.00}: inspect \"{hat.GetInspectString()}\", hit points {hat.HitPoints}");
            // Lists every hediff Alice has, not only those that come from the hat.
            foreach (Hediff hediff in alice.health.hediffSet.hediffs)
                Console.WriteLine($"  Alice: {hediff.Label}, severity {hediff.Severity:0.00}; tooltip: {hediff.GetTooltip(alice, false)}");
        }
    }
}
