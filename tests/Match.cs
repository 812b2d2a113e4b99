using System;
using System.IO;
using FreeForAllMod;
using MoonSharp.Interpreter;
using UnityEngine;
using Xunit;

// Harmony's patches and the plugin's state are global to the process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreeForAllTests
{
    // A new match of the game's stand-in for each test, with a new Lua state; the plugin is created and woken once
    // for the whole run, as the loader does, and every frame runs the game's sight step, Update and OnGUI.
    public abstract class Match
    {
        protected static readonly Plugin plugin;
        protected static readonly string loadLog;
        protected readonly ActorManager game = new ActorManager();

        static Match()
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            plugin = new Plugin();
            plugin.SendMessage("Awake");
            Console.SetOut(console);
            loadLog = log.ToString();
        }

        protected Match()
        {
            ActorManager.instance = game;
            LocalPlayer.actor = null;
            RavenscriptManager.instance = new RavenscriptManager();
            RavenscriptManager.engine = new Lua.ScriptEngine();
            Frames(4);
            Lua("FreeForAllPlugin.Switch(false)");
        }

        // A bot facing along z, at z.
        protected Actor Soldier(int team, float z)
        {
            Actor a = new Actor { team = team, position = new Vector3(0f, 0f, z), aiControlled = true };
            a.controller = new AiActorController { actor = a };
            game.Register(a);
            return a;
        }

        protected static AiActorController Bot(Actor a) { return (AiActorController)a.controller; }

        protected static void Kill(Actor killer, Actor victim, bool silent = false)
        {
            victim.Die(new DamageInfo { sourceActor = killer }, silent);
        }

        // Frames of a quarter second each.
        protected void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Time.time += 0.25f;
                Time.unscaledTime += 0.25f;
                game.UpdateActorInteractions();
                plugin.SendMessage("Update");
                plugin.SendMessage("OnGUI");
            }
        }

        protected static DynValue Lua(string chunk) { return RavenscriptManager.engine.Run(chunk); }

        protected static void On(bool board = true)
        {
            Assert.True(Lua("return FreeForAllPlugin.Switch(true, " + (board ? "true" : "false") + ")").Tuple[0].Boolean);
        }

        // What OnGUI shows once the board's half-second refresh has passed; null when it draws nothing.
        protected string Board()
        {
            GUI.shownText = null;
            Frames(2);
            return GUI.shownText;
        }
    }
}
