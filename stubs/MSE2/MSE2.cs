// Stand-in for the medical mod MSE2 (another mod, which can't be had here): the patched comp and its tech part.
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace MSE2
{
    public class CompProperties_IncludedChildParts : CompProperties
    {
        public List<ThingDef> includedParts = new List<ThingDef>();

        // Each child part is worth its value where the body part it belongs on (its label) is attached to another.
        public override float AverageMarketValueForPawn(Pawn pawn)
        {
            var bodyParts = pawn.RaceProps.body.AllParts;
            return includedParts.Average(p => bodyParts.Find(r => r.label == p.label).parent != null ? p.BaseMarketValue : 0f);
        }
    }

    [StaticConstructorOnStartup]
    public static class TechParts
    {
        static TechParts() => DefDatabase<ThingDef>.AllDefsListForReading.Add(new ThingDef
        {
            label = "arm",
            BaseMarketValue = 500f,
            comps = { new CompProperties_IncludedChildParts { includedParts = { new ThingDef { label = "hand", BaseMarketValue = 300f } } } }
        });
    }
}
