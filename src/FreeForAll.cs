using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace FreeForAllMod
{
    // Everyone is an enemy to everyone.
    //
    // The way the match already does it: every pair of soldiers gets a turn at seeing each other, one pair after
    // another. This does the same for pairs on one team. Vehicle pairs are left alone, the game does that too.
    public static class FreeForAll
    {
        /// <summary>
        /// Only ever true while Init has succeeded and every required patch went in, because SetOn
        /// forces it back to false otherwise.
        /// </summary>
        public static bool On;
        /// <summary>
        /// Set once in Plugin.Awake: true only when every required patch applied and all three team
        /// compares were found exactly as expected.
        /// </summary>
        public static bool Patched;

        private delegate bool CanSeeCheck(Actor a, Actor b, ref float distance);
        private delegate bool HeardCall(ActorManager self, Actor actor);
        private delegate void UpdateSightCall(ActorManager self, Actor source, Actor target, float distance, bool hasLineOfSight);

        private static CanSeeCheck canSee;
        private static UpdateSightCall updateSight;
        private static HeardCall canBeHeard;
        private static FieldInfo actorsOnTeamField;
        private static FieldInfo teamCountField;
        private static FieldInfo perFrameField;
        private static bool ready;
        private static bool failed;
        private static int errors;
        private static float nextErrorLog;

        // Per team: who saw whom when their pair was last done, and the next pair to do.
        private static readonly bool[][,] sees = new bool[2][,];
        private static readonly int[] nextI = new int[2];
        /// <summary>
        /// The cursor starts at the first pair (0, 1). Step resets any cursor with j &lt;= i, so a
        /// j of 0 here would also be corrected.
        /// </summary>
        private static readonly int[] nextJ = new int[]{1, 1};
        public static bool Board = true;

        /// <summary>
        /// Every call resets the pair cursors, the sight grids, the kill counts, the board and the
        /// carrier, whichever way it switches. "why" is non-empty only when switching on was asked
        /// for and refused.
        /// </summary>
        public static bool SetOn(bool on, bool board, out string why)
        {
            why = "";
            if (on)
            {
                // Patched covers the Harmony side and Init covers the reflected game members. Both
                // are needed before any pass may run.
                if (!Patched || !Init())
                {
                    why = "the Free For All plugin could not hook into this version of the game (details in the BepInEx log)";
                    on = false;
                }
            }
            // A refusal leaves On unchanged at false, so it takes the else branch and logs a
            // warning instead of "Off."
            if (on != On)
            {
                Plugin.Log.LogInfo("[Free for all] " + (on ? "On: everyone fights everyone." : "Off."));
            }
            else if (!on && why.Length > 0)
            {
                Plugin.Log.LogWarning("[Free for all] Asked to switch on, but " + why + ".");
            }
            On = on;
            Board = board;
            for (int t = 0; t < 2; t++)
            {
                nextI[t] = 0;
                nextJ[t] = 1;
                if (sees[t] != null)
                {
                    // The grids are cleared rather than dropped, so their grown size carries over
                    // to the next match.
                    System.Array.Clear(sees[t], 0, sees[t].Length);
                }
            }
            kills.Clear();
            names.Clear();
            boardText = null;
            customBoard = null;
            Carrier = null;
            return On;
        }

        // === The Lua side: FreeForAllPlugin.Switch(on, board) ===
        public static MoonSharp.Interpreter.DynValue LuaSwitch(
            MoonSharp.Interpreter.ScriptExecutionContext ctx,
            MoonSharp.Interpreter.CallbackArguments args)
        {
            // Missing or nil arguments are allowed. A missing "on" means off.
            MoonSharp.Interpreter.DynValue v = args.Count > 0 ? args[0] : null;
            MoonSharp.Interpreter.DynValue b = args.Count > 1 ? args[1] : null;
            bool on = v != null && v.CastToBool();
            // The board defaults to shown unless a second argument is given and is false.
            bool board = b == null || b.IsNil() || b.CastToBool();
            string why;
            bool result = SetOn(on, board, out why);
            // Lua receives two values: whether free for all is on now, and the reason if it could
            // not be switched on.
            return MoonSharp.Interpreter.DynValue.NewTuple(
                MoonSharp.Interpreter.DynValue.NewBoolean(result),
                MoonSharp.Interpreter.DynValue.NewString(why ?? ""));
        }

        // The Lua side can set its own board text.
        public static MoonSharp.Interpreter.DynValue LuaSetBoard(
            MoonSharp.Interpreter.ScriptExecutionContext ctx,
            MoonSharp.Interpreter.CallbackArguments args)
        {
            MoonSharp.Interpreter.DynValue v = args.Count > 0 ? args[0] : null;
            // Only a string sets custom text. Anything else, including "", returns the board to
            // the built-in kill list.
            string text = v != null && v.Type == MoonSharp.Interpreter.DataType.String ? v.String : null;
            customBoard = string.IsNullOrEmpty(text) ? null : text;
            // Dropping the cached text makes the next OnGUI pick up the change at once instead of
            // after its half-second refresh.
            boardText = null;
            return MoonSharp.Interpreter.DynValue.Nil;
        }

        // FreeForAllPlugin.SetCarrier(actorIndex) - bots moving in on whoever has the bag go for that soldier first.
        public static MoonSharp.Interpreter.DynValue LuaSetCarrier(
            MoonSharp.Interpreter.ScriptExecutionContext ctx,
            MoonSharp.Interpreter.CallbackArguments args)
        {
            MoonSharp.Interpreter.DynValue v = args.Count > 0 ? args[0] : null;
            // A fractional number is truncated. Anything that is not a number, or is negative,
            // just clears the carrier.
            int idx = v != null && v.Type == MoonSharp.Interpreter.DataType.Number ? (int)v.Number : -1;
            Carrier = null;
            if (idx >= 0)
            {
                try
                {
                    ActorManager am = ActorManager.instance;
                    if (am != null && am.actors != null)
                    {
                        foreach (Actor a in am.actors)
                        {
                            if (a != null && a.actorIndex == idx)
                            {
                                Carrier = a;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Bag Tag] Could not find the bag carrier (" + idx + "): " + e.Message);
                }
            }
            // The next Update runs a carrier pass immediately instead of waiting out the
            // quarter-second timer.
            nextCarrierPass = 0f;
            // Tells the mode whether bots will actually chase this carrier: the optional patch
            // must be in and the index must have matched a soldier.
            return MoonSharp.Interpreter.DynValue.NewBoolean(CarrierFirst && Carrier != null);
        }

        public static void MatchOver()
        {
            if (On)
            {
                string why;
                SetOn(false, Board, out why);
            }
        }

        /// <summary>
        /// Resolves the game's private members once. A failure is sticky, so later switch-on
        /// attempts fail fast without looking again or logging again.
        /// </summary>
        private static bool Init()
        {
            if (ready) return true;
            if (failed) return false;
            try
            {
                MethodInfo can = AccessTools.Method(typeof(ActorManager), "DoCanSeeCheck",
                    new Type[] {typeof(Actor), typeof(Actor), typeof(float).MakeByRefType()});
                MethodInfo upd = AccessTools.Method(typeof(ActorManager), "UpdateSight",
                    new Type[] {typeof(Actor), typeof(Actor), typeof(float), typeof(bool)});
                MethodInfo heard = AccessTools.Method(typeof(ActorManager), "ActorCanBeHeard",
                    new Type[] {typeof(Actor)});
                actorsOnTeamField = AccessTools.Field(typeof(ActorManager), "actorsOnTeam");
                teamCountField = AccessTools.Field(typeof(ActorManager), "nextActorIndexTeam");
                perFrameField = AccessTools.Field(typeof(ActorManager), "interactionUpdatesPerFrame");
                // Lists every missing member in one message, so a game change shows all breakages
                // at once.
                string missing = (can == null ? "DoCanSeeCheck " : "") + (upd == null ? "UpdateSight " : "") +
                    (heard == null ? "ActorCanBeHeard " : "") + (actorsOnTeamField == null ? "actorsOnTeam " : "") +
                    (teamCountField == null ? "nextActorIndexTeam " : "") + (perFrameField == null ? "interactionUpdatesPerFrame" : "");
                if (missing.Length > 0) throw new Exception("not found in the game: " + missing);
                // Open-instance delegates: the ActorManager is passed as the first argument on
                // each call, which avoids reflection cost per pair.
                canSee = (CanSeeCheck)Delegate.CreateDelegate(typeof(CanSeeCheck), can);
                updateSight = (UpdateSightCall)Delegate.CreateDelegate(typeof(UpdateSightCall), upd);
                canBeHeard = (HeardCall)Delegate.CreateDelegate(typeof(HeardCall), heard);
                ready = true;
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogError("[Free for all] Could not reach the game's sight steps, so free for all stays off: " + e);
            }
            return ready;
        }

        // Two soldiers of one team count as enemies while this is on.
        public static bool SameTeam(int a, int b) { return a == b && !On; }

        // Whether two soldiers of one team saw each other the last time their pair was done.
        public static bool SameTeamSees(Actor a, Actor b)
        {
            int t = a.team;
            // Only teams 0 and 1 have a grid. Any other team value reads as "not seen".
            if (t < 0 || t > 1) return false;
            bool[,] g = sees[t];
            int i = a.teamActorIndex, j = b.teamActorIndex;
            if (g == null || i < 0 || j < 0 || i >= g.GetLength(0) || j >= g.GetLength(1)) return false;
            return g[i, j];
        }

        /// <summary>
        /// Grows the square grid so index size - 1 fits, keeping earlier results. It grows to at
        /// least 64 and adds 16 spare rows, so one new soldier does not reallocate each time: size
        /// 70 gives 86 by 86.
        /// </summary>
        private static void Grow(int t, int size)
        {
            bool[,] g = sees[t];
            if (g != null && g.GetLength(0) >= size) return;
            int ns = Math.Max(64, size + 16);
            bool[,] ng = new bool[ns, ns];
            if (g != null)
            {
                for (int i = 0; i < g.GetLength(0); i++)
                {
                    for (int j = 0; j < g.GetLength(1); j++) ng[i, j] = g[i, j];
                }
            }
            sees[t] = ng;
        }

        /// <summary>
        /// The number of unordered pairs among n soldiers: Tri(10) = 45. Computed in long so n * (n
        /// - 1) cannot overflow int.
        /// </summary>
        private static long Tri(int n) { return n < 2 ? 0 : (long)n * (n - 1) / 2; }

        // Runs once per interaction update, after the game's own pass. The budget is the game's per-frame count
        // scaled by how many same-team pairs there are against cross-team pairs, and split between the two teams
        // by how many pairs each has.
        public static void SameTeamPass(ActorManager am)
        {
            if (!On || am == null || !ready) return;

            List<Actor>[] onTeam = actorsOnTeamField.GetValue(am) as List<Actor>[];
            int[] count = teamCountField.GetValue(am) as int[];
            if (onTeam == null || count == null || onTeam.Length < 2 || count.Length < 2 || onTeam[0] == null || onTeam[1] == null) return;

            // Counts are clamped to both the list length and the game's team counter, so indexing
            // list[0..n-1] stays in range.
            int n1 = Math.Min(onTeam[0].Count, count[0]);
            int n2 = Math.Min(onTeam[1].Count, count[1]);
            int per = Math.Max(1, (int)perFrameField.GetValue(am));
            long ab = (long)n1 * n2;
            long t1 = Tri(n1), t2 = Tri(n2);
            long tt = t1 + t2;
            if (tt == 0) return;
            // Same-team pairs against cross-team pairs. With no cross-team pairs (one team empty),
            // the game's own budget is used unchanged.
            double ratio = ab > 0 ? (double)tt / ab : 1.0;
            // Example: per = 20 with 10 soldiers per side gives ab = 100 and tt = 45 + 45 = 90, so
            // ratio = 0.9 and the budget is ceil(18) = 18. It is capped at 400 per frame and is at
            // least 1.
            int budget = (int)Math.Min(400, Math.Max(1, Math.Ceiling(per * ratio)));
            // Continuing that example, b1 = round(18 * 45 / 90) = 9 and b2 = 18 - 9 = 9. A team
            // with any pairs always gets at least 1, so the sum can exceed the budget by one.
            int b1 = t1 > 0 ? Math.Max(1, (int)Math.Round(budget * (double)t1 / tt)) : 0;
            int b2 = t2 > 0 ? Math.Max(1, budget - b1) : 0;

            Step(am, 0, onTeam[0], n1, b1);
            Step(am, 1, onTeam[1], n2, b2);
        }

        /// <summary>
        /// Walks pairs in order (0,1), (0,2) … (0,n-1), (1,2) … (n-2,n-1), then wraps. It resumes
        /// from the saved cursor, so over several frames every pair gets its turn.
        /// </summary>
        private static void Step(ActorManager am, int t, List<Actor> list, int n, int budget)
        {
            if (n < 2 || budget <= 0) return;
            Grow(t, n);
            int i = nextI[t], j = nextJ[t];
            // The roster may have shrunk since the last frame, so a cursor that is out of range
            // starts over at (0, 1).
            if (i < 0 || j <= i || j >= n) { i = 0; j = 1; }
            long total = Tri(n);
            int did = 0;
            // Only pairs that were really checked count toward the budget. Dead and same-vehicle
            // pairs are cheap and do not use it up, but tick stops the loop after one full cycle
            // so it always ends.
            for (long tick = 0; tick < total && did < budget; tick++)
            {
                try
                {
                    if (Pair(am, t, list[i], list[j])) did++;
                }
                catch (Exception e)
                {
                    // Errors are shared with CarrierPass and logged at most once a minute, with a
                    // count of how many were skipped in between.
                    errors++;
                    if (Time.unscaledTime >= nextErrorLog)
                    {
                        nextErrorLog = Time.unscaledTime + 60f;
                        Plugin.Log.LogWarning("[Free for all] Skipped a pair of soldiers after an error (" + errors + " since the last message): " + e);
                        errors = 0;
                    }
                }
                // The cursor advances even after an error, so a pair that keeps failing cannot
                // stall the walk.
                j++;
                if (j >= n)
                {
                    i++;
                    j = i + 1;
                    // The last row has no j left, so the walk wraps to the first pair.
                    if (j >= n) { i = 0; j = 1; }
                }
            }
            nextI[t] = i;
            nextJ[t] = j;
        }

        // Two soldiers in one vehicle never get the chance to see each other the game's way either.
        private static bool SameVehicle(Actor a, Actor b)
        {
            Seat sa = a.seat, sb = b.seat;
            if (sa == null || sb == null) return false;
            return sa.vehicle != null && sa.vehicle == sb.vehicle;
        }

        // The way the game does it for two soldiers on different teams: whether they see each other, how close
        // either sensed the other, who can hear whom, and whether that tipped over into seeing.
        private static bool Pair(ActorManager am, int t, Actor a, Actor b)
        {
            if (a == null || b == null) return false;
            int i = a.teamActorIndex, j = b.teamActorIndex;
            // The grid is indexed by teamActorIndex, which can differ from the position in the
            // list, so the grid is grown to fit it here as well.
            if (i < 0 || j < 0 || i == j) return false;
            Grow(t, Math.Max(i, j) + 1);

            bool saw = false;
            bool looked = false;
            // Stays 0 for dead or same-vehicle pairs. They are still passed to UpdateSight as "not
            // seen".
            float d = 0f;
            if (!a.dead && !b.dead && !SameVehicle(a, b))
            {
                looked = true;
                saw = canSee(a, b, ref d);
                // Hearing is tested only within 50 units. Each side marks the other as heard when
                // it can be heard itself.
                if (d <= 50f)
                {
                    bool[] heard = am.actorCanHearEnemy;
                    if (heard != null)
                    {
                        if (b.actorIndex >= 0 && b.actorIndex < heard.Length && canBeHeard(am, a)) heard[b.actorIndex] = true;
                        if (a.actorIndex >= 0 && a.actorIndex < heard.Length && canBeHeard(am, b)) heard[a.actorIndex] = true;
                    }
                }
                // Only ever lowers each soldier's nearest-enemy distance, the same as a cross-team
                // pair would.
                if (a.closestEnemyDistancePreShift > d) a.closestEnemyDistancePreShift = d;
                if (b.closestEnemyDistancePreShift > d) b.closestEnemyDistancePreShift = d;
            }

            bool[,] g = sees[t];
            g[i, j] = saw;
            g[j, i] = saw;
            // Called in both directions with one shared result, matching the symmetric grid entry.
            updateSight(am, a, b, d, saw);
            updateSight(am, b, a, d, saw);
            // True only when a sight check was actually made, which is what Step counts against
            // its budget.
            return looked;
        }

        // === Bots go for the bag carrier ===
        // On when the bots' target patch is in; the carrier is set by a mode with FreeForAllPlugin.SetCarrier.
        public static bool CarrierFirst;
        public static Actor Carrier;

        // How often the bots are checked, how close a bot notices the carrier without facing them, how far away
        // a bot notices the carrier at all, and by how much closer another enemy has to be to come first.
        private const float CARRIER_PASS_EVERY = 0.25f;
        /// <summary>
        /// Within 30 units the carrier is noticed in any direction. From 30 to 60 the carrier must
        /// be inside the bot's field of view. Past 60 the carrier is never noticed.
        /// </summary>
        private const float CARRIER_CLOSE = 30f;
        private const float CARRIER_FIRST_RANGE = 60f;
        /// <summary>
        /// Example: with the carrier at 50, an enemy at 30 wins (30 + 15 &lt; 50), but an enemy at
        /// 40 does not (55 is not less than 50).
        /// </summary>
        private const float CARRIER_CLOSER_THREAT = 15f;
        private static float nextCarrierPass;

        // The bots' SetTarget, looked up by name, so a game that renamed it stops at the log the way everything
        // else here does.
        private static MethodInfo setTarget;
        private static bool setTargetMissing;

        public static bool SeesCarrier(AiActorController ai, Actor carrier)
        {
            if (ai == null || carrier == null || carrier.dead) return false;
            Actor me = ai.actor;
            // Seated bots are left alone, so bots in vehicles never switch to the carrier this
            // way.
            if (me == null || me == carrier || me.dead || me.IsSeated()) return false;
            float d = Vector3.Distance(me.Position(), carrier.Position());
            if (d > CARRIER_FIRST_RANGE) return false;
            // The same check the game uses, so for a same-team carrier it is answered from the
            // grid by FfaSeesEachOther.
            if (!ActorManager.ActorsCanSeeEachOther(me, carrier)) return false;
            return d <= CARRIER_CLOSE || ai.CanSeeActorFOV(carrier);
        }

        // Another enemy clearly closer to this bot than the carrier comes first.
        public static bool OtherComesFirst(Actor bot, Actor other, Actor carrier)
        {
            // A null or dead current target never beats the carrier.
            if (bot == null || other == null || other == carrier || other == bot || other.dead) return false;
            Vector3 me = bot.Position();
            return Vector3.Distance(me, other.Position()) + CARRIER_CLOSER_THREAT < Vector3.Distance(me, carrier.Position());
        }

        public static void CarrierPass()
        {
            if (!On || !CarrierFirst || Carrier == null || Time.time < nextCarrierPass) return;
            // The timer is pushed forward before anything else, so a dead carrier or a missing
            // SetTarget still waits a quarter-second before the next try.
            nextCarrierPass = Time.time + CARRIER_PASS_EVERY;
            Actor carrier = Carrier;
            if (carrier.dead) return;
            if (setTarget == null)
            {
                if (setTargetMissing) return;
                setTarget = AccessTools.Method(typeof(AiActorController), "SetTarget", new Type[] {typeof(Actor)});
                if (setTarget == null)
                {
                    setTargetMissing = true;
                    Plugin.Log.LogWarning("[Bag Tag] The bots' SetTarget was not found in the game, so bots do not switch to the carrier.");
                    return;
                }
            }
            ActorManager am = ActorManager.instance;
            if (am == null || am.actors == null) return;
            foreach (Actor a in am.actors)
            {
                try
                {
                    // Bots already on the carrier are skipped, which avoids calling SetTarget on
                    // them again every pass.
                    if (a == null || a.dead || !a.aiControlled || a == carrier) continue;
                    AiActorController ai = a.controller as AiActorController;
                    if (ai == null || ai.target == carrier) continue;
                    if (!SeesCarrier(ai, carrier)) continue;
                    if (OtherComesFirst(a, ai.target, carrier)) continue;
                    // This call also runs the FfaCarrierFirst prefix and the transpiled team
                    // compare, so it gets the same checks as the game's own target changes.
                    setTarget.Invoke(ai, new object[] {carrier});
                }
                catch (Exception e)
                {
                    errors++;
                    if (Time.unscaledTime >= nextErrorLog)
                    {
                        nextErrorLog = Time.unscaledTime + 60f;
                        Plugin.Log.LogWarning("[Bag Tag] Skipped a bot after an error (" + errors + " since the last message): " + e);
                        errors = 0;
                    }
                }
            }
        }

        // === My own scoreboard ===
        private static readonly Dictionary<int, int> kills = new Dictionary<int, int>();
        private static readonly Dictionary<int, string> names = new Dictionary<int, string>();

        public static void CountKill(Actor killer, Actor victim)
        {
            if (killer == null || victim == null || killer == victim) return;
            // Kills are keyed by actorIndex. The name is refreshed on every kill, and "Soldier N"
            // is used when it cannot be read.
            int key = killer.actorIndex;
            int now;
            kills.TryGetValue(key, out now);
            kills[key] = now + 1;
            string n = null;
            try { n = killer.name; } catch (Exception) { }
            names[key] = string.IsNullOrEmpty(n) ? ("Soldier " + key) : n;
        }

        private static string boardText;
        private static string customBoard;
        private static float nextBoard;
        private static GUIStyle style;

        public static void OnGUI()
        {
            if (!On || !Board) return;
            // The text is rebuilt at most twice a second, since OnGUI can run several times per
            // frame.
            if (boardText == null || Time.unscaledTime >= nextBoard)
            {
                nextBoard = Time.unscaledTime + 0.5f;
                boardText = customBoard ?? BoardText();
            }
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.box);
                style.alignment = TextAnchor.UpperLeft;
                style.fontSize = 14;
                style.padding = new RectOffset(10, 10, 6, 6);
            }
            Vector2 size = style.CalcSize(new GUIContent(boardText));
            // The box is anchored 12 pixels from the right edge and 70 from the top, and is sized
            // to the text.
            GUI.Box(new Rect(Screen.width - size.x - 12, 70, size.x, size.y), boardText, style);
        }

        private static string BoardText()
        {
            List<KeyValuePair<int, int>> top = new List<KeyValuePair<int, int>>(kills);
            top.Sort(delegate(KeyValuePair<int, int> x, KeyValuePair<int, int> y) { return y.Value.CompareTo(x.Value); });
            int mine = -1;
            // mine stays -1 with no local player, which gives 0 kills and no "YOU" line.
            try { if (LocalPlayer.actor != null) mine = LocalPlayer.actor.actorIndex; } catch (Exception) { }
            StringBuilder s = new StringBuilder("FREE FOR ALL: KILLS\n");
            int shown = 0;
            for (int i = 0; i < top.Count && shown < 5; i++)
            {
                shown++;
                string who;
                names.TryGetValue(top[i].Key, out who);
                s.Append(i + 1).Append(". ")
                 .Append(top[i].Key == mine ? "YOU" : who)
                 .Append("   ").Append(top[i].Value).Append('\n');
            }
            if (shown == 0) s.Append("nobody yet\n");
            int mineK;
            kills.TryGetValue(mine, out mineK);
            int rank = 1;
            // Rank is 1 plus the number of entries with strictly more kills, so ties share a
            // place: kill counts 5, 5, 3 rank the 3 as 3rd.
            for (int i = 0; i < top.Count; i++) if (top[i].Value > mineK) rank++;
            s.Append("You: ").Append(mineK).Append(mineK == 1 ? " kill" : " kills");
            // Only a player with at least one kill shows a place.
            if (mineK > 0) s.Append(" (").Append(rank).Append(Ordinal(rank)).Append(" place)");
            return s.ToString();
        }

        private static string Ordinal(int n)
        {
            // 11, 12 and 13 take "th" even when they end a larger number: 112th but 121st.
            int x = n % 100;
            if (x >= 11 && x <= 13) return "th";
            switch (n % 10) { case 1: return "st"; case 2: return "nd"; case 3: return "rd"; default: return "th"; }
        }
    }

    // Rewrites the individual compare in a method to ask the team test instead.
    internal static class TeamCompare
    {
        private static readonly MethodInfo sameTeam = AccessTools.Method(typeof(FreeForAll), "SameTeam");

        private static bool LoadsTeam(CodeInstruction c)
        {
            // Matches only a load of Hurtable.team. The compare that uses it must be the very next
            // instruction.
            if (c.opcode != OpCodes.Ldfld) return false;
            FieldInfo f = c.operand as FieldInfo;
            return f != null && f.Name == "team" && f.DeclaringType == typeof(Hurtable);
        }

        // Each team compare becomes a call to SameTeam: "equal" branches when it is true, "not equal" when it
        // is false, and a plain compare just takes its answer.
        public static List<CodeInstruction> Replace(IEnumerable<CodeInstruction> instructions,
            string kind, int expected, string what, out bool done)
        {
            List<CodeInstruction> original = new List<CodeInstruction>(instructions);
            List<CodeInstruction> code = new List<CodeInstruction>(original);
            int replaced = 0;
            for (int i = 1; i < code.Count; i++)
            {
                if (!LoadsTeam(code[i - 1])) continue;
                CodeInstruction compare = code[i];
                OpCode op = compare.opcode;
                OpCode branch = OpCodes.Nop;
                if (kind == "beq" && (op == OpCodes.Beq || op == OpCodes.Beq_S)) branch = OpCodes.Brtrue;
                else if (kind == "bne" && (op == OpCodes.Bne_Un || op == OpCodes.Bne_Un_S)) branch = OpCodes.Brfalse;
                else if (kind == "ceq" && op == OpCodes.Ceq) branch = OpCodes.Nop;
                else continue;
                CodeInstruction call = new CodeInstruction(OpCodes.Call, sameTeam);
                // Labels and exception blocks move to the call, so jumps that landed on the old
                // compare still land on the first replacement instruction.
                call.labels.AddRange(compare.labels);
                call.blocks.AddRange(compare.blocks);
                code[i] = call;
                if (branch != OpCodes.Nop) code.Insert(i + 1, new CodeInstruction(branch, compare.operand));
                replaced++;
            }
            // Anything other than exactly the expected count returns the method unchanged and
            // leaves Found false, which keeps free for all from switching on.
            done = replaced == expected;
            if (!done)
            {
                Plugin.Log.LogWarning("[Free for all] " + what + ": expected " + expected +
                    " team check(s) in the game's code but found " + replaced + ", so it is left as it is (free for all will not switch on).");
                return original;
            }
            return code;
        }
    }

    // === The game's sight step ===
    // After the game's own pass over soldiers of different teams, the pairs on one team get their turn too.
    [HarmonyPatch(typeof(ActorManager), "UpdateActorInteractions")]
    internal static class FfaSightPass
    {
        [HarmonyPostfix]
        private static void Postfix(ActorManager __instance)
        {
            if (!FreeForAll.On) return;
            FreeForAll.SameTeamPass(__instance);
        }
    }

    // "Can these two see each other" for two soldiers of one team is answered from this mod's own grid.
    [HarmonyPatch(typeof(ActorManager), "ActorsCanSeeEachOther")]
    internal static class FfaSeesEachOther
    {
        [HarmonyPrefix]
        private static bool Prefix(Actor a, Actor b, ref bool __result)
        {
            // Pairs on different teams, and any call made while off, go to the game's own check.
            if (!FreeForAll.On || a == null || b == null || a.team != b.team) return true;
            // A soldier never counts as seeing itself.
            __result = a != b && FreeForAll.SameTeamSees(a, b);
            return false;
        }
    }

    // A bot takes no target on its own team when friendly fire is off. With free for all it takes one.
    [HarmonyPatch(typeof(AiActorController), "SetTarget")]
    internal static class FfaSetTarget
    {
        public static bool Found;

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return TeamCompare.Replace(instructions, "beq", 1, "Bots taking a target", out Found);
        }
    }

    // A bot holds its fire while the actor it has is on its own team. Found inside the method's state machine.
    [HarmonyPatch]
    internal static class FfaHoldFire
    {
        public static bool Found;

        private static MethodBase TargetMethod()
        {
            // The compiler-generated iterator class for AiWeapon. Its MoveNext holds the body of
            // the method.
            foreach (Type t in typeof(AiActorController).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (t.Name.StartsWith("<AiWeapon>d__", StringComparison.Ordinal))
                {
                    return AccessTools.Method(t, "MoveNext");
                }
            }
            Plugin.Log.LogWarning("[Free for all] The bots' weapon routine (AiWeapon) was not found in the game.");
            // With null, Harmony's patch fails, Patch returns false and Patched stays false.
            return null;
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return TeamCompare.Replace(instructions, "ceq", 1, "Bots holding fire for their own team", out Found);
        }
    }

    // A kill is only counted when the two were on different teams.
    [HarmonyPatch(typeof(Actor), "OnGotKill")]
    internal static class FfaScoreboard
    {
        public static bool Found;

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return TeamCompare.Replace(instructions, "bne", 1, "Scoreboard kills", out Found);
        }
    }

    // While this is on, a bullet hits every hitbox except those of the soldier who fired it.
    [HarmonyPatch(typeof(Projectile), "CanHitHitbox")]
    internal static class FfaBulletsHitEveryone
    {
        [HarmonyPrefix]
        private static bool Prefix(Projectile __instance, Hitbox hitbox, ref bool __result)
        {
            if (!FreeForAll.On || hitbox == null) return true;
            // Only the shooter's own hitboxes are excluded, so any teammate's hitboxes count as
            // hittable.
            __result = hitbox.parent != __instance.killCredit;
            return false;
        }
    }

    // Same for an explosion: it deals full damage to whoever it lands near, with no reduction for the
    // soldiers of its own team.
    [HarmonyPatch(typeof(ActorManager), "Explode", new Type[] {typeof(ExplosionInfo), typeof(bool)})]
    internal static class FfaFullExplosions
    {
        [HarmonyPrefix]
        private static void Prefix(ref bool reduceFriendlyDamage)
        {
            if (FreeForAll.On) reduceFriendlyDamage = false;
        }
    }

    // Damage from a teammate counts as enemy fire, so a bot that is shot reacts the way it would to any enemy.
    [HarmonyPatch(typeof(AiActorController), "ReceivedDamage")]
    internal static class FfaHitMakesAlert
    {
        [HarmonyPrefix]
        private static void Prefix(ref bool friendlyFire)
        {
            if (FreeForAll.On) friendlyFire = false;
        }
    }

    // Every kill, counted the moment it happens. The death itself does not depend on any of this.
    [HarmonyPatch(typeof(Actor), "Die")]
    internal static class FfaKillCount
    {
        [HarmonyPostfix]
        private static void Postfix(Actor __instance, DamageInfo info, bool isSilentKill)
        {
            // Silent kills never reach the board.
            if (!FreeForAll.On || isSilentKill) return;
            // A throw here must not reach Die's caller, so any error is swallowed.
            try { FreeForAll.CountKill(info.sourceActor, __instance); } catch (Exception) { }
        }
    }

    // === Bag Tag: the bots move in on the bag ===
    // Whenever a bot picks a target, it takes the bag carrier instead if it can see the carrier and no other
    // enemy is clearly closer. Plugin.Update also runs FreeForAll.CarrierPass every quarter of a second, which
    // points bots that see the carrier at them through the same SetTarget.
    [HarmonyPatch(typeof(AiActorController), "SetTarget")]
    internal static class FfaCarrierFirst
    {
        [HarmonyPrefix]
        private static void Prefix(AiActorController __instance, ref Actor target)
        {
            if (!FreeForAll.On) return;
            Actor carrier = FreeForAll.Carrier;
            // A target that is already the carrier needs no change.
            if (carrier == null || target == carrier) return;
            try
            {
                if (FreeForAll.SeesCarrier(__instance, carrier) &&
                    !FreeForAll.OtherComesFirst(__instance.actor, target, carrier))
                {
                    target = carrier;
                }
            }
            catch (Exception) { }
        }
    }

    // Turning free for all off again when the game scene is left.
    [HarmonyPatch(typeof(ActorManager), "OnExitGameScene")]
    internal static class FfaMatchOver
    {
        [HarmonyPostfix]
        private static void Postfix() { FreeForAll.MatchOver(); }
    }

    [BepInEx.BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string GUID = "com.dalnenia.freeforall";
        public const string NAME = "Free For All";
        public const string VERSION = "1.1.1";
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Harmony harmony = new Harmony(GUID);
            bool ok = true;
            ok &= Patch(harmony, typeof(FfaSightPass), "sight between soldiers of the same team");
            ok &= Patch(harmony, typeof(FfaSeesEachOther), "can these two see each other");
            ok &= Patch(harmony, typeof(FfaSetTarget), "bots take targets on their own team");
            ok &= Patch(harmony, typeof(FfaHoldFire), "bots do not hold fire for their own team");
            ok &= Patch(harmony, typeof(FfaScoreboard), "scoreboard kills");
            ok &= Patch(harmony, typeof(FfaBulletsHitEveryone), "bullets hit everyone");
            ok &= Patch(harmony, typeof(FfaFullExplosions), "full explosion damage");
            ok &= Patch(harmony, typeof(FfaHitMakesAlert), "hits make bots alert");
            ok &= Patch(harmony, typeof(FfaKillCount), "kill board");
            ok &= Patch(harmony, typeof(FfaMatchOver), "off when a match ends");
            // The team compares count too, because a transpiler that finds nothing still patches
            // without throwing.
            FreeForAll.Patched = ok && FfaSetTarget.Found && FfaHoldFire.Found && FfaScoreboard.Found;
            // Optional: without it the game still works, bots just do not hurry to the bag carrier.
            FreeForAll.CarrierFirst = Patch(harmony, typeof(FfaCarrierFirst), "bots aim at the bag carrier first");
            if (FreeForAll.Patched) Log.LogInfo(NAME + " " + VERSION + " loaded. Tick the Free For All mutator to play a match where everyone fights everyone.");
            else Log.LogWarning(NAME + " " + VERSION + ": not every part could hook into this version of the game, so free for all will not switch on.");
        }

        private static bool Patch(Harmony harmony, Type type, string label)
        {
            try { harmony.CreateClassProcessor(type).Patch(); Log.LogInfo("Patched: " + label); return true; }
            catch (Exception e) { Log.LogError("Could not patch " + label + ": " + e); return false; }
        }

        private void Update()
        {
            LuaBridge.Update();
            FreeForAll.CarrierPass();
        }

        private void OnGUI() { FreeForAll.OnGUI(); }
    }
}
