// Stand-in for the game's own classes: a plain Coil-Head on a flat floor with no walls, the players,
// the round and the network manager's leave. The Coil-Head's numbers are the game's vanilla ones,
// each written once where the plug-in's transpilers look for it. Patched methods are kept from
// being inlined, so a patch is seen by every caller.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class AISearchRoutine
{
    public bool inProgress;
}

public class EnemyAI : NetworkBehaviour
{
    private static readonly System.Random Rng = new System.Random();

    public int currentBehaviourStateIndex;
    public bool isEnemyDead;
    public bool movingTowardsTargetPlayer;
    public float agentSpeed;
    public Vector3 destination;
    public PlayerControllerB targetPlayer;
    public GameObject[] allAINodes;
    public AISearchRoutine searchForPlayers = new AISearchRoutine();

    private AISearchRoutine _runningSearch;
    private float _nextInterval;
    private float _lastFrame = -1f;

    // Seconds since the last frame this enemy ran.
    protected float deltaTime;

    // On the server: an AI interval every 0.2 s, then a step toward the destination.
    public virtual void Update()
    {
        deltaTime = _lastFrame < 0f ? 0f : Time.time - _lastFrame;
        _lastFrame = Time.time;
        if (!IsServer || isEnemyDead)
            return;
        if (Time.time >= _nextInterval)
        {
            _nextInterval = Time.time + 0.2f;
            DoAIInterval();
        }
        Vector3 to = destination - transform.position;
        to.y = 0f;
        float left = (float)Math.Sqrt(to.sqrMagnitude), step = agentSpeed * deltaTime;
        if (left > 0f && step > 0f)
            transform.position = left <= step ? transform.position + to : transform.position + to * (step / left);
    }

    // The running search walks to random AI nodes, one after another.
    public virtual void DoAIInterval()
    {
        if (_runningSearch != null && Flat(transform.position, destination) < 0.5f)
            SetDestinationToPosition(RandomNode());
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch)
    {
        newSearch.inProgress = true;
        _runningSearch = newSearch;
        SetDestinationToPosition(RandomNode());
    }

    public void StopSearch(AISearchRoutine search)
    {
        search.inProgress = false;
        if (_runningSearch == search)
            _runningSearch = null;
    }

    private Vector3 RandomNode() =>
        allAINodes == null || allAINodes.Length == 0
            ? transform.position
            : allAINodes[Rng.Next(allAINodes.Length)].transform.position;

    // False when a path is asked for and the point is more than 15 m from every AI node.
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            bool onPlan = false;
            foreach (var node in allAINodes ?? new GameObject[0])
                onPlan |= Flat(node.transform.position, position) <= 15f;
            if (!onPlan)
                return false;
        }
        if ((position - destination).sqrMagnitude > 0.0001f)
            Console.WriteLine($"[game] {gameObject.name} heads for {position}");
        destination = position;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool TargetClosestPlayer()
    {
        PlayerControllerB best = null;
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            if (PlayerIsTargetable(p) && (best == null
                || Vector3.Distance(transform.position, p.transform.position) < Vector3.Distance(transform.position, best.transform.position)))
                best = p;
        }
        if (best == null)
            return false;
        targetPlayer = best;
        return true;
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript) =>
        playerScript != null && playerScript.isPlayerControlled && !playerScript.isPlayerDead;

    // No walls: anything within 60 m is in sight.
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width) =>
        Vector3.Distance(transform.position, objectPosition) <= 60f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        if (stateIndex != currentBehaviourStateIndex)
            Console.WriteLine($"[game] {gameObject.name} state {currentBehaviourStateIndex} -> {stateIndex}");
        currentBehaviourStateIndex = stateIndex;
    }

    protected static float Flat(Vector3 a, Vector3 b)
    {
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }
}

// The Coil-Head: searches (state 0) until it sees a player, then chases (state 1); after a burst
// of moving it rests, and while resting it holds still and does not hurt.
public class SpringManAI : EnemyAI
{
    public float currentChaseSpeed = 14.5f;
    public float onCooldownPhase;

    private float _farSince = -1f;
    private float _movingTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (onCooldownPhase > 0f)
            return;
        if (currentBehaviourStateIndex == 0)
        {
            agentSpeed = 6f;
            if (!searchForPlayers.inProgress)
                StartSearch(transform.position, searchForPlayers);
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (PlayerIsTargetable(p) && Vector3.Distance(transform.position, p.transform.position) < 30f
                    && CheckLineOfSightForPosition(p.gameplayCamera.transform.position, 45f))
                {
                    targetPlayer = p;
                    SwitchToBehaviourState(1);
                    StopSearch(searchForPlayers);
                    break;
                }
            }
            return;
        }
        TargetClosestPlayer();
        if (targetPlayer == null || Vector3.Distance(transform.position, targetPlayer.transform.position) > 40f)
        {
            if (_farSince < 0f)
                _farSince = Time.time;
            if (Time.time - _farSince >= 4.5f)
            {
                targetPlayer = null;
                _farSince = -1f;
                SwitchToBehaviourState(0);
            }
            return;
        }
        _farSince = -1f;
        movingTowardsTargetPlayer = true;
        SetDestinationToPosition(targetPlayer.transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (onCooldownPhase > 0f)
        {
            agentSpeed = 0f;
            onCooldownPhase -= deltaTime;
            return;
        }
        if (!IsServer || currentBehaviourStateIndex != 1)
            return;
        if (agentSpeed < currentChaseSpeed)
            agentSpeed = Mathf.Min(agentSpeed + 20f * deltaTime, currentChaseSpeed);
        _movingTime += deltaTime;
        if (_movingTime >= 9f)
        {
            _movingTime = 0f;
            agentSpeed = 0f;
            onCooldownPhase = 11f;
            SetCoilheadOnCooldownClientRpc(true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCoilheadOnCooldownClientRpc(bool setTrue)
    {
        if (setTrue)
            onCooldownPhase = 20f;
        Console.WriteLine($"[game] {gameObject.name} rests for {onCooldownPhase:F1} s");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollideWithPlayer(PlayerControllerB player)
    {
        if (onCooldownPhase <= 0f)
            player.DamagePlayer(90);
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    private void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    // Resets the game's own values when a match is left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInstanceValuesBackToDefault()
    {
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername;
        public ulong actualClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public int health = 100;
        public Camera gameplayCamera;
        // The direction the player faces.
        public Vector3 facing = new Vector3(0f, 0f, 1f);

        private void Awake()
        {
            gameplayCamera = new GameObject("camera").AddComponent<Camera>();
            gameplayCamera.transform.parent = transform;
            gameplayCamera.transform.position = Vector3.up * 1.6f;
        }

        // True when the position lies within half the width, in degrees, of where the player faces.
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f) =>
            Vector3.Angle(facing, pos - gameplayCamera.transform.position) <= width / 2f;

        public void DamagePlayer(int damageNumber)
        {
            health = Math.Max(0, health - damageNumber);
            isPlayerDead = health == 0;
            Console.WriteLine($"[game] {playerUsername} takes {damageNumber} damage, health {health}");
        }
    }
}
