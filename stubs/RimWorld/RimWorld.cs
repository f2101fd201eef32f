// Stand-in for the game (a host program that can't be had here): what the mods use, and a start playing the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RimWorld;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    /// <summary>
    /// Writes to standard output; the game's Log sends these messages to its in-game debug log
    /// instead.
    /// </summary>
    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
        public static void Error(string text) => Console.WriteLine("Error: " + text);
    }

    public class ModAssemblyHandler { public List<Assembly> loadedAssemblies = new List<Assembly>(); }

    public class ModContentPack { public ModAssemblyHandler assemblies = new ModAssemblyHandler(); }

    public static class LoadedModManager
    {
        public static List<ModContentPack> RunningModsListForReading { get; } = new List<ModContentPack>();
    }

    public static class DefDatabase<T> { public static List<T> AllDefsListForReading = new List<T>(); }

    public static class AttributeUtility
    {
        public static bool HasAttribute<T>(this MemberInfo member) where T : Attribute => member.IsDefined(typeof(T), true);
    }

    public class BodyPartRecord { public string label; public BodyPartRecord parent; }

    public class BodyDef { public List<BodyPartRecord> AllParts = new List<BodyPartRecord>(); }

    public class RaceProperties { public BodyDef body; }

    public class Pawn { public RaceProperties RaceProps; }

    public class CompProperties
    {
        // What the comp adds to its part's value for this pawn.
        public virtual float AverageMarketValueForPawn(Pawn pawn) => 0f;
    }

    // A tech part; its label names the body part it replaces.
    public class ThingDef
    {
        public string label;
        public float BaseMarketValue;
        public List<CompProperties> comps = new List<CompProperties>();
    }

    public static class Startup
    {
        public static void LoadMods(params string[] folders)
        {
            foreach (var folder in folders)
            {
                var mod = new ModContentPack();
                mod.assemblies.loadedAssemblies.AddRange(Directory.GetFiles(Path.Combine(folder, "Assemblies"), "*.dll").Select(Assembly.LoadFrom));
                LoadedModManager.RunningModsListForReading.Add(mod);
            }
            foreach (var type in LoadedModManager.RunningModsListForReading.SelectMany(m => m.assemblies.loadedAssemblies).SelectMany(a => a.GetTypes()))
            {
                if (type.HasAttribute<StaticConstructorOnStartup>())
                {
                    // Runs each marked class constructor as soon as the mod assemblies are loaded,
                    // while the game runs them only after all defs have been loaded.
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
            }
        }

        // A name, then the labels of its body's parts, each attached to the one before it.
        public static Pawn ReadPawn(string line)
        {
            var pawn = new Pawn { RaceProps = new RaceProperties() };
            var words = line.Split(' ');
            if (words.Length > 1)
            {
                pawn.RaceProps.body = new BodyDef();
                foreach (var label in words.Skip(1))
                {
                    pawn.RaceProps.body.AllParts.Add(new BodyPartRecord { label = label, parent = pawn.RaceProps.body.AllParts.LastOrDefault() });
                }
            }
            return pawn;
        }

        public static void Main(string[] folders)
        {
            LoadMods(folders);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine($"{line.Split(' ')[0]}: {PawnTechHediffsGenerator.GenerateTechHediffsFor(ReadPawn(line))}");
            }
        }
    }
}

namespace RimWorld
{
    using Verse;

    /// <summary>
    /// Returns the values as text; the game's method of this name returns nothing and instead adds
    /// the chosen hediffs to the pawn.
    /// </summary>
    public static class PawnTechHediffsGenerator
    {
        // Gives the pawn each tech part worth something to it: its value and its comps', once a body part it replaces.
        public static string GenerateTechHediffsFor(Pawn pawn)
        {
            Func<ThingDef, float> value = part => (part.BaseMarketValue + part.comps.Sum(c => c.AverageMarketValueForPawn(pawn)))
                * pawn.RaceProps.body.AllParts.Count(r => r.label == part.label);
            var given = new List<string>();
            foreach (var part in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                var worth = value(part);
                if (worth > 0f)
                {
                    given.Add($"{part.label} {worth}");
                }
            }
            return string.Join(", ", given);
        }
    }
}
