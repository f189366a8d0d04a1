// Stand-in for a round of the game, set up by the host: the level DESIGN.md describes, four
// player slots with the local player 0 at the origin, the managers, and monsters on demand.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

public static class Round
{
    /// <summary>
    /// Always slot 0 here, whereas in the game the local player is GameNetworkManager's
    /// localPlayerController, which can sit in any slot.
    /// </summary>
    public static PlayerControllerB Local { get { return StartOfRound.Instance.allPlayerScripts[0]; } }

    public static void Start()
    {
        Keyboard.current = new Keyboard();
        Mouse.current = new Mouse();
        GameObject game = new GameObject("Game");
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        StartOfRound round = game.AddComponent<StartOfRound>();
        game.AddComponent<HUDManager>();
        game.AddComponent<RoundManager>();
        game.AddComponent<ShipBuildModeManager>();
        game.AddComponent<IngamePlayerSettings>().playerInput = game.AddComponent<PlayerInput>();
        AudioMixer mixer = new AudioMixer("Diagetic", "SFX");
        game.AddComponent<SoundManager>().diageticMixer = mixer;

        Box("OutsideFloor", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f), "Room", false);
        Box("Wall", new Vector3(0f, 3f, 12.5f), new Vector3(20f, 6f, 1f), "Room", false);
        Box("InteriorFloor", new Vector3(0f, -100.5f, 0f), new Vector3(60f, 1f, 60f), "Room", false);
        round.shipInnerRoomBounds = Box("ShipInnerRoom", new Vector3(-25f, 2.5f, 0f), new Vector3(10f, 5f, 10f), "Room", true);

        AudioReverbPresets presets = new GameObject("AudioReverbPresets").AddComponent<AudioReverbPresets>();
        presets.audioPresets = new AudioReverbTrigger[2];
        for (int i = 0; i < 2; i++) presets.audioPresets[i] = new GameObject("ReverbPreset" + i).AddComponent<AudioReverbTrigger>();
        Entrance(new Vector3(0f, 0f, -20f), true, 0);
        Entrance(new Vector3(0f, -100f, 0f), false, 1);

        round.allPlayerScripts = new PlayerControllerB[4];
        for (int i = 0; i < 4; i++) round.allPlayerScripts[i] = Player(i);
        game.AddComponent<GameNetworkManager>().localPlayerController = Local;
        Local.isPlayerControlled = true;
    }

    static BoxCollider Box(string name, Vector3 centre, Vector3 size, string layer, bool trigger)
    {
        GameObject go = new GameObject(name);
        go.layer = LayerMask.NameToLayer(layer);
        go.transform.position = centre;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }

    static void Entrance(Vector3 at, bool toBuilding, int preset)
    {
        EntranceTeleport e = new GameObject("EntranceTeleport").AddComponent<EntranceTeleport>();
        e.transform.position = at;
        e.isEntranceToBuilding = toBuilding;
        e.audioReverbPreset = preset;
    }

    // A player stands in a 0.8 x 2 x 0.8 box with its camera at eye height and the rig bones the
    // model is measured against; slot 0 is the local player, the others wait unused below the map.
    static PlayerControllerB Player(int id)
    {
        GameObject go = new GameObject("Player" + id);
        go.layer = LayerMask.NameToLayer("Player");
        go.transform.position = id == 0 ? Vector3.zero : new Vector3(id * 3f, -500f, 0f);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(0.8f, 2f, 0.8f);
        PlayerControllerB player = go.AddComponent<PlayerControllerB>();
        player.playerClientId = (ulong)id;
        player.IsOwner = id == 0;
        player.quickMenuManager = go.AddComponent<QuickMenuManager>();
        GameObject eye = new GameObject("PlayerCamera");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.gameplayCamera = eye.AddComponent<Camera>();
        player.gameplayCamera.enabled = id == 0;
        GameObject model = new GameObject("ScavengerModel");
        model.transform.SetParent(go.transform, false);
        player.thisPlayerModel = model.AddComponent<SkinnedMeshRenderer>();
        string[] names = { "spine", "thigh.L", "shin.L", "foot.L", "arm.L_upper", "arm.L_lower", "hand.L" };
        Vector3[] at = { new Vector3(0f, 0.95f, 0f), new Vector3(-0.1f, 0.9f, 0f), new Vector3(-0.1f, 0.5f, 0f), new Vector3(-0.1f, 0.1f, 0f),
            new Vector3(-0.2f, 1.45f, 0f), new Vector3(-0.45f, 1.45f, 0f), new Vector3(-0.7f, 1.45f, 0f) };
        Transform[] bones = new Transform[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            bones[i] = new GameObject(names[i]).transform;
            bones[i].SetParent(i == 0 ? model.transform : bones[0], false);
            bones[i].position = go.transform.position + at[i];
        }
        player.thisPlayerModel.bones = bones;
        return player;
    }

    /// <summary>Player slot id joins the game at a position.</summary>
    public static PlayerControllerB Join(int id, Vector3 at)
    {
        PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[id];
        player.transform.position = at;
        player.isPlayerControlled = true;
        return player;
    }

    /// <summary>A monster: a 1 x 2 x 1 trigger box on layer Enemies with its hit detector and a nav agent.</summary>
    public static EnemyAI Enemy(Vector3 at, int hp)
    {
        GameObject go = new GameObject("Monster" + RoundManager.Instance.SpawnedEnemies.Count);
        go.transform.position = at;
        EnemyAI enemy = go.AddComponent<EnemyAI>();
        enemy.enemyHP = hp;
        enemy.isOutside = at.y > -80f;
        enemy.agent = go.AddComponent<NavMeshAgent>();
        GameObject body = new GameObject("Collision");
        body.layer = LayerMask.NameToLayer("Enemies");
        body.transform.SetParent(go.transform, false);
        BoxCollider box = body.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(1f, 2f, 1f);
        box.isTrigger = true;
        body.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
        RoundManager.Instance.SpawnedEnemies.Add(enemy);
        return enemy;
    }
}
