// Stand-in for the game's own classes, which cannot be had here: the soldiers, their bots, the match's sight
// step, bullets and explosions, and the Lua engine of mod scripts, each with plain rules of its own. The plugin
// reaches several of them by name, so their names and shapes follow the game's.
using System;
using System.Collections;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;

public class Hurtable : MonoBehaviour
{
    public int team;
}

public class Vehicle : MonoBehaviour { }

public class Seat
{
    public Vehicle vehicle;
}

public struct DamageInfo
{
    public Actor sourceActor;
}

public struct ExplosionInfo
{
    public Vector3 point;
    public float range;
    public float damage;
    public Actor sourceActor;
}

public class Actor : Hurtable
{
    public int actorIndex = -1;
    public int teamActorIndex = -1;
    public bool dead;
    public bool aiControlled;
    public Seat seat;
    public ActorController controller;
    public float closestEnemyDistancePreShift = float.MaxValue;
    public float health = 100f;
    public int kills;
    public Vector3 position;
    public Vector3 facing = new Vector3(0f, 0f, 1f);

    public Vector3 Position() { return position; }

    public bool IsSeated() { return seat != null; }

    // The game's kill count: a victim of the killer's own team is not counted.
    public void OnGotKill(Actor victim)
    {
        if (victim.team == team) return;
        kills++;
    }

    public void Damage(DamageInfo info, float amount)
    {
        if (dead) return;
        health -= amount;
        AiActorController ai = controller as AiActorController;
        if (ai != null) ai.ReceivedDamage(info.sourceActor != null && info.sourceActor.team == team);
        if (health <= 0f) Die(info, false);
    }

    public void Die(DamageInfo info, bool isSilentKill)
    {
        dead = true;
        if (info.sourceActor != null) info.sourceActor.OnGotKill(this);
    }
}

public class ActorController : MonoBehaviour
{
    public Actor actor;
}

public class AiActorController : ActorController
{
    // Degrees, the whole cone in front of the bot.
    public const float FIELD_OF_VIEW = 90f;

    public Actor target;
    public bool holdingFire;
    public bool alerted;

    // A bot takes no target of its own team.
    public void SetTarget(Actor target)
    {
        if (target.team != actor.team) this.target = target;
    }

    // Runs every frame while the bot is armed: it holds fire while its target is on its own team.
    public IEnumerator AiWeapon()
    {
        while (true)
        {
            holdingFire = target != null && target.team == actor.team;
            yield return null;
        }
    }

    // Only enemy fire alerts the bot.
    public void ReceivedDamage(bool friendlyFire)
    {
        if (!friendlyFire) alerted = true;
    }

    public bool CanSeeActorFOV(Actor target)
    {
        return Vector3.Angle(actor.facing, target.Position() - actor.Position()) <= FIELD_OF_VIEW / 2f;
    }
}

public class Hitbox
{
    public Actor parent;
}

public class Projectile
{
    public Actor killCredit;

    // A bullet does not hit the shooter's team.
    public bool CanHitHitbox(Hitbox hitbox)
    {
        return hitbox.parent.team != killCredit.team;
    }
}

public static class LocalPlayer
{
    public static Actor actor;
}

public class ActorManager : MonoBehaviour
{
    public const float SIGHT_RANGE = 150f;
    // The share of an explosion's damage that its source's own team takes when friendly damage is reduced.
    public const float FRIENDLY_DAMAGE = 0.25f;

    public static ActorManager instance;

    public List<Actor> actors = new List<Actor>();
    public bool[] actorCanHearEnemy = new bool[0];

    private List<Actor>[] actorsOnTeam = { new List<Actor>(), new List<Actor>() };
    private int[] nextActorIndexTeam = new int[2];
#pragma warning disable CS0414 // Read by the plugin, which scales its own budget by it.
    private int interactionUpdatesPerFrame = 20;
#pragma warning restore CS0414
    // Who sees whom, as the last sight step found it.
    private readonly HashSet<(Actor, Actor)> sight = new HashSet<(Actor, Actor)>();

    // A soldier joins the match: numbered in the match and within the team.
    public void Register(Actor actor)
    {
        actor.actorIndex = actors.Count;
        actors.Add(actor);
        actor.teamActorIndex = nextActorIndexTeam[actor.team]++;
        actorsOnTeam[actor.team].Add(actor);
        Array.Resize(ref actorCanHearEnemy, actors.Count);
    }

    // The sight step, for every pair of soldiers on different teams.
    public void UpdateActorInteractions()
    {
        foreach (Actor a in actorsOnTeam[0])
        {
            foreach (Actor b in actorsOnTeam[1])
            {
                float distance = 0f;
                bool saw = !a.dead && !b.dead && DoCanSeeCheck(a, b, ref distance);
                UpdateSight(a, b, distance, saw);
                UpdateSight(b, a, distance, saw);
            }
        }
    }

    private static bool DoCanSeeCheck(Actor a, Actor b, ref float distance)
    {
        distance = Vector3.Distance(a.Position(), b.Position());
        return distance <= SIGHT_RANGE;
    }

    private void UpdateSight(Actor source, Actor target, float distance, bool hasLineOfSight)
    {
        if (hasLineOfSight) sight.Add((source, target));
        else sight.Remove((source, target));
    }

    private bool ActorCanBeHeard(Actor actor)
    {
        return !actor.dead;
    }

    public static bool ActorsCanSeeEachOther(Actor a, Actor b)
    {
        return instance.sight.Contains((a, b));
    }

    public void Explode(ExplosionInfo info, bool reduceFriendlyDamage)
    {
        foreach (Actor a in actors)
        {
            if (a.dead || Vector3.Distance(a.Position(), info.point) > info.range) continue;
            bool friendly = info.sourceActor != null && info.sourceActor.team == a.team;
            a.Damage(new DamageInfo { sourceActor = info.sourceActor },
                friendly && reduceFriendlyDamage ? info.damage * FRIENDLY_DAMAGE : info.damage);
        }
    }

    // The match scene is left; the stand-in's match has nothing to tear down.
    public void OnExitGameScene() { }
}

public class RavenscriptManager : MonoBehaviour
{
    public static RavenscriptManager instance;
    public static Lua.ScriptEngine engine;
}

namespace Lua
{
    // Holds the game's Lua state, in which the mods' scripts run.
    public class ScriptEngine
    {
        private Script script = new Script();

        public DynValue Run(string chunk)
        {
            return script.DoString(chunk);
        }
    }
}
