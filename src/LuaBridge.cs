/*
 * Once a second of unscaled time, reads the Lua Script from the ScriptEngine's private script
 * field and, if it is not the Script last handled, stores a table with a version number and three
 * FreeForAll callbacks as its global FreeForAllPlugin. Three thrown exceptions end all further
 * attempts.
 */
using System;
using System.Reflection;
using UnityEngine;
using MoonSharp.Interpreter;
using Lua;

namespace FreeForAllMod
{
    // Adds the FreeForAllPlugin table to the game's Lua state, and adds it again whenever that state has been replaced.
    static class LuaBridge
    {
        public const int VERSION = 2;

        /// <summary>
        /// Compared by reference, so only a replaced Script instance gets a new table.
        /// </summary>
        static Script registeredIn;
        static float nextCheck;
        static int failures;
        static readonly FieldInfo scriptField = HarmonyLib.AccessTools.Field(typeof(ScriptEngine), "script");

        // Checks at most once a second.
        public static void Update()
        {
            if (Time.unscaledTime < nextCheck) return;
            // Set before the failure cap and the try, so skipped or failed checks also wait a
            // second: a check at 10.2 means none before 11.2.
            nextCheck = Time.unscaledTime + 1f;
            if (failures >= 3) return; // stop trying after repeated failures.
            try
            {
                if (RavenscriptManager.instance == null) return;

                ScriptEngine engine = RavenscriptManager.engine;
                if (engine == null || scriptField == null) return;
                Script script = scriptField.GetValue(engine) as Script;
                if (script == null || ReferenceEquals(script, registeredIn)) return;

                Table table = new Table(script);
                table.Set("version", DynValue.NewNumber(VERSION));
                table.Set("Switch", DynValue.NewCallback(FreeForAll.LuaSwitch, "Switch"));
                table.Set("SetBoard", DynValue.NewCallback(FreeForAll.LuaSetBoard, "SetBoard"));
                table.Set("SetCarrier", DynValue.NewCallback(FreeForAll.LuaSetCarrier, "SetCarrier"));
                script.Globals.Set("FreeForAllPlugin", DynValue.NewTable(table));
                // Recorded only after the global is set, so a throw leaves the same Script to be
                // retried next second.
                registeredIn = script;
                Plugin.Log.LogInfo("[Lua] Added the FreeForAllPlugin table to the game's Lua (free for all: "
                    + (FreeForAll.Patched ? "ready" : "not available in this version of the game") + ").");
            }
            catch (Exception ex)
            {
                failures++;
                Plugin.Log.LogError("[Lua] Could not add the FreeForAllPlugin table to the game's Lua: " + ex);
            }
        }
    }
}
