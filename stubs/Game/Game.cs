// Stand-in for the game's own classes that the plug-in touches: the player, monsters, items,
// entrances, reverb and the managers. A plain object model; none of the game's rules beyond
// what the plug-in reads back (falling, damage, teleporting, hits) is simulated.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public ulong playerClientId;
        public int health = 100;
        /// <summary>The suit this player wears, by name; the host changes it.</summary>
        public string currentSuit = "Default";
        public bool isPlayerDead, isPlayerControlled;
        public float fallValue, fallValueUncapped;
        public bool takingFallDamage;
        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModel;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public bool isGrabbingObjectAnimation, activatingItem, inTerminalMenu, isTypingChat, inSpecialInteractAnimation, isClimbingLadder;
        public QuickMenuManager quickMenuManager;
        public bool isInElevator, isInHangarShipRoom, isInsideFactory;
        public AudioReverbTrigger currentAudioTrigger;
        InputAction move;

        // Moves by fallValue (metres a second upwards), falling under gravity onto the floor below;
        // the owner also walks with the Move action.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (isPlayerDead || !isPlayerControlled) return;
            float dt = Time.deltaTime;
            if (IsOwner && move == null && IngamePlayerSettings.Instance != null) move = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move");
            Vector2 walk = IsOwner && move != null ? move.ReadValue<Vector2>() : Vector2.zero;
            Vector3 pos = transform.position + (transform.forward * walk.y + transform.right * walk.x) * (4.5f * dt);
            RaycastHit floor;
            bool grounded = Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out floor, 200f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            pos.y += fallValue * dt;
            if (grounded && pos.y <= floor.point.y) { pos.y = floor.point.y; fallValue = 0f; }
            else fallValue -= 9.81f * dt;
            transform.position = pos;
        }

        /// <summary>
        /// Only health changes and is logged. The sound, RPC, cause-of-death, animation and force
        /// arguments are ignored, whereas the game plays the hurt effects and syncs the damage over
        /// the network.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, int causeOfDeath = 0, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default(Vector3))
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            Debug.Log("Player " + playerClientId + " took " + damageNumber + (fallDamage ? " fall" : "") + " damage, health " + health + ".");
            if (health <= 0) KillPlayer(Vector3.zero);
        }

        /// <summary>
        /// Only these three fields are set. bodyVelocity is ignored and, unlike the game, no dead
        /// body is spawned.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity)
        {
            health = 0;
            isPlayerDead = true;
            isPlayerControlled = false;
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
            fallValue = 0f;
        }

        /// <summary>A hit of force 1 (a shovel) costs a player 20 health.</summary>
        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            DamagePlayer(force * 20, true, true, 0, 0, false, hitDirection);
            return true;
        }
    }
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, GameNetcodeStuff.PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class EnemyAI : NetworkBehaviour
{
    public int enemyHP = 3;
    public bool isEnemyDead, isOutside = true;
    public NavMeshAgent agent;
    public Vector3 serverPosition;

    public void SetEnemyOutside(bool outside) { isOutside = outside; }

    public void HitEnemy(int force = 1, GameNetcodeStuff.PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        Debug.Log(name + " took " + force + " hit" + (force == 1 ? "" : "s") + ", HP " + enemyHP + ".");
        if (enemyHP <= 0) isEnemyDead = true;
    }
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    public virtual bool Hit(int force, Vector3 hitDirection, GameNetcodeStuff.PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        mainScript.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isInFactory;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int audioReverbPreset;
}

public class AudioReverbTrigger : MonoBehaviour
{
    /// <summary>Records that this preset is the one the player hears now.</summary>
    public void ChangeAudioReverbForPlayer(GameNetcodeStuff.PlayerControllerB player) { player.currentAudioTrigger = this; }
}

public class AudioReverbPresets : MonoBehaviour
{
    public AudioReverbTrigger[] audioPresets;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts;
    public int collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders");
    public Collider shipInnerRoomBounds;
    void Awake() { Instance = this; }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
    void Awake() { Instance = this; }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    void Awake() { Instance = this; }

    /// <summary>
    /// Prints the tip to the console instead of showing it on the HUD; isWarning, useSave and
    /// prefsKey are ignored.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        System.Console.WriteLine("Tip: " + headerText + ": " + bodyText.Replace("\n", " / "));
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    void Awake() { Instance = this; }
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance;
    public AudioMixer diageticMixer;
    void Awake() { Instance = this; }
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;
    public bool InBuildMode;
    void Awake() { Instance = this; }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public PlayerInput playerInput;
    void Awake() { Instance = this; }
}
