// The host's part, as the game and the loader play it: a match of the game's stand-in, the plugin loaded,
// frames driven, a mod script's calls run in the game's Lua, and a few of the game's events.
using System;
using System.Collections;
using FreeForAllMod;
using UnityEngine;

static class Program
{
    static Plugin plugin;
    static ActorManager match;

    static void Main()
    {
        // Two teams of three, in a row 5 apart; the local player is soldier 0, the others are bots.
        match = new ActorManager();
        ActorManager.instance = match;
        for (int i = 0; i < 6; i++)
        {
            Actor a = new Actor { name = "Soldier " + i, team = i % 2, position = new Vector3(i * 5f, 0f, 0f) };
            match.Register(a);
            if (i == 0) continue;
            a.aiControlled = true;
            a.controller = new AiActorController { actor = a };
        }
        LocalPlayer.actor = match.actors[0];
        RavenscriptManager.instance = new RavenscriptManager();
        RavenscriptManager.engine = new Lua.ScriptEngine();

        plugin = new Plugin();
        plugin.SendMessage("Awake");
        Frames(2f);

        Console.WriteLine("Switch(true) returned: " + Lua("local on, why = FreeForAllPlugin.Switch(true) return tostring(on) .. ' ' .. why"));
        Frames(1f);

        AiActorController bot = (AiActorController)match.actors[2].controller;
        bot.SetTarget(match.actors[4]);
        IEnumerator weapon = bot.AiWeapon();
        weapon.MoveNext();
        Console.WriteLine(match.actors[2].name + " targets " + bot.target.name + " of its own team, holding fire: " + bot.holdingFire);

        match.actors[4].Die(new DamageInfo { sourceActor = match.actors[2] }, false);
        match.actors[2].Die(new DamageInfo { sourceActor = match.actors[0] }, false);
        Console.WriteLine("The game's kill count for you: " + match.actors[0].kills);
        Frames(1f);
        Console.WriteLine("The board:\n" + GUI.shownText);

        Console.WriteLine("SetCarrier(1) returned: " + Lua("return FreeForAllPlugin.SetCarrier(1)"));
        Frames(1f);
        foreach (Actor a in match.actors)
        {
            AiActorController ai = a.controller as AiActorController;
            if (ai != null && !a.dead) Console.WriteLine(a.name + " targets " + (ai.target != null ? ai.target.name : "nobody"));
        }

        Lua("FreeForAllPlugin.SetBoard('Bag Tag: Soldier 1 has the bag')");
        Frames(1f);
        Console.WriteLine("The mode's board:\n" + GUI.shownText);

        match.OnExitGameScene();
        Console.WriteLine("After the match, free for all is on: " + FreeForAll.On);
    }

    // Frames of a tenth of a second each: the game's sight step, then the plugin's Update and OnGUI.
    static void Frames(float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.1f)
        {
            Time.time += 0.1f;
            Time.unscaledTime += 0.1f;
            match.UpdateActorInteractions();
            plugin.SendMessage("Update");
            plugin.SendMessage("OnGUI");
        }
    }

    static string Lua(string chunk)
    {
        return RavenscriptManager.engine.Run(chunk).ToPrintString();
    }
}
