/*
 * Runs each feature once in a fresh match from Match: most tests place bots with Soldier, switch
 * the mode on through the Lua table, run quarter-second frames, then read the game's own members,
 * whose plain rules give the opposite answer when the mode is off.
 */
using System.Collections;
using FreeForAllMod;
using MoonSharp.Interpreter;
using Xunit;

namespace FreeForAllTests
{
    // One short test a job of shared/jobs.md.
    public class JobTests : Match
    {
        [Fact]
        public void LoadAppliesEveryPatch()
        {
            Assert.True(FreeForAll.Patched);
            Assert.True(FreeForAll.CarrierFirst);
            Assert.Contains("loaded", loadLog);
            Assert.DoesNotContain("Could not patch", loadLog);
        }

        [Fact]
        public void LuaTableIsAddedAndAddedAgainToAReplacedState()
        {
            Assert.Equal(2, Lua("return FreeForAllPlugin.version").Number);
            Assert.Equal("function function function", Lua("local t = FreeForAllPlugin " +
                "return type(t.Switch) .. ' ' .. type(t.SetBoard) .. ' ' .. type(t.SetCarrier)").String);
            // A new engine is an empty Lua state; four quarter-second frames make one second,
            // enough for the plugin to add the table to it again.
            RavenscriptManager.engine = new Lua.ScriptEngine();
            Frames(4);
            Assert.Equal(2, Lua("return FreeForAllPlugin.version").Number);
        }

        [Fact]
        public void SwitchFromLuaReturnsWhetherOnAndWhy()
        {
            // MoonSharp returns Switch's two values as a tuple: whether the mode is on, and a
            // reason, which is empty when the switch went through.
            DynValue on = Lua("return FreeForAllPlugin.Switch(true)");
            Assert.True(on.Tuple[0].Boolean);
            Assert.Equal("", on.Tuple[1].String);
            Assert.True(FreeForAll.On);
            DynValue off = Lua("return FreeForAllPlugin.Switch(false)");
            Assert.False(off.Tuple[0].Boolean);
            Assert.Equal("", off.Tuple[1].String);
            Assert.False(FreeForAll.On);
        }

        [Fact]
        public void TeammatesSeeAndHearEachOther()
        {
            // All three are on team 0 along z: a to b is 40, b to far is 60, a to far is 100, so
            // a's nearest is b at 40 and far's is b at 60.
            Actor a = Soldier(0, 0f), b = Soldier(0, 40f), far = Soldier(0, 100f);
            On();
            Frames(1);
            Assert.True(ActorManager.ActorsCanSeeEachOther(a, b));
            Assert.Equal(40f, a.closestEnemyDistancePreShift);
            Assert.Equal(60f, far.closestEnemyDistancePreShift);
            // Heard only within 50.
            Assert.Equal(new[] {true, true, false}, game.actorCanHearEnemy);
            // The game's sight step pairs only team 0 with team 1, so here it never writes; the
            // true below is what the plugin left while on.
            Lua("FreeForAllPlugin.Switch(false)");
            // Off, the game answers from its own record, which only its UpdateSight writes.
            Assert.True(ActorManager.ActorsCanSeeEachOther(a, b));
        }

        [Fact]
        public void BotsTargetAndFireOnTeammates()
        {
            Actor a = Soldier(0, 0f), mate = Soldier(0, 10f);
            On();
            // The game's SetTarget drops a teammate and AiWeapon holds fire on one, so both
            // results here come from the mode.
            Bot(a).SetTarget(mate);
            IEnumerator weapon = Bot(a).AiWeapon();
            weapon.MoveNext();
            Assert.Same(mate, Bot(a).target);
            Assert.False(Bot(a).holdingFire);
        }

        [Fact]
        public void TeammatesTakeFullDamage()
        {
            Actor a = Soldier(0, 0f), mate = Soldier(0, 5f);
            On();
            Assert.True(new Projectile { killCredit = a }.CanHitHitbox(new Hitbox { parent = mate }));
            Assert.False(new Projectile { killCredit = a }.CanHitHitbox(new Hitbox { parent = a }));
            // a is 5 from the blast and the range is 3, so only mate is hit: full damage takes 100
            // to 60, where the reduced share would leave 90.
            game.Explode(new ExplosionInfo { point = mate.position, range = 3f, damage = 40f, sourceActor = a }, true);
            Assert.Equal(60f, mate.health);
            Assert.True(Bot(mate).alerted);
        }

        [Fact]
        public void TeamKillsCountInTheGameAndOnTheBoard()
        {
            Actor me = Soldier(0, 0f), mate = Soldier(0, 5f);
            LocalPlayer.actor = me;
            On();
            // The game's OnGotKill skips a same-team victim, so the count of 1 is the mode's
            // doing.
            Kill(me, mate);
            Assert.Equal(1, me.kills);
            Assert.Equal("FREE FOR ALL: KILLS\n1. YOU   1\nYou: 1 kill (1st place)", Board());
        }

        [Fact]
        public void BotsGoForTheBagCarrier()
        {
            Actor bot = Soldier(1, 0f), carrier = Soldier(1, 20f), enemy = Soldier(0, 50f), other = Soldier(0, 10f);
            On();
            Frames(1);
            Assert.True(Lua("return FreeForAllPlugin.SetCarrier(" + carrier.actorIndex + ")").Boolean);
            // Whenever a bot picks a target, and on the next pass.
            Bot(bot).SetTarget(enemy);
            Assert.Same(carrier, Bot(bot).target);
            Frames(1);
            Assert.Same(carrier, Bot(other).target);
        }

        [Fact]
        public void FreeForAllEndsWithTheMatch()
        {
            On();
            // The game's OnExitGameScene does nothing itself, so the switch-off comes from the
            // plugin reacting to that call.
            game.OnExitGameScene();
            Assert.False(FreeForAll.On);
        }
    }
}
