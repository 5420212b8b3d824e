using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VisualItemSpawner.Patches
{
    /// <summary>
    /// Global switch the wider mod flips while its browser is open so gameplay does not react
    /// to the same keys and clicks. Kept as a plain flag: patches read it, the flow owns it.
    /// </summary>
    public static class InputBlock
    {
        /// <summary>True while the spawner browser owns input, so gameplay must not react.</summary>
        public static bool Active;

        /// <summary>Set only while a text field has focus, so typing never reaches the game.</summary>
        public static bool TextEntry;

        /// <summary>
        /// Closing the browser also clears text entry, so a field that never reported losing focus
        /// cannot keep blocking buttons after the browser closes.
        /// </summary>
        public static void Set(bool value)
        {
            Active = value;
            if (!value)
            {
                TextEntry = false;
            }
        }

        public static void SetTextEntry(bool value)
        {
            TextEntry = value;
        }
    }

    /// <summary>
    /// Harmony patches that keep gameplay from reacting to input while the browser is open.
    /// The <c>TakeInput</c> results are forced to false after the game computes them; named
    /// buttons and the mouse wheel are suppressed before the game reads them.
    /// </summary>
    public static class BrowserPatches
    {
        /// <summary>
        /// Patches every target that can be found and reports the rest, so a missing member is
        /// logged, never guessed. Returns the number of patches applied.
        /// </summary>
        public static int Apply(Harmony harmony, Action<string> log, Action<string> logError)
        {
            // Target's constructor takes the postfix before the prefix, so the TakeInput and
            // cursor entries are postfixes and the two ZInput entries are prefixes.
            var specs = new[]
            {
                new Target(typeof(Character), "TakeInput", Type.EmptyTypes, typeof(BrowserPatches).GetMethod(nameof(CharacterTakeInput), BindingFlags.NonPublic | BindingFlags.Static), null),
                new Target(typeof(Player), "TakeInput", Type.EmptyTypes, typeof(BrowserPatches).GetMethod(nameof(PlayerTakeInput), BindingFlags.NonPublic | BindingFlags.Static), null),
                new Target(typeof(PlayerController), "TakeInput", new[] { typeof(bool) }, typeof(BrowserPatches).GetMethod(nameof(PlayerControllerTakeInput), BindingFlags.NonPublic | BindingFlags.Static), null),
                // Runs after the game's own cursor capture so the cursor stays free while the
                // browser is open.
                new Target(typeof(GameCamera), "UpdateMouseCapture", Type.EmptyTypes, typeof(BrowserPatches).GetMethod(nameof(CursorTakeover), BindingFlags.NonPublic | BindingFlags.Static), null),
                // Code that reads ZInput directly bypasses TakeInput, so buttons and the mouse
                // wheel are suppressed at the source.
                new Target(typeof(ZInput), "GetButtonDown", new[] { typeof(string) }, null, typeof(BrowserPatches).GetMethod(nameof(SuppressNamedButtons), BindingFlags.NonPublic | BindingFlags.Static)),
                new Target(typeof(ZInput), "GetMouseScrollWheel", Type.EmptyTypes, null, typeof(BrowserPatches).GetMethod(nameof(SuppressMouseWheel), BindingFlags.NonPublic | BindingFlags.Static))
            };

            int applied = 0;
            var failures = new List<string>();
            for (int i = 0; i < specs.Length; i++)
            {
                Target spec = specs[i];
                // The name is built before the try block so a failure can still be reported
                // against its target.
                string name = spec.Owner.Name + "." + spec.Method;
                try
                {
                    // Parameter types pick the exact overload; a signature change in the game
                    // makes this return null and is logged as a skip instead of throwing.
                    MethodBase original = AccessTools.Method(spec.Owner, spec.Method, spec.Parameters);
                    if (original == null)
                    {
                        failures.Add(name + ": no such method in the installed game assembly");
                        continue;
                    }
                    if (spec.Prefix == null && spec.Postfix == null)
                    {
                        failures.Add(name + ": patch method missing");
                        continue;
                    }
                    var prefix = spec.Prefix == null ? null : new HarmonyMethod(spec.Prefix);
                    var postfix = spec.Postfix == null ? null : new HarmonyMethod(spec.Postfix);
                    // Each target is patched on its own, so one failure leaves the others in
                    // place.
                    harmony.Patch(original, prefix, postfix);
                    applied++;
                    if (log != null)
                    {
                        log("patched " + name);
                    }
                }
                catch (Exception ex)
                {
                    failures.Add(name + ": " + ex.Message);
                }
            }

            if (log != null)
            {
                log(string.Format("Harmony: {0} of {1} patches applied.", applied, specs.Length));
            }
            if (failures.Count > 0)
            {
                foreach (string failure in failures)
                {
                    if (logError != null)
                    {
                        logError("Harmony patch skipped, " + failure);
                    }
                }
            }
            return applied;
        }

        /// <summary>
        /// Postfix: the game still runs its own TakeInput logic, and only the result is overridden
        /// while the browser is open.
        /// </summary>
        private static void CharacterTakeInput(ref bool __result)
        {
            if (InputBlock.Active)
            {
                __result = false;
            }
        }

        private static void PlayerTakeInput(ref bool __result)
        {
            if (InputBlock.Active)
            {
                __result = false;
            }
        }

        /// <summary>
        /// The look parameter must stay named and typed to match the patched method, because
        /// Harmony binds parameters by name.
        /// </summary>
        private static void PlayerControllerTakeInput(bool look, ref bool __result)
        {
            if (InputBlock.Active)
            {
                __result = false;
            }
        }

        /// <summary>
        /// Returning false skips the original GetButtonDown so the forced false is what callers
        /// see. Unlike the other patches, this one also blocks while only a text field has focus.
        /// </summary>
        private static bool SuppressNamedButtons(ref bool __result)
        {
            if (InputBlock.TextEntry || InputBlock.Active)
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returning false skips the original so callers read a wheel delta of zero.
        /// </summary>
        private static bool SuppressMouseWheel(ref float __result)
        {
            if (InputBlock.Active)
            {
                __result = 0f;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs after <c>GameCamera.UpdateMouseCapture</c>.
        ///
        /// <para>While the browser is open it forces the cursor visible and unlocked through
        /// ZCursor, overriding whatever the game had set for that frame.</para>
        ///
        /// <para>Does nothing while the browser is closed, so the game's normal cursor handling
        /// stays untouched.</para>
        /// </summary>
        private static void CursorTakeover()
        {
            if (!InputBlock.Active)
            {
                return;
            }
            // Must run after the game's capture logic each frame, otherwise the game would relock
            // the cursor.
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }

        private readonly struct Target
        {
            public readonly Type Owner;
            public readonly string Method;
            public readonly Type[] Parameters;
            public readonly MethodInfo Prefix;
            public readonly MethodInfo Postfix;

            public Target(Type owner, string method, Type[] parameters, MethodInfo postfix, MethodInfo prefix = null)
            {
                Owner = owner;
                Method = method;
                Parameters = parameters;
                Postfix = postfix;
                Prefix = prefix;
            }
        }
    }
}
