/*
 * Checks the rules the features rest on: switching refused while Patched is false, what every
 * switch resets, the game's rules while off, how the sight pass spends and wraps its budget, the
 * board's text and place, which bots take the carrier, and how often the carrier pass and the Lua
 * bridge run.
 */
using System.Collections;
using System.Collections.Generic;
using FreeForAllMod;
using HarmonyLib;
using MoonSharp.Interpreter;
using UnityEngine;
using Xunit;

namespace FreeForAllTests
{
    // The rules, branches and error paths that the jobs rest on.
    public class RuleTests : Match
    {
        [Fact]
        public void SwitchIsRefusedWithoutEveryPatch()
        {
            // Patched is global and outlives this test, so the finally restores it for the tests
            // after.
            FreeForAll.Patched = false;
            try
            {
                DynValue r = Lua("return FreeForAllPlugin.Switch(true)");
                Assert.False(r.Tuple[0].Boolean);
                Assert.NotEqual("", r.Tuple[1].String);
                Assert.False(FreeForAll.On);
            }
            finally
            {
                FreeForAll.Patched = true;
            }
        }

        [Fact]
        public void EverySwitchClearsSightKillsBoardAndCarrier()
        {
            Actor a = Soldier(0, 0f), mate = Soldier(0, 5f);
            On();
            Frames(1);
            Kill(a, mate);
            Lua("FreeForAllPlugin.SetCarrier(0) FreeForAllPlugin.SetBoard('mode')");
            // Switching on while already on resets everything: the pair seen a frame ago, the team
            // kill, the carrier and the mode's board text.
            On();
            Assert.False(ActorManager.ActorsCanSeeEachOther(a, mate));
            Assert.Null(FreeForAll.Carrier);
            Assert.StartsWith("FREE FOR ALL: KILLS\nnobody yet\n", Board());
        }

        [Fact]
        public void WhileOffTheGameRulesStand()
        {
            Actor a = Soldier(0, 0f), mate = Soldier(0, 5f);
            Frames(1);
            // While off, every answer is the game's own: no same-team sight, as its step pairs
            // only opposite teams; no teammate target; fire held; bullets blocked; the blast cut
            // to 40 × 0.25 = 10, leaving 90; no alert; no kill counted.
            Assert.False(ActorManager.ActorsCanSeeEachOther(a, mate));
            Bot(a).SetTarget(mate);
            Assert.Null(Bot(a).target);
            Bot(a).target = mate;
            IEnumerator weapon = Bot(a).AiWeapon();
            weapon.MoveNext();
            Assert.True(Bot(a).holdingFire);
            Assert.False(new Projectile { killCredit = a }.CanHitHitbox(new Hitbox { parent = mate }));
            game.Explode(new ExplosionInfo { point = mate.position, range = 3f, damage = 40f, sourceActor = a }, true);
            Assert.Equal(90f, mate.health);
            Assert.False(Bot(mate).alerted);
            Kill(a, mate);
            Assert.Equal(0, a.kills);
        }

        void PerFrame(int count)
        {
            // AccessTools finds the private field by name, so a rename in ActorManager breaks this
            // helper.
            AccessTools.Field(typeof(ActorManager), "interactionUpdatesPerFrame").SetValue(game, count);
        }

        static int SeenPairs(List<Actor> team)
        {
            // Checks one direction per unordered pair, team[i] toward a later team[j], so the
            // result counts pairs.
            int seen = 0;
            for (int i = 0; i < team.Count; i++)
            {
                for (int j = i + 1; j < team.Count; j++) if (ActorManager.ActorsCanSeeEachOther(team[i], team[j])) seen++;
            }
            return seen;
        }

        [Fact]
        public void SightBudgetIsSplitBetweenTheTeams()
        {
            List<Actor> big = new List<Actor>(), small = new List<Actor>();
            for (int i = 0; i < 10; i++) big.Add(Soldier(0, i));
            for (int i = 0; i < 2; i++) small.Add(Soldier(1, i));
            // 46 same-team pairs against 20 across: a budget of 3, all to the big team but the one pair of the small.
            PerFrame(1);
            On();
            Frames(1);
            // All twelve stand within 10 along z, so every pair walked is seen and the counts
            // equal the pairs walked that frame.
            Assert.Equal(3, SeenPairs(big));
            Assert.Equal(1, SeenPairs(small));
        }

        [Fact]
        public void SightWalksEveryPairAcrossFramesAndWraps()
        {
            Actor a = Soldier(0, 0f), b = Soldier(0, 10f), c = Soldier(0, 20f);
            // Two pairs a frame, in the order (a, b), (a, c), (b, c), then over again.
            PerFrame(2);
            On();
            Frames(1);
            Assert.Equal(new[] {true, true, false}, Seen(a, b, c));
            a.position = new Vector3(0f, 0f, 1000f);
            // With a moved to 1000, frame two walks (b, c) and wraps to (a, b), now false, while
            // (a, c) keeps frame one's true; frame three walks (a, c), now false, and (b, c).
            Frames(1);
            Assert.Equal(new[] {false, true, true}, Seen(a, b, c));
            Frames(1);
            Assert.Equal(new[] {false, false, true}, Seen(a, b, c));
        }

        [Fact]
        public void DeadAndSameVehiclePairsAreNotSeenNorCounted()
        {
            Actor a = Soldier(0, 0f), b = Soldier(0, 10f), c = Soldier(0, 20f);
            PerFrame(1);
            On();
            Frames(3);
            // With no killer, Die credits no kill, so only b's death matters.
            Kill(null, b);
            Vehicle car = new Vehicle();
            a.seat = new Seat { vehicle = car };
            c.seat = new Seat { vehicle = car };
            // The pairs were seen after three frames; one more frame must turn all three false,
            // b's pairs because b is dead and (a, c) because both sit in one vehicle.
            Frames(1);
            Assert.Equal(new[] {false, false, false}, Seen(a, b, c));
        }

        static bool[] Seen(Actor a, Actor b, Actor c)
        {
            return new[] {ActorManager.ActorsCanSeeEachOther(a, b), ActorManager.ActorsCanSeeEachOther(a, c),
                ActorManager.ActorsCanSeeEachOther(b, c)};
        }

        [Fact]
        public void BoardShowsTheTopFiveOnly()
        {
            Actor victim = Soldier(1, 0f);
            On();
            // Six new soldiers kill the victim 6 down to 1 times, each becoming the local player
            // in turn, so you are the last, with 1 kill, sixth and off the rows.
            for (int k = 6; k >= 1; k--)
            {
                LocalPlayer.actor = Soldier(0, 0f);
                for (int i = 0; i < k; i++) Kill(LocalPlayer.actor, victim);
            }
            Assert.Equal("FREE FOR ALL: KILLS\n1. Soldier 1   6\n2. Soldier 2   5\n3. Soldier 3   4\n" +
                "4. Soldier 4   3\n5. Soldier 5   2\nYou: 1 kill (6th place)", Board());
        }

        // Soldiers ahead with 3 kills, one tied with you, and your own kills.
        [Theory]
        [InlineData(0, 0, "You: 0 kills")]
        [InlineData(0, 2, "You: 2 kills (1st place)")]
        [InlineData(1, 1, "You: 1 kill (2nd place)")]
        [InlineData(2, 1, "You: 1 kill (3rd place)")]
        [InlineData(3, 1, "You: 1 kill (4th place)")]
        [InlineData(10, 1, "You: 1 kill (11th place)")]
        public void YourPlaceOnTheBoard(int ahead, int mine, string line)
        {
            Actor victim = Soldier(1, 0f), me = Soldier(0, 0f), tied = Soldier(0, 0f);
            LocalPlayer.actor = me;
            On();
            // Trace for ahead 2, mine 1: two soldiers have 3 kills and tied has 1 like you, so you
            // are 3rd, as a tie does not push you down; with 0 kills no place is given.
            for (int i = 0; i < ahead; i++)
            {
                Actor s = Soldier(0, 0f);
                for (int k = 0; k < 3; k++) Kill(s, victim);
            }
            for (int k = 0; k < mine; k++)
            {
                Kill(me, victim);
                Kill(tied, victim);
            }
            Assert.EndsWith("\n" + line, Board());
        }

        [Fact]
        public void BoardTextFromTheModeOrNone()
        {
            Actor a = Soldier(0, 0f), b = Soldier(0, 5f);
            On();
            // A team kill counts while on, so the empty board here shows that a silent kill is
            // left out.
            Kill(a, b, silent: true);
            Assert.StartsWith("FREE FOR ALL: KILLS\nnobody yet\n", Board());
            Lua("FreeForAllPlugin.SetBoard('Bag Tag')");
            Assert.Equal("Bag Tag", Board());
            // A number, an empty string or no argument each put back the default board.
            Lua("FreeForAllPlugin.SetBoard(5)");
            Assert.StartsWith("FREE FOR ALL", Board());
            Lua("FreeForAllPlugin.SetBoard('Bag Tag') FreeForAllPlugin.SetBoard('')");
            Assert.StartsWith("FREE FOR ALL", Board());
            Lua("FreeForAllPlugin.SetBoard('Bag Tag') FreeForAllPlugin.SetBoard()");
            Assert.StartsWith("FREE FOR ALL", Board());
            // A second value of false to Switch leaves the mode on but has OnGUI draw no box, so
            // Board returns null.
            On(false);
            Assert.Null(Board());
        }

        // A bot at 0 facing along z; the carrier, and the bot's enemy target where there is one.
        [Theory]
        [InlineData(-20f, 0f, true)]
        [InlineData(-45f, 0f, false)]
        [InlineData(45f, 0f, true)]
        [InlineData(70f, 0f, false)]
        [InlineData(45f, 10f, false)]
        [InlineData(45f, 35f, true)]
        public void WhichBotsGoForTheCarrier(float carrierZ, float targetZ, bool takesCarrier)
        {
            // The carrier, an enemy, lies straight ahead on z or straight behind: behind, it is
            // taken at 20 but not at 45; ahead, at 45 but not at 70; with an enemy target held at
            // 10 the carrier at 45 is not taken, with one at 35 it is.
            Actor bot = Soldier(0, 0f), carrier = Soldier(1, carrierZ);
            Actor target = targetZ != 0f ? Soldier(1, targetZ) : null;
            if (target != null) Bot(bot).SetTarget(target);
            On();
            Frames(1);
            Lua("FreeForAllPlugin.SetCarrier(" + carrier.actorIndex + ")");
            Frames(1);
            Assert.Equal(takesCarrier, Bot(bot).target == carrier);
            // Picking that target again goes the same way.
            if (target == null) return;
            Bot(bot).SetTarget(target);
            Assert.Equal(takesCarrier, Bot(bot).target == carrier);
        }

        [Fact]
        public void CarrierIsClearedByNoMatchAndNotChasedDead()
        {
            Actor bot = Soldier(0, 0f), carrier = Soldier(1, 20f), enemy = Soldier(1, 40f);
            On();
            Frames(1);
            // Out of range, negative, a string and no argument: each call returns false and clears
            // the carrier set just before.
            foreach (string arg in new[] {"99", "-1", "'1'", ""})
            {
                Lua("FreeForAllPlugin.SetCarrier(1)");
                Assert.False(Lua("return FreeForAllPlugin.SetCarrier(" + arg + ")").Boolean);
                Assert.Null(FreeForAll.Carrier);
            }
            Lua("FreeForAllPlugin.SetCarrier(1)");
            // Once dead, the carrier is not chased: after a pass the bot keeps the enemy.
            Kill(null, carrier);
            Bot(bot).SetTarget(enemy);
            Frames(1);
            Assert.Same(enemy, Bot(bot).target);
        }

        [Fact]
        public void CarrierPassRunsAtMostEveryQuarterSecond()
        {
            Actor bot = Soldier(0, 0f), carrier = Soldier(1, 20f), enemy = Soldier(1, 10f);
            On();
            Frames(1);
            Lua("FreeForAllPlugin.SetCarrier(" + carrier.actorIndex + ")");
            Frames(1);
            // The target is set directly so only the carrier pass can move it; the pass last ran
            // in the frame before, so 0.125 s later none runs and 0.25 s later one does.
            Bot(bot).target = enemy;
            Time.time += 0.125f;
            plugin.SendMessage("Update");
            Assert.Same(enemy, Bot(bot).target);
            Time.time += 0.125f;
            plugin.SendMessage("Update");
            Assert.Same(carrier, Bot(bot).target);
        }

        [Fact]
        public void LuaBridgeChecksOnceASecondAndFillsAStateOnce()
        {
            // The mark survives two seconds of frames, so a state already holding the table keeps
            // it.
            Lua("FreeForAllPlugin.mark = true");
            Frames(8);
            Assert.True(Lua("return FreeForAllPlugin.mark").Boolean);
            RavenscriptManager.engine = new Lua.ScriptEngine();
            int frames = 0;
            while (frames < 8 && Lua("return FreeForAllPlugin").IsNil()) { Frames(1); frames++; }
            Assert.InRange(frames, 1, 4);
            RavenscriptManager.engine = new Lua.ScriptEngine();
            // The loop stopped on the frame whose check filled the last state, so the next check
            // comes four frames later: three frames leave the new state empty, and the fourth
            // fills it.
            Frames(3);
            Assert.True(Lua("return FreeForAllPlugin").IsNil());
            Frames(1);
            Assert.False(Lua("return FreeForAllPlugin").IsNil());
        }
    }
}
