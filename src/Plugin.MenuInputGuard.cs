using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LanviVan
{
    internal static class MenuInputGuard
    {
        /// <summary>Whether an input should be blocked while the menu is open.</summary>
        public static bool Blocks(InputKey key)
        {
            if (!Plugin.Ready || !LanviVanRuntime.MenuOpen)
                return false;
            // With movement allowed, only Forward, Backward, Jump and Crouch pass through.
            if (LanviVanRuntime.MovementWhileOpen && IsMovement(key))
                return false;
            return true;
        }

        private static bool IsMovement(InputKey key) =>
            key == InputKey.Forward || key == InputKey.Backward ||
            key == InputKey.Jump || key == InputKey.Crouch;

        /// <summary>Keeps the game's buttons from hovering while the menu is
        /// open; the menu key's own row still hovers.</summary>
        [HarmonyPatch(typeof(MenuButton), "ProcessHover")]
        internal static class MenuButtonGuard
        {
            private static bool Prefix(MenuButton __instance)
            {
                if (!Plugin.Ready || !LanviVanRuntime.MenuOpen)
                    return true;
                // The menu key's row is found by its KeybindRow, so it can still be clicked to
                // rebind.
                if (__instance != null && __instance.GetComponentInParent<KeybindRow>() != null)
                    return true; // the keybind row keeps its hover
                __instance.hovering = false;
                return false;
            }
        }

        /// <summary>
        /// Returning false skips the game's method, and __result becomes its return value.
        /// </summary>
        [HarmonyPatch(typeof(InputManager), "KeyDown")]
        internal static class KeyDownGuard
        {
            private static bool Prefix(InputKey key, ref bool __result)
            {
                if (!MenuInputGuard.Blocks(key))
                    return true;
                // Blocked presses and holds read as not pressed.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(InputManager), "KeyHold")]
        internal static class KeyHoldGuard
        {
            private static bool Prefix(InputKey key, ref bool __result)
            {
                if (!MenuInputGuard.Blocks(key))
                    return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(InputManager), "KeyUp")]
        internal static class KeyUpGuard
        {
            private static bool Prefix(InputKey key, ref bool __result)
            {
                if (!MenuInputGuard.Blocks(key))
                    return true;
                // Blocked releases read as not released; holds already read as not held,
                // so the player isn't left holding a movement key afterwards.
                __result = false;
                return false;
            }
        }
    }
}
