/*
 * At startup, this looks for a loaded mod assembly and uses Harmony to wrap two methods, so that
 * null references inside them produce default values instead of exceptions. The static constructor
 * finds the assembly and hands it to ApplyPatches, which resolves each target by reflection and
 * attaches handlers from Patches. A target that cannot be found is skipped without a log line. An
 * exception thrown while patching is logged rather than rethrown.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Verse;
using HarmonyLib;
using RimWorld;

namespace MSE2_NullFix
{
    [StaticConstructorOnStartup]
    public static class MSE2_NullFix_Init
    {
        static MSE2_NullFix_Init()
        {
            var harmony = new Harmony("author.mse2.nullfix");
            
            // Find MSE2 assembly dynamically
            var mse2Assembly = LoadedModManager.RunningModsListForReading
                .SelectMany(m => m.assemblies.loadedAssemblies)
                .FirstOrDefault(a => a.GetName().Name.Contains("MSE2") || 
                                   a.GetName().Name.Contains("MedicalSystemExpansion"));
            
            // The assembly match uses substrings and takes the first hit in running-mod order. Any
            // assembly whose name contains "MSE2" qualifies.
            if (mse2Assembly != null)
            {
                Log.Message("[MSE2 NullFix] Found MSE2 assembly, applying fixes...");
                ApplyPatches(harmony, mse2Assembly);
            }
            else
            {
                Log.Warning("[MSE2 NullFix] MSE2 not found. Is MSE2 loaded?");
            }
        }
        
        /// <summary>
        /// Both patches sit in one try block, so an exception while patching the first means the
        /// second is never attempted.
        /// </summary>
        static void ApplyPatches(Harmony harmony, Assembly mse2Assembly)
        {
            try
            {
                // Patch AverageMarketValueForPawn
                var compPropsType = mse2Assembly.GetType("MSE2.CompProperties_IncludedChildParts");
                // If the type is missing, ?. leaves method null and this patch is skipped.
                var method = compPropsType?.GetMethod("AverageMarketValueForPawn", 
                    BindingFlags.Public | BindingFlags.Instance);
                
                if (method != null)
                {
                    // The prefix handles a null pawn or body before the original runs. The
                    // finalizer catches NullReferenceException thrown deeper inside it.
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.AverageMarketValueForPawn_Prefix)),
                        finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.AverageMarketValueForPawn_Finalizer)));
                    
                    Log.Message("[MSE2 NullFix] Successfully patched AverageMarketValueForPawn");
                }
                
                // Patch the lambda in PawnTechHediffsGenerator.GenerateTechHediffsFor
                var lambdaMethod = AccessTools.FindIncludingInnerTypes<MethodInfo>(typeof(PawnTechHediffsGenerator), type =>
                {
                    // Only compiler-generated nested types are searched. Returning null tells the
                    // search to move on to the next type.
                    if (!type.HasAttribute<CompilerGeneratedAttribute>())
                    {
                        return null;
                    }
                    // The first instance, non-public method whose name contains
                    // GenerateTechHediffsFor and whose only parameter is a ThingDef is taken as
                    // the lambda.
                    return type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name.Contains("GenerateTechHediffsFor") && 
                                           m.GetParameters().Length == 1 &&
                                           m.GetParameters()[0].ParameterType == typeof(ThingDef));
                });
                
                if (lambdaMethod != null)
                {
                    // This target gets a finalizer only, with no prefix.
                    harmony.Patch(lambdaMethod,
                        finalizer: new HarmonyMethod(typeof(Patches), nameof(Patches.Lambda_Finalizer)));
                    
                    Log.Message("[MSE2 NullFix] Successfully patched PawnTechHediffsGenerator lambda");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[MSE2 NullFix] Failed to apply patches: {ex}");
            }
        }
    }
    
    /// <summary>
    /// Harmony binds __instance, __result and __exception by name, and binds pawn to the original
    /// parameter of the same name.
    /// </summary>
    static class Patches
    {
        // Prefix for AverageMarketValueForPawn
        public static bool AverageMarketValueForPawn_Prefix(object __instance, Pawn pawn, ref float __result)
        {
            // Check if pawn or its RaceProps.body is null
            if (pawn?.RaceProps?.body == null)
            {
                // For example, a pawn whose RaceProps.body is null gets 0 here, and the original
                // body never runs.
                __result = 0f;
                return false; // Skip original method
            }
            
            return true; // Run original method
        }
        
        // Finalizer for AverageMarketValueForPawn
        public static Exception AverageMarketValueForPawn_Finalizer(Exception __exception, ref float __result)
        {
            // Returning null from a finalizer swallows the exception and keeps the __result set
            // here. Any other exception type is passed back and rethrown.
            if (__exception is NullReferenceException)
            {
                Log.Warning("[MSE2 NullFix] Prevented NullReferenceException in AverageMarketValueForPawn - returning 0");
                __result = 0f;
                return null; // Suppress the exception
            }
            
            return __exception; // Let other exceptions through
        }
        
        // Finalizer for the lambda
        public static Exception Lambda_Finalizer(Exception __exception, ref float __result)
        {
            if (__exception is NullReferenceException)
            {
                Log.Warning("[MSE2 NullFix] Prevented NullReferenceException in PawnTechHediffsGenerator lambda - returning default value");
                // The ref float binding assumes the matched lambda returns float. The value 100
                // replaces that result whenever a NullReferenceException occurs.
                __result = 100f; // Default market value
                return null; // Suppress the exception
            }
            
            return __exception; // Let other exceptions through
        }
    }
}
