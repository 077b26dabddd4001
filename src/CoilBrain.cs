/*
 * Keeps one state object per Coilhead, created on first use, that steers the coil on the host.
 * OnFrame runs every frame: it rescales the coil's audio on every machine and, on the host,
 * records where the chased player was last seen, so that a chase ending in state 0 queues an
 * Investigate goal there. Hear queues goals from noises, OnInterval walks a patrolling coil to its
 * goal or to the nearest unvisited AI node, and ReTarget picks the player a chase follows. The
 * goal, the visited-node memory and the hijack flag are shared across these calls.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace EnhancedCoilhead
{
    // The coil's smart layer. It overrides very little: DoAIInterval still runs
    // its full patrol search and chase logic, just with the tuning values
    // (through Tuning.cs). Only this layer decides where a patrol coil goes:
    // toward noise it heard, toward where it last saw the player it chased, or a
    // place it hasn't checked yet.
    internal sealed class CoilBrain
    {
        /// <summary>
        /// Investigate goals come from noises or the last-seen spot and use the configurable
        /// timeout; Patrol goals are AI nodes and use the fixed WaypointTimeout.
        /// </summary>
        private enum Mode { Patrol, Investigate }

        /// <summary>
        /// Measured with Flat, so only horizontal distance decides whether a goal is reached.
        /// </summary>
        private const float ArriveDistance = 3.5f;
        private const float WaypointTimeout = 25f;   // a walk to a node shouldn't take longer
        private const float VisitRadius = 8f;        // nodes within this of a checked spot count as visited

        /// <summary>
        /// Keyed weakly on the coil, so each SpringManAI gets exactly one brain, and the table does
        /// not keep a coil alive.
        /// </summary>
        private static readonly ConditionalWeakTable<SpringManAI, CoilBrain> Table = new();

        /// <summary>
        /// Node instance id mapped to the Time.time it was last counted as checked; PickPatrolGoal
        /// skips entries younger than PatrolMemory.
        /// </summary>
        private readonly Dictionary<int, float> _visited = new();

        public static CoilBrain Get(SpringManAI c)
        {
            return Table.GetValue(c, _ => new CoilBrain());
        }

        private Mode _mode;
        private bool _hasGoal;
        private Vector3 _goal;
        private float _goalDeadline;
        /// <summary>
        /// Loudness that set the current goal; Hear compares new noises against it. Last-seen goals
        /// use 0.5 and patrol goals 0.
        /// </summary>
        private float _goalPriority;
        /// <summary>
        /// True while this brain has taken over the game's search, so Release undoes only a
        /// takeover this brain made.
        /// </summary>
        private bool _hijacked;
        /// <summary>
        /// Behaviour state from the previous frame; comparing it with the current one detects a
        /// chase starting (to 1) and ending (1 to 0).
        /// </summary>
        private int _prevState;
        private bool _hadTarget;
        private Vector3 _lastSeenPos;
        private float _nextSample;
        private PlayerControllerB _currentTarget;
        private float _lockUntil;
        /// <summary>
        /// ulong.MaxValue makes the first ReTarget see an owner change.
        /// </summary>
        private ulong _lastOwner = ulong.MaxValue;
        /// <summary>
        /// -999 makes the first re-target count as coming after a pause.
        /// </summary>
        private float _lastRetarget = -999f;
        /// <summary>
        /// -999 keeps newChase false in ReTarget until a chase has actually started.
        /// </summary>
        private float _chaseStartedAt = -999f;
        /// <summary>
        /// -1 marks that no interval has run yet, so the first dt is 0.
        /// </summary>
        private float _lastIntervalTime = -1f;
        /// <summary>
        /// Parallel lists: index i of each base list holds the original values of _srcs[i], so
        /// scaling always starts from the captured values and never compounds.
        /// </summary>
        private readonly List<AudioSource> _srcs = new();
        private readonly List<float> _baseVol = new();
        private readonly List<float> _baseMin = new();
        private readonly List<float> _baseMax = new();
        /// <summary>
        /// Instance ids already captured, so each 3-second rescan adds only new sources.
        /// </summary>
        private readonly HashSet<int> _seenSrc = new();
        private float _nextAudioScan;

        // Runs every frame, on the host and clients alike.
        public void OnFrame(SpringManAI c)
        {
            // Audio runs before the host check, so every machine scales its own copy of the coil's
            // sounds.
            ApplyAudio(c);
            if (!c.IsServer || c.isEnemyDead)
                return;

            int s = c.currentBehaviourStateIndex;

            // Entering the chase state clears the last-seen record and stamps the time that
            // ReTarget uses to detect a new chase.
            if (_prevState != 1 && s == 1)
            {
                _chaseStartedAt = Time.time;
                _hadTarget = false;
            }

            // Samples sight every 0.25 s, at most four times a second, instead of on every frame.
            if (s == 1 && Time.time >= _nextSample)
            {
                _nextSample = Time.time + 0.25f;
                var who = ChasedPlayer(c);
                if (who != null && c.PlayerIsTargetable(who))
                {
                    // Checks sight to the player's camera with a 180° width; only a visible player
                    // updates _lastSeenPos, so the spot is where they were last seen, not where
                    // they are now.
                    if (c.CheckLineOfSightForPosition(who.gameplayCamera.transform.position, 180f))
                    {
                        _lastSeenPos = who.transform.position;
                        _hadTarget = true;
                    }
                }
            }

            if (_prevState == 1 && s == 0)
            {
                // Example: the goal gets priority 0.5, so in Hear a noise of loudness 0.3 (0.5 ×
                // 0.6) or more may replace it.
                if (_hadTarget && Tuning.SmartPatrol.Value)
                {
                    SetGoal(_lastSeenPos, Mode.Investigate, 0.5f);
                    if (Tuning.LogNoises.Value)
                        Plugin.Log.LogInfo($"[patrol] chase ended: checking last seen position {_lastSeenPos}");
                }
                _hadTarget = false;
            }
            _prevState = s;
        }

        private void ApplyAudio(SpringManAI c)
        {
            // Rescans every 3 seconds, including inactive children, so sources added to the coil
            // later are caught too.
            if (Time.time >= _nextAudioScan)
            {
                _nextAudioScan = Time.time + 3f;
                foreach (var src in c.GetComponentsInChildren<AudioSource>(true))
                {
                    if (src == null)
                        continue;
                    if (!_seenSrc.Add(src.GetInstanceID()))
                        continue;
                    _srcs.Add(src);
                    _baseVol.Add(src.volume);
                    _baseMin.Add(src.minDistance);
                    _baseMax.Add(src.maxDistance);
                    Plugin.Log.LogInfo($"[audio] captured '{src.gameObject.name}' vol={src.volume:F2} dist={src.minDistance:F1}-{src.maxDistance:F1} loop={src.loop} playing={src.isPlaying}");
                }
            }

            float vol = Tuning.VolumeMultiplier.Value;
            float dist = Tuning.AudibleDistanceMultiplier.Value;

            for (int i = 0; i < _srcs.Count; i++)
            {
                var src = _srcs[i];
                // Destroyed sources stay in the lists so the indexes keep matching the base lists;
                // they are only skipped.
                if (src == null)
                    continue;
                // Example: base volume 0.8 with a multiplier of 1.5 gives 1.2, which is clamped to
                // 1; the distances are not clamped.
                src.volume = Mathf.Clamp01(_baseVol[i] * vol);
                src.minDistance = _baseMin[i] * dist;
                src.maxDistance = _baseMax[i] * dist;
            }
        }

        // Runs on the host after each AI interval.
        public void OnInterval(SpringManAI c)
        {
            if (!c.IsServer)
                return;

            float now = Time.time;
            // dt is the time since the previous interval, 0 on the first call and capped at 0.5 s,
            // so a 3 s gap counts as 0.5.
            float dt = _lastIntervalTime < 0f ? 0f : Mathf.Min(now - _lastIntervalTime, 0.5f);
            _lastIntervalTime = now;

            // Outside patrol, or when dead, control goes back to the game but the goal is kept,
            // which is how a last-seen goal queued at chase end survives until patrol resumes.
            if (c.isEnemyDead || c.currentBehaviourStateIndex != 0)
            {
                Release(c);
                return;
            }

            if (c.onCooldownPhase > 0f)
            {
                // Shock phase: the coil holds still, so push the goal's
                // deadline back by the time lost.
                if (_hasGoal)
                    _goalDeadline += dt;
                // Returns without releasing, so the takeover stays in place through the shock
                // phase.
                return;
            }

            // With SmartPatrol off, only an Investigate goal that is still active keeps the
            // takeover; otherwise the game's own patrol runs.
            if (!Tuning.SmartPatrol.Value && !(_mode == Mode.Investigate && _hasGoal))
            {
                Release(c);
                return;
            }

            if (_hasGoal)
            {
                bool arrived = Flat(c.transform.position, _goal) < ArriveDistance;
                bool expired = Time.time > _goalDeadline;
                // On reaching the goal or timing out, nodes within VisitRadius of the goal count
                // as checked and the coil goes back to picking patrol nodes.
                if (arrived || expired)
                {
                    if (Tuning.LogNoises.Value && _mode == Mode.Investigate)
                        Plugin.Log.LogInfo(arrived ? "[noise] arrived at noise" : "[noise] gave up (timeout)");
                    MarkVisitedNear(c, _goal);
                    _hasGoal = false;
                    _mode = Mode.Patrol;
                }
            }

            if (!_hasGoal)
            {
                // With nothing to walk to, because the option is off or no node qualifies, the
                // game's search gets control back.
                if (!Tuning.SmartPatrol.Value || !PickPatrolGoal(c))
                {
                    Release(c);
                    return;
                }
            }

            // Runs every interval, but stops the game's running search only on the first takeover.
            Hijack(c);

            // If the destination is rejected, the goal is dropped and its nodes are marked, so the
            // next interval picks a different spot instead of retrying the same one.
            if (!c.SetDestinationToPosition(_goal, true))
            {
                MarkVisitedNear(c, _goal);
                _hasGoal = false;
                _mode = Mode.Patrol;
            }
        }

        // Runs on the host when a coil's DetectNoise accepted a noise. With
        // NoiseHearing off this still runs, so the sound appears in the debug log.
        public void Hear(SpringManAI c, Vector3 pos, float loudness, int noiseID, bool viaClient)
        {
            string via = viaClient ? "client" : "local";
            if (Tuning.LogNoises.Value)
                Plugin.Log.LogInfo(
                    $"[noise] loudness={loudness:F2} id={noiseID} dist={Vector3.Distance(c.transform.position, pos):F1} state={c.currentBehaviourStateIndex} via={via}");

            if (!Tuning.NoiseHearing.Value)
                return;
            // Only the host acts, and only while the coil patrols and is outside its shock phase.
            if (!c.IsServer || c.isEnemyDead)
                return;
            if (c.currentBehaviourStateIndex != 0 || c.onCooldownPhase > 0f)
                return;

            // Voice has its own minimum; every other noise id shares MinNoiseLoudness.
            float min = noiseID == NetSync.VoiceNoiseId
                ? Tuning.MinVoiceLoudness.Value
                : Tuning.MinNoiseLoudness.Value;
            if (loudness < min)
                return;

            // Keep the site the coil is already walking to unless the new noise
            // is at least 60% as loud as the one that sent it there.
            if (_mode == Mode.Investigate && _hasGoal && Time.time < _goalDeadline
                && loudness < _goalPriority * 0.6f)
            {
                return;
            }

            // Example: while walking to a 0.8 noise, a 0.4 noise is ignored because it is below
            // 0.48, but a 0.5 noise replaces the goal; a patrol goal or an expired goal is always
            // replaced.
            SetGoal(pos, Mode.Investigate, loudness);
            if (Tuning.LogNoises.Value)
                Plugin.Log.LogInfo($"[noise] -> investigating {pos} (loudness {loudness:F2}, id {noiseID}, via={via})");
        }

        // Runs on the host when the game re-targets a coil.
        public void ReTarget(SpringManAI c)
        {
            if (!Tuning.SmartTargeting.Value)
                return;

            var players = StartOfRound.Instance.allPlayerScripts;
            if (players == null)
                return;

            float now = Time.time;
            ulong owner = c.OwnerClientId;

            // After a pause of over a second in re-targeting, or when the coil
            // changes owner, start over.
            bool afterPause = now - _lastRetarget > 1f;
            _lastRetarget = now;

            if (afterPause || owner != _lastOwner)
            {
                _lastOwner = owner;

                // Right after a chase started, hold nobody and let the scores
                // decide; otherwise start by holding the owner's player.
                bool newChase = c.IsServer && now - _chaseStartedAt < 1f;
                // The owner's player is found by actualClientId, and the result is null if no
                // controlled player has that id.
                _currentTarget = newChase ? null : PlayerByClientId(players, owner);
                // Only a real target gets a hold; with nobody held, _lockUntil is 0 and scoring
                // runs at once.
                _lockUntil = _currentTarget != null ? now + Tuning.TargetHoldTime.Value : 0f;
                if (Tuning.LogNoises.Value)
                    Plugin.Log.LogInfo($"[target] owner {owner}: start holding {(_currentTarget != null ? _currentTarget.playerUsername : "nobody (new chase)")}");
            }

            // While the hold lasts and the player is still targetable, that player is kept without
            // scoring.
            if (_currentTarget != null && now < _lockUntil && c.PlayerIsTargetable(_currentTarget))
            {
                c.targetPlayer = _currentTarget;
                return;
            }

            // The eye point sits 0.6 above the coil's origin; a player who can see it within 68°
            // counts as watching the coil.
            Vector3 eye = c.transform.position + Vector3.up * 0.6f;
            PlayerControllerB best = null;
            float bestScore = float.MaxValue;
            // bestCur stays at MaxValue when the current target isn't targetable, and then the
            // lowest score wins outright.
            float bestCur = float.MaxValue;

            foreach (var p in players)
            {
                if (p == null || !c.PlayerIsTargetable(p))
                    continue;

                float score = Score(c, p, players, eye);
                if (p == _currentTarget)
                    bestCur = score;

                if (score < bestScore)
                {
                    bestScore = score;
                    best = p;
                }
            }

            if (best == null)
                return;

            // Switch only if the new target scores clearly better (below 75%).
            if (_currentTarget != null && bestCur < float.MaxValue && bestScore > bestCur * 0.75f)
                best = _currentTarget;

            if (best != _currentTarget && Tuning.LogNoises.Value)
                Plugin.Log.LogInfo($"[target] switch {(_currentTarget != null ? _currentTarget.playerUsername : "none")} -> {best.playerUsername} (score {bestCur:F1} -> {bestScore:F1})");

            _currentTarget = best;
            // Every pick, whether kept or switched, renews the hold.
            _lockUntil = now + Tuning.TargetHoldTime.Value;
            c.targetPlayer = best;
        }

        private static PlayerControllerB ChasedPlayer(SpringManAI c)
        {
            // Client id 0 is the server in Netcode; when the host or this machine owns the coil,
            // targetPlayer is used, otherwise the owning client's player is taken as the one being
            // chased.
            if (c.OwnerClientId == 0 || c.IsOwner)
                return c.targetPlayer;
            return PlayerByClientId(StartOfRound.Instance.allPlayerScripts, c.OwnerClientId);
        }

        private static PlayerControllerB PlayerByClientId(PlayerControllerB[] players, ulong clientId)
        {
            if (players == null)
                return null;
            foreach (var p in players)
            {
                // Returns the first controlled player with that client id, or null.
                if (p != null && p.isPlayerControlled && p.actualClientId == clientId)
                    return p;
            }
            return null;
        }

        // Lower is better: near, not looking at the coil, and alone.
        private static float Score(SpringManAI c, PlayerControllerB p,
            PlayerControllerB[] players, Vector3 eye)
        {
            // Example: a player 10 m away who watches the coil and is beyond IsolationRange from
            // everyone scores 10 × WatchedPenalty × IsolationFactor.
            float d = Vector3.Distance(c.transform.position, p.transform.position);

            if (p.HasLineOfSightToPosition(eye, 68f))
                d *= Tuning.WatchedPenalty.Value;

            float nearest = float.MaxValue;
            foreach (var q in players)
            {
                // Dead or uncontrolled players don't count as company; a player with nobody else
                // around keeps nearest at MaxValue and so counts as isolated.
                if (q == null || q == p || q.isPlayerDead || !q.isPlayerControlled)
                    continue;
                float o = Vector3.Distance(p.transform.position, q.transform.position);
                if (o < nearest)
                    nearest = o;
            }
            if (nearest > Tuning.IsolationRange.Value)
                d *= Tuning.IsolationFactor.Value;

            return d;
        }

        private void SetGoal(Vector3 pos, Mode mode, float priority)
        {
            _mode = mode;
            _goal = pos;
            _hasGoal = true;
            _goalPriority = priority;
            // Overwrites any current goal; the deadline is InvestigateTimeout for Investigate
            // goals and 25 s for Patrol goals.
            _goalDeadline = Time.time +
                (mode == Mode.Investigate
                    ? Tuning.InvestigateTimeout.Value
                    : WaypointTimeout);
        }

        // Picks the nearest node the coil hasn't checked recently, with a little
        // randomness. If it has checked everything, the memory is cleared and it
        // resumes the circuit.
        private bool PickPatrolGoal(SpringManAI c)
        {
            var nodes = c.allAINodes;
            if (nodes == null || nodes.Length == 0)
                return false;

            // If the first pass finds nothing, the memory is cleared and a second pass runs; false
            // means no node qualified even then, for example when every node lies within 6 m.
            for (int pass = 0; pass < 2; pass++)
            {
                float now = Time.time;
                Vector3 here = c.transform.position;
                GameObject best = null;
                float bestScore = float.MaxValue;

                foreach (var node in nodes)
                {
                    if (node == null)
                        continue;
                    int id = node.GetInstanceID();
                    if (_visited.TryGetValue(id, out float seen) && now - seen < Tuning.PatrolMemory.Value)
                        continue;

                    float d2 = (node.transform.position - here).sqrMagnitude;
                    // 36 is 6 m squared; nodes this close are marked visited and never become the
                    // goal.
                    if (d2 < 36f)
                    {
                        // Close enough as it is: mark it done and look further.
                        _visited[id] = now;
                        continue;
                    }

                    // Squared distances are jittered by ±15%, so near-equal nodes can swap order:
                    // 100 can become 115 while 110 becomes 93.5.
                    d2 *= Random.Range(0.85f, 1.15f);
                    if (d2 < bestScore)
                    {
                        bestScore = d2;
                        best = node;
                    }
                }

                if (best != null)
                {
                    SetGoal(best.transform.position, Mode.Patrol, 0f);
                    return true;
                }

                _visited.Clear();
            }
            return false;
        }

        private void MarkVisitedNear(SpringManAI c, Vector3 p)
        {
            var nodes = c.allAINodes;
            if (nodes == null)
                return;
            float now = Time.time;
            foreach (var node in nodes)
            {
                if (node == null)
                    continue;
                // Marks every node within VisitRadius of p, measured horizontally, as checked now.
                if (Flat(node.transform.position, p) < VisitRadius)
                    _visited[node.GetInstanceID()] = now;
            }
        }

        private void Hijack(SpringManAI c)
        {
            // Takes over the search: a running search is stopped on the first takeover, then
            // inProgress is held true and movingTowardsTargetPlayer cleared on every interval
            // until Release.
            var search = c.searchForPlayers;
            if (!_hijacked && search.inProgress)
                c.StopSearch(search);
            search.inProgress = true;
            _hijacked = true;
            c.movingTowardsTargetPlayer = false;
        }

        private void Release(SpringManAI c)
        {
            // Doing nothing when not hijacked leaves a search the game started on its own
            // untouched.
            if (!_hijacked)
                return;
            _hijacked = false;
            c.searchForPlayers.inProgress = false;
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            // a and b are struct copies, so zeroing y doesn't change the caller's vectors.
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }
    }
}
