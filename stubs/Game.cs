/*
 * Stand-in for the game, not the game itself: the members the mod calls, and the host's part that
 * loads a mod folder, makes, spawns, ticks, saves and loads things, and runs work scans and jobs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Verse
{
    // ------------------------------------------------------------------
    // Defs, loading a mod folder, saving and loading, messages
    // ------------------------------------------------------------------
    public class Def
    {
        public string defName;
        public string label;
    }

    public enum TickerType
    {
        Normal,
        Rare
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public TickerType tickerType;
        public Dictionary<string, float> statBases = new();
        public List<CompProperties> comps = new();
    }

    public static class DefDatabase<T> where T : Def
    {
        public static List<T> AllDefsListForReading { get; } = new();

        public static void Add(T def) => AllDefsListForReading.Add(def);

        public static T GetNamedSilentFail(string defName) => AllDefsListForReading.FirstOrDefault(d => d.defName == defName);

        /// <summary>
        /// On an unknown name this stub throws InvalidOperationException, unlike RimWorld, whose
        /// GetNamed logs an error and returns null.
        /// </summary>
        public static T GetNamed(string defName) => AllDefsListForReading.First(d => d.defName == defName);
    }

    public static class LoadedModManager
    {
        public static string LoadMod(string rootDir)
        {
            var assemblies = new List<Assembly> { typeof(Def).Assembly };
            foreach (string file in Directory.GetFiles(Path.Combine(rootDir, "Assemblies"), "*.dll"))
            {
                // An assembly already in the process is not loaded a second time.
                string name = AssemblyName.GetAssemblyName(file).Name;
                assemblies.Add(AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                    ?? Assembly.LoadFrom(file));
            }
            using (Stream core = typeof(Def).Assembly.GetManifestResourceStream("CoreDefs.xml"))
                LoadDefs(XElement.Load(core), assemblies);
            foreach (string file in Directory.GetFiles(Path.Combine(rootDir, "Defs"), "*.xml", SearchOption.AllDirectories))
                LoadDefs(XElement.Load(file), assemblies);
            DefOfHelper.BindDefs(assemblies);
            return (string)XElement.Load(Path.Combine(rootDir, "About", "About.xml")).Element("name");
        }

        private static void LoadDefs(XElement root, List<Assembly> assemblies)
        {
            foreach (XElement node in root.Elements())
            {
                Type defType = assemblies.SelectMany(a => a.GetTypes()).First(t => t.Name == node.Name.LocalName && typeof(Def).IsAssignableFrom(t));
                typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("Add").Invoke(null, new[] { Parse(node, defType) });
            }
        }

        private static object Parse(XElement node, Type type)
        {
            if ((string)node.Attribute("Class") is string className)
                type = TypeNamed(className);
            if (type == typeof(string))
                return node.Value;
            if (type == typeof(Type))
                return TypeNamed(node.Value);
            if (type.IsEnum)
                return Enum.Parse(type, node.Value);
            if (type.IsPrimitive)
                return Convert.ChangeType(node.Value, type, CultureInfo.InvariantCulture);
            object obj = Activator.CreateInstance(type);
            foreach (XElement child in node.Elements())
            {
                if (obj is IList list)
                    list.Add(Parse(child, type.GetGenericArguments()[0]));
                else if (obj is IDictionary dictionary)
                    dictionary[child.Name.LocalName] = Parse(child, type.GetGenericArguments()[1]);
                else if (type.GetField(child.Name.LocalName) is FieldInfo field)
                    field.SetValue(obj, Parse(child, field.FieldType));
            }
            return obj;
        }

        private static Type TypeNamed(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).First(t => t != null);
    }

    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        ResolvingCrossRefs
    }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;
        internal static Map map;

        public static string SaveThing(ThingWithComps thing)
        {
            node = new XElement("thing", new XAttribute("def", thing.def.defName));
            mode = LoadSaveMode.Saving;
            thing.ExposeData();
            mode = LoadSaveMode.Inactive;
            return node.ToString();
        }

        public static Thing LoadThing(string xml, Map map, IntVec3 loc)
        {
            node = XElement.Parse(xml);
            Scribe.map = map;
            var thing = (ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed((string)node.Attribute("def")));
            mode = LoadSaveMode.LoadingVars;
            thing.ExposeData();
            mode = LoadSaveMode.ResolvingCrossRefs;
            thing.ExposeData();
            mode = LoadSaveMode.Inactive;
            return GenSpawn.Spawn(thing, loc, map, true);
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.node.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = Scribe.node.Element(label) is XElement saved
                    ? (T)Convert.ChangeType(saved.Value, typeof(T), CultureInfo.InvariantCulture)
                    : defaultValue;
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : Thing
        {
            if (Scribe.mode == LoadSaveMode.Saving && refee != null)
                Scribe.node.Add(new XElement(label, refee.GetUniqueLoadID()));
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                string id = (string)Scribe.node.Element(label);
                // In this stub a reference resolves only against pawns spawned on the map, so any
                // other referenced thing loads as null. The game resolves any saved load ID.
                refee = Scribe.map.mapPawns.AllPawnsSpawned.FirstOrDefault(p => p.GetUniqueLoadID() == id) as T;
            }
        }
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string str) => string.IsNullOrEmpty(str);
    }

    public static class Messages
    {
        public static void Message(string text, Thing lookTarget, MessageTypeDef def, bool historical = true) =>
            Console.WriteLine(text);
    }

    // ------------------------------------------------------------------
    // Things, their comps and spawning
    // ------------------------------------------------------------------
    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void CompTickRare()
        {
        }

        public virtual void PostSpawnSetup(bool respawningAfterLoad)
        {
        }

        public virtual string CompInspectStringExtra() => null;

        public virtual void PostExposeData()
        {
        }
    }

    public class Thing
    {
        private static int nextID;

        public ThingDef def;
        public int thingIDNumber = nextID++;
        public int stackCount = 1;
        public int HitPoints;
        public IntVec3 Position;
        public bool forbidden;

        public Map Map { get; internal set; }

        public bool Spawned => Map != null;

        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;

        public void DeSpawn()
        {
            Map.spawnedThings.Remove(this);
            Map = null;
        }

        /// <summary>
        /// This stub only subtracts the rounded amount, so a thing at zero or fewer hit points
        /// stays in place, unlike the game, which destroys it.
        /// </summary>
        public void TakeDamage(DamageInfo dinfo) => HitPoints -= Mathf.RoundToInt(dinfo.Amount);

        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                if (Spawned)
                    DeSpawn();
                return this;
            }
            stackCount -= count;
            Thing piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            return piece;
        }
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new();

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            foreach (ThingComp comp in comps)
                comp.PostSpawnSetup(respawningAfterLoad);
        }

        public void TickRare()
        {
            foreach (ThingComp comp in comps)
                comp.CompTickRare();
        }

        public string GetInspectString() =>
            string.Join("\n", comps.Select(c => c.CompInspectStringExtra()).Where(line => line != null));

        public void ExposeData()
        {
            Scribe_Values.Look(ref HitPoints, "health", HitPoints);
            foreach (ThingComp comp in comps)
                comp.PostExposeData();
        }
    }

    public class ThingOwner : List<Thing>
    {
        /// <summary>
        /// This stub merges any stack of the same def into one held stack with no stack limit,
        /// whereas the game's ThingOwner keeps to the def's stack limit.
        /// </summary>
        public void TryAdd(Thing thing)
        {
            if (Find(t => t.def == thing.def) is Thing held)
                held.stackCount += thing.stackCount;
            else
                Add(thing);
        }

        public Thing Take(Thing thing, int count)
        {
            if (count >= thing.stackCount)
                Remove(thing);
            return thing.SplitOff(count);
        }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            def.statBases.TryGetValue("MaxHitPoints", out float hitPoints);
            thing.HitPoints = (int)hitPoints;
            if (thing is ThingWithComps withComps)
            {
                foreach (CompProperties props in def.comps)
                {
                    var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                    comp.parent = withComps;
                    comp.props = props;
                    withComps.comps.Add(comp);
                }
            }
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map, bool respawningAfterLoad = false)
        {
            thing.Map = map;
            thing.Position = loc;
            map.spawnedThings.Add(thing);
            (thing as ThingWithComps)?.SpawnSetup(map, respawningAfterLoad);
            return thing;
        }
    }

    // ------------------------------------------------------------------
    // Maps, ticking and the search for the closest thing
    // ------------------------------------------------------------------
    public struct IntVec3
    {
        public int x, z;

        public IntVec3(int x, int z)
        {
            this.x = x;
            this.z = z;
        }

        public float DistanceTo(IntVec3 other) => (float)Math.Sqrt((x - other.x) * (x - other.x) + (z - other.z) * (z - other.z));
    }

    public class Map
    {
        public readonly List<Thing> spawnedThings = new();
        public readonly MapPawns mapPawns;
        public readonly ReservationManager reservationManager = new();
        public int ticksGame;

        public Map()
        {
            mapPawns = new MapPawns(this);
        }

        public void DoSingleTick()
        {
            ticksGame++;
            foreach (Pawn pawn in mapPawns.FreeColonistsSpawned.ToList())
                pawn.jobs.JobTrackerTick();
            if (ticksGame % 250 != 0)
                return;
            foreach (ThingWithComps thing in spawnedThings.Where(t => t.def?.tickerType == TickerType.Rare).ToList())
                thing.TickRare();
            foreach (Apparel apparel in mapPawns.AllPawnsSpawned.SelectMany(p => p.apparel.WornApparel).ToList())
                apparel.TickRare();
        }
    }

    public class MapPawns
    {
        private readonly Map map;

        public MapPawns(Map map)
        {
            this.map = map;
        }

        public IEnumerable<Pawn> AllPawnsSpawned => map.spawnedThings.OfType<Pawn>();

        public IEnumerable<Pawn> FreeColonistsSpawned => AllPawnsSpawned.Where(p => !p.Dead);
    }

    public struct ThingRequest
    {
        public ThingDef singleDef;

        public static ThingRequest ForDef(ThingDef def) => new ThingRequest { singleDef = def };
    }

    public enum Danger
    {
        Deadly
    }

    public struct TraverseParms
    {
        /// <summary>
        /// This stub returns a default value that carries no pawn, and nothing here uses it to
        /// check reachability.
        /// </summary>
        public static TraverseParms For(Pawn pawn) => default;
    }

    public static class GenClosest
    {
        /// <summary>
        /// This stub ignores peMode, traverseParams and customGlobalSearchSet and checks no path.
        /// It picks the nearest spawned thing of the def within maxDistance that passes the
        /// validator, unlike the game, which also requires the thing to be reachable.
        /// </summary>
        public static Thing ClosestThingReachable(IntVec3 root, Map map, ThingRequest thingReq, PathEndMode peMode,
            TraverseParms traverseParams, float maxDistance, Predicate<Thing> validator, IEnumerable<Thing> customGlobalSearchSet) =>
            map.spawnedThings
                .Where(t => t.def == thingReq.singleDef && t.Position.DistanceTo(root) <= maxDistance)
                .OrderBy(t => t.Position.DistanceTo(root))
                .FirstOrDefault(t => validator == null || validator(t));
    }

    // ------------------------------------------------------------------
    // Pawns, health and damage
    // ------------------------------------------------------------------
    public class Pawn : ThingWithComps
    {
        public bool Dead;
        public Pawn_HealthTracker health = new();
        public Pawn_ApparelTracker apparel;
        public Pawn_InventoryTracker inventory = new();
        public Pawn_SkillTracker skills = new();
        public Pawn_PathFollower pather = new();
        public Pawn_JobTracker jobs;

        public Pawn(string name)
        {
            LabelShort = name;
            apparel = new Pawn_ApparelTracker(this);
            jobs = new Pawn_JobTracker(this);
        }

        public string LabelShort { get; }
    }

    public class Pawn_HealthTracker
    {
        public HediffSet hediffSet = new();

        public void AddHediff(Hediff hediff) => hediffSet.hediffs.Add(hediff);

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new();

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public List<HediffStage> stages;
    }

    public class HediffStage
    {
        public float minSeverity;
        public string label;
    }

    public class Hediff
    {
        public HediffDef def;

        public float Severity { get; set; }

        public int CurStageIndex => def.stages == null ? 0 : Math.Max(0, def.stages.FindLastIndex(s => s.minSeverity <= Severity));

        public HediffStage CurStage => def.stages?[CurStageIndex];

        public virtual string LabelInBrackets => CurStage?.label;

        public string Label => LabelInBrackets.NullOrEmpty() ? def.label : def.label + " (" + LabelInBrackets + ")";

        public virtual string GetTooltip(Pawn pawn, bool showHediffsDebugInfo) => Label;
    }

    public class HediffWithComps : Hediff
    {
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn)
        {
            // This stub ignores the pawn argument, while the game sets the hediff's pawn.
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            return hediff;
        }
    }

    public class DamageDef : Def
    {
    }

    public struct DamageInfo
    {
        public enum SourceCategory
        {
            ThingOrUnknown
        }

        public float Amount { get; }

        public DamageInfo(DamageDef def, float amount, float armorPenetration, float angle, Thing instigator, object hitPart,
            ThingDef weapon, SourceCategory category, Thing intendedTarget, bool instigatorGuilty, bool spawnFilth,
            QualityCategory weaponQuality, bool checkForJobOverride, bool preventCascade)
        {
            Amount = amount;
        }
    }
}

namespace Verse.AI
{
    // ------------------------------------------------------------------
    // Jobs, drivers, toils, paths and reservations
    // ------------------------------------------------------------------
    public enum TargetIndex
    {
        A,
        B
    }

    public enum PathEndMode
    {
        Touch,
        ClosestTouch
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo { Thing = thing };
    }

    public class JobDef : Def
    {
        public Type driverClass;
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB;
        public int count = -1;

        public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : targetB;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB) =>
            new Job { def = def, targetA = targetA, targetB = targetB };
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;

        public Pawn_JobTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public bool StartJob(Job job)
        {
            curJob = job;
            curDriver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            curDriver.pawn = pawn;
            curDriver.job = job;
            if (!curDriver.TryMakePreToilReservations(false))
            {
                EndCurrentJob();
                return false;
            }
            curDriver.SetupToils();
            return true;
        }

        public void EndCurrentJob()
        {
            pawn.Map?.reservationManager.ReleaseAllForJob(curJob);
            curJob = null;
            curDriver = null;
        }

        public void JobTrackerTick()
        {
            if (curDriver != null)
                curDriver.DriverTick();
            else
                TryFindAndStartWork();
        }

        public bool TryFindAndStartWork()
        {
            foreach (WorkGiverDef giverDef in DefDatabase<WorkGiverDef>.AllDefsListForReading)
            {
                WorkGiver_Scanner scanner = giverDef.Worker;
                foreach (Thing t in scanner.PotentialWorkThingsGlobal(pawn))
                {
                    if (scanner.HasJobOnThing(pawn, t) && scanner.JobOnThing(pawn, t) is Job job && StartJob(job))
                        return true;
                }
            }
            return false;
        }
    }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        private readonly List<Func<bool>> endConditions = new();
        private List<Toil> toils;
        private int curToilIndex = -1;
        private int ticksLeftThisToil;

        public abstract bool TryMakePreToilReservations(bool errorOnFailed);

        protected abstract IEnumerable<Toil> MakeNewToils();

        public void AddEndCondition(Func<bool> ended) => endConditions.Add(ended);

        internal void SetupToils()
        {
            toils = MakeNewToils().ToList();
            foreach (Toil toil in toils)
                toil.actor = pawn;
            ReadyForNextToil();
        }

        internal void DriverTick()
        {
            Toil toil = toils[curToilIndex];
            if (endConditions.Concat(toil.endConditions).Any(ended => ended()))
            {
                pawn.jobs.EndCurrentJob();
                return;
            }
            toil.tickAction?.Invoke();
            if (--ticksLeftThisToil <= 0)
                ReadyForNextToil();
        }

        private void ReadyForNextToil()
        {
            while (++curToilIndex < toils.Count)
            {
                Toil toil = toils[curToilIndex];
                ticksLeftThisToil = toil.defaultDuration;
                toil.initAction?.Invoke();
                if (toil.defaultCompleteMode != ToilCompleteMode.Instant)
                    return;
            }
            pawn.jobs.EndCurrentJob();
        }
    }

    public enum ToilCompleteMode
    {
        Instant,
        Delay
    }

    public class Toil
    {
        public Pawn actor;
        public Action initAction;
        public Action tickAction;
        public ToilCompleteMode defaultCompleteMode;
        public int defaultDuration;
        internal readonly List<Func<bool>> endConditions = new();

        public void AddEndCondition(Func<bool> ended) => endConditions.Add(ended);
    }

    public static class ToilMaker
    {
        public static Toil MakeToil(string debugName) => new Toil();
    }

    public static class Toils_Goto
    {
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            Toil toil = ToilMaker.MakeToil("GotoThing");
            // In this stub the actor moves straight onto the target's cell and the toil ends after
            // one tick, unlike the game, where the pawn walks a path over many ticks.
            toil.initAction = () => toil.actor.Position = toil.actor.jobs.curJob.GetTarget(ind).Thing.Position;
            toil.defaultCompleteMode = ToilCompleteMode.Delay;
            toil.defaultDuration = 1;
            return toil;
        }
    }

    public static class Toils_Haul
    {
        public static Toil TakeToInventory(TargetIndex ind, int count)
        {
            Toil toil = ToilMaker.MakeToil("TakeToInventory");
            toil.initAction = () =>
            {
                Thing stack = toil.actor.jobs.curJob.GetTarget(ind).Thing;
                toil.actor.inventory.innerContainer.TryAdd(stack.SplitOff(count));
            };
            return toil;
        }
    }

    public static class ToilFailConditions
    {
        public static JobDriver FailOnDespawnedOrNull(this JobDriver f, TargetIndex ind)
        {
            f.AddEndCondition(() => f.job.GetTarget(ind).Thing?.Spawned != true);
            return f;
        }

        public static Toil FailOnDespawnedNullOrForbidden(this Toil f, TargetIndex ind)
        {
            f.AddEndCondition(() => !(f.actor.jobs.curJob.GetTarget(ind).Thing is Thing t && t.Spawned && !t.IsForbidden(f.actor)));
            return f;
        }

        /// <summary>
        /// This stub returns the toil unchanged, so no progress bar is drawn.
        /// </summary>
        public static Toil WithProgressBarToilDelay(this Toil toil, TargetIndex ind) => toil;
    }

    public class Pawn_PathFollower
    {
        // Every cell of a stand-in map is open and a goto arrives in one tick, so no path is left to stop.
        public void StopDead()
        {
        }
    }

    public class ReservationManager
    {
        private readonly List<(Pawn claimant, Job job, Thing target, int count)> reservations = new();

        public bool CanReserve(Pawn claimant, Thing target, int maxPawns, int stackCount)
        {
            var others = reservations.Where(r => r.target == target && r.claimant != claimant).ToList();
            return others.Count < maxPawns && others.Sum(r => r.count) + Count(target, stackCount) <= target.stackCount;
        }

        public void Reserve(Pawn claimant, Job job, Thing target, int stackCount) =>
            reservations.Add((claimant, job, target, Count(target, stackCount)));

        public void ReleaseAllForJob(Job job) => reservations.RemoveAll(r => r.job == job);

        private static int Count(Thing target, int stackCount) => stackCount < 0 ? target.stackCount : stackCount;
    }

    public static class ReservationUtility
    {
        public static bool CanReserve(this Pawn p, Thing target, int maxPawns = 1, int stackCount = -1) =>
            target != null && target.Spawned && target.Map == p.Map
            && p.Map.reservationManager.CanReserve(p, target, maxPawns, stackCount);

        public static bool CanReserveAndReach(this Pawn p, Thing target, PathEndMode peMode, Danger maxDanger) =>
            p.CanReserve(target);

        public static bool Reserve(this Pawn p, Thing target, Job job, int maxPawns = 1, int stackCount = -1,
            object layer = null, bool errorOnFailed = true)
        {
            if (!p.CanReserve(target, maxPawns, stackCount))
                return false;
            p.Map.reservationManager.Reserve(p, job, target, stackCount);
            return true;
        }
    }
}

namespace RimWorld
{
    // ------------------------------------------------------------------
    // Apparel, a pawn's belongings, work givers and the DefOf classes
    // ------------------------------------------------------------------
    public class Apparel : ThingWithComps
    {
        public Pawn Wearer { get; internal set; }

        public virtual void Notify_Unequipped(Pawn pawn)
        {
        }
    }

    public enum QualityCategory
    {
        Normal
    }

    public class Pawn_ApparelTracker
    {
        private readonly Pawn pawn;
        public List<Apparel> WornApparel = new();

        public Pawn_ApparelTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public void Wear(Apparel apparel)
        {
            if (apparel.Spawned)
                apparel.DeSpawn();
            WornApparel.Add(apparel);
            apparel.Wearer = pawn;
        }

        public void Remove(Apparel apparel)
        {
            WornApparel.Remove(apparel);
            apparel.Wearer = null;
            apparel.Notify_Unequipped(pawn);
        }

        public void TryDrop(Apparel apparel)
        {
            Remove(apparel);
            GenSpawn.Spawn(apparel, pawn.Position, pawn.Map);
        }
    }

    public class Pawn_InventoryTracker
    {
        public ThingOwner innerContainer = new();
    }

    public class SkillDef : Def
    {
    }

    public class Pawn_SkillTracker
    {
        public Dictionary<SkillDef, float> xpLearned = new();

        /// <summary>
        /// This stub adds the raw xp, unlike the game, where learning factors such as passion scale
        /// it.
        /// </summary>
        public void Learn(SkillDef sDef, float xp)
        {
            xpLearned.TryGetValue(sDef, out float had);
            xpLearned[sDef] = had + xp;
        }
    }

    public static class ForbidUtility
    {
        /// <summary>
        /// This stub returns only the thing's own flag and ignores the pawn, unlike the game, where
        /// the pawn's faction takes part in the check.
        /// </summary>
        public static bool IsForbidden(this Thing t, Pawn pawn) => t.forbidden;
    }

    public class MessageTypeDef : Def
    {
    }

    public class WorkGiverDef : Def
    {
        public Type giverClass;
        private WorkGiver_Scanner worker;

        public WorkGiver_Scanner Worker => worker ??= (WorkGiver_Scanner)Activator.CreateInstance(giverClass);
    }

    public abstract class WorkGiver_Scanner
    {
        public abstract IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn);

        public abstract bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false);

        public abstract Job JobOnThing(Pawn pawn, Thing t, bool forced = false);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOfAttribute : Attribute
    {
    }

    public static class DefOfHelper
    {
        private static bool bindingStarted;

        public static void BindDefs(IEnumerable<Assembly> assemblies)
        {
            bindingStarted = true;
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(DefOfAttribute))))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                    field.SetValue(null, typeof(DefDatabase<>).MakeGenericType(field.FieldType).GetMethod("GetNamed")
                        .Invoke(null, new object[] { field.Name }));
            }
        }

        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!bindingStarted)
                Console.WriteLine("Warning: " + defOf.Name + " is read before its defs are bound.");
        }
    }

    [DefOf]
    public static class DamageDefOf
    {
        public static DamageDef Deterioration;
    }

    [DefOf]
    public static class SkillDefOf
    {
        public static SkillDef Crafting;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef PositiveEvent;
    }
}

namespace UnityEngine
{
    // ------------------------------------------------------------------
    // Float maths
    // ------------------------------------------------------------------
    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static int FloorToInt(float f) => (int)Math.Floor(f);

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}
