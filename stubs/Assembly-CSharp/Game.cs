// Stand-in for the game's assembly (inspected v81 build), written for this project: only the types,
// fields and properties that the plug-in reads, with no AI. See README.md.
using UnityEngine;

public sealed class EnemyBehaviourState
{
    public string name;
}

public sealed class FlowermanAI : MonoBehaviour
{
    public int currentBehaviourStateIndex;
    public float angerMeter;
    public bool isInAngerMode;
    public bool carryingPlayerBody;
    public bool inKillAnimation;
    public bool isEnemyDead;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public MeshRenderer[] meshRenderers;

    public bool IsOwner { get; set; } = true;
    public bool IsHost { get; set; } = true;
    public bool IsServer { get; set; } = true;
    public ulong NetworkObjectId { get; set; }

    // As the game's EnemyAI.Start does: the renderer arrays are filled here, not before.
    private void Start()
    {
        skinnedMeshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
        meshRenderers = GetComponentsInChildren<MeshRenderer>();
    }
}

public sealed class StartOfRound : MonoBehaviour
{
    public int connectedPlayersAmount;
    public GameNetcodeStuff.PlayerControllerB localPlayerController;

    public static StartOfRound Instance { get; private set; }

    private void Awake() => Instance = this;
}

namespace GameNetcodeStuff
{
    public sealed class PlayerControllerB : MonoBehaviour
    {
        public Camera gameplayCamera;
    }
}
