// Stand-in for HarmonyX's Harmony.PatchAll(Type), which Lib.Harmony lacks: it hands on to Lib.Harmony,
// patching each method of the type onto every one of its [HarmonyPatch(type, name)] targets. Lib.Harmony's
// own class processor merges several targets on one method into one.
using System;
using System.Reflection;

namespace HarmonyLib {

public static class HarmonyPatchAll {
    public static void PatchAll(this Harmony harmony, Type type) {
        foreach (var method in AccessTools.GetDeclaredMethods(type)) {
            var patch = new HarmonyMethod(method);
            bool prefix = method.IsDefined(typeof(HarmonyPrefix)), postfix = method.IsDefined(typeof(HarmonyPostfix)),
                transpiler = method.IsDefined(typeof(HarmonyTranspiler));
            foreach (var target in method.GetCustomAttributes<HarmonyPatch>()) {
                var original = AccessTools.Method(target.info.declaringType, target.info.methodName, target.info.argumentTypes);
                if (original == null) throw new MissingMethodException(target.info.declaringType?.FullName, target.info.methodName);
                harmony.Patch(original, prefix ? patch : null, postfix ? patch : null, transpiler ? patch : null);
            }
        }
    }
}

}
