// The host: what BepInEx, the game and the player's hands do around the plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ModelReplacement;
using TooManyEmotes;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Example
{
    /// <summary>
    /// Runs a scripted session. Start must run once first, because Round.Start creates the players,
    /// managers and input devices that every command reaches. After that, each Run call takes one
    /// command line and prints one reply, and most commands act on Round.Local, the player in slot
    /// 0.
    /// </summary>
    public class Host
    {
        const string Channel = "syrelor.strangemodel.fx";

        /// <summary>Loads ModelReplacementAPI and the plug-in, then a scene and a round with TooManyEmotes' table.</summary>
        public void Start(string pluginDll)
        {
            // The API is loaded before the plug-in DLL because Chainloader refuses a plug-in whose
            // hard dependency GUID is not yet in PluginInfos; this order lets a plug-in that
            // depends on ModelReplacementAPI load.
            Chainloader.LoadPlugin(typeof(ModelReplacementAPI));
            Chainloader.LoadPlugins(pluginDll);
            SceneManager.LoadScene("SampleSceneRelay");
            // Round.Start replaces Keyboard.current and Mouse.current and builds the level and
            // four player slots, so the key, mouse and player commands need it to have run.
            Round.Start();
            EmotesManager.allUnlockableEmotesDict["dream_stance"] = new UnlockableEmote("dream_stance", "Dream Stance");
            EmoteControllerPlayer.emoteControllerLocal = new EmoteControllerPlayer();
        }

        /// <summary>
        /// Words are split on spaces with empty entries dropped, so "  goto 1 2 3 " gives four
        /// words. Blank lines and lines whose first word starts with # print nothing. Bad numbers,
        /// missing words, unknown enum names and overflow are reported as "? line (message)" and
        /// the session goes on; any other exception, such as a NullReferenceException, reaches the
        /// caller.
        /// </summary>
        public void Run(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            try { Console.WriteLine(Command(w)); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is OverflowException)
            {
                Console.WriteLine("? " + line + " (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Uses the invariant culture, so "1.5" reads the same whatever the machine's locale.
        /// </summary>
        static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads three words from index at as x, y and z: for "goto 1 2 3", V(w, 1) is (1, 2, 3).
        /// Fewer than three words there throw an IndexOutOfRangeException, which Run reports.
        /// </summary>
        static Vector3 V(string[] w, int at) { return new Vector3(F(w[at]), F(w[at + 1]), F(w[at + 2])); }
        static PlayerControllerB Local { get { return Round.Local; } }

        string Command(string[] w)
        {
            switch (w[0])
            {
                case "suit":
                    Local.currentSuit = w[1];
                    Engine.Frame();
                    return "player 0 wears " + w[1];
                case "key":
                    // Key names parse case-insensitively, so "key space down" presses Space; any
                    // third word other than "down" releases the key.
                    Key key = (Key)Enum.Parse(typeof(Key), w[1], true);
                    if (w[2] == "down") Keyboard.current.Press(key); else Keyboard.current.Release(key);
                    return "key " + key + " " + w[2];
                case "mouse":
                    MouseButton button = (MouseButton)Enum.Parse(typeof(MouseButton), w[1], true);
                    if (w[2] == "down") Mouse.current.Press(button); else Mouse.current.Release(button);
                    return "mouse " + w[1] + " " + w[2];
                case "wait":
                    Engine.Run(F(w[1]));
                    return "time " + Time.time.ToString("0.00", CultureInfo.InvariantCulture);
                case "look":
                    // Yaw turns the whole player, while pitch turns only the camera's local
                    // rotation. "look 90 0" gives forward (1.00, 0.00, 0.00), and "look 0 30"
                    // tilts it down to (0.00, -0.50, 0.87).
                    Local.transform.rotation = Quaternion.Euler(0f, F(w[1]), 0f);
                    Local.gameplayCamera.transform.localRotation = Quaternion.Euler(F(w[2]), 0f, 0f);
                    return "looking " + Local.gameplayCamera.transform.forward.ToString("0.00");
                case "goto":
                    // TeleportPlayer also resets fallValue, so a player placed in mid-air starts
                    // falling from rest.
                    Local.TeleportPlayer(V(w, 1));
                    return "player 0 at " + Local.transform.position.ToString("0.00");
                case "item":
                    Local.currentlyHeldObjectServer = w[1] == "on" ? new GameObject("Item").AddComponent<GrabbableObject>() : null;
                    Local.ItemSlots[0] = Local.currentlyHeldObjectServer;
                    return "holding " + (Local.currentlyHeldObjectServer != null ? "an item" : "nothing");
                case "enemy":
                    // An optional fifth word sets the HP, which defaults to 3. Round.Enemy counts
                    // a monster as outside only when y is above -80, so "enemy 0 -100 0" spawns
                    // one inside.
                    EnemyAI enemy = Round.Enemy(V(w, 1), w.Length > 4 ? int.Parse(w[4]) : 3);
                    return enemy.name + " at " + enemy.transform.position.ToString("0.00");
                case "player":
                    Round.Join(1, V(w, 1));
                    return "player 1 joined at " + V(w, 1).ToString("0.00");
                case "hurt":
                    // Only the exact word "fall" marks the damage as fall damage. From 100 health,
                    // "hurt 30" leaves 70. "hurt 120" replies health 0, because DamagePlayer calls
                    // KillPlayer once health is zero or below, and KillPlayer sets health to 0.
                    Local.DamagePlayer(int.Parse(w[1]), fallDamage: w.Length > 2 && w[2] == "fall");
                    return "player 0 health " + Local.health;
                case "die":
                    Local.KillPlayer(Vector3.zero);
                    Engine.Frame();
                    return "player 0 died";
                case "net":
                    return Net(w);
                case "receive":
                    // Needs a network started by the net command. The second word is the sender's
                    // client id and the third is the payload in hex, so "receive 1 0A0B" delivers
                    // two bytes; odd-length or non-hex text throws a FormatException that Run
                    // reports.
                    if (!NetworkManager.Singleton.IsListening) return "offline: nothing arrives";
                    byte[] bytes = Convert.FromHexString(w[2]);
                    NetworkManager.Singleton.CustomMessagingManager.Receive(Channel, ulong.Parse(w[1]), bytes);
                    return "received " + bytes.Length + " bytes from " + w[1];
                case "status":
                    return Status();
            }
            return "? unknown command " + w[0];
        }

        /// <summary>
        /// Shuts networking down first, so each call restarts it. "net host 2" passes 2 to
        /// StartHost, "net client" starts a client, and any other word leaves it offline. After
        /// each start, a handler prints every message sent through CustomMessagingManager as hex.
        /// </summary>
        string Net(string[] w)
        {
            NetworkManager net = NetworkManager.Singleton;
            net.Shutdown();
            if (w[1] == "host") net.StartHost(int.Parse(w[2]));
            else if (w[1] == "client") net.StartClient(1);
            else { Engine.Frame(); return "offline"; }
            net.CustomMessagingManager.Sent += (name, client, bytes) => Console.WriteLine("sent to " + client + ": " + Convert.ToHexString(bytes));
            Engine.Frame();
            return (net.IsServer ? "host" : "client") + " with clients " + string.Join(",", net.ConnectedClientsIds);
        }

        static string Status()
        {
            List<string> lines = new List<string>();
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts.Where(p => p.isPlayerControlled || p.isPlayerDead))
            {
                string flags = (p.isPlayerDead ? " dead" : "") + (p.isInsideFactory ? " inside" : "") + (p.isInHangarShipRoom ? " ship" : "") + (p.isInElevator ? " elevator" : "");
                lines.Add("player " + p.playerClientId + ": pos " + p.transform.position.ToString("0.00") + " view " + p.gameplayCamera.transform.forward.ToString("0.00") +
                    " health " + p.health + flags + " reverb " + (p.currentAudioTrigger != null ? p.currentAudioTrigger.name : "none") + " suit " + p.currentSuit);
            }
            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
                lines.Add("monster " + e.name + ": pos " + e.transform.position.ToString("0.00") + " HP " + e.enemyHP + (e.isEnemyDead ? " dead" : "") + (e.isOutside ? " outside" : " inside"));
            BodyReplacementBase worn = Local.GetComponent<BodyReplacementBase>();
            GameObject model = worn == null ? null : Local.isPlayerDead ? worn.replacementDeadBody : worn.replacementModel;
            if (model != null)
            {
                List<Transform> all = new List<Transform>();
                Collect(model.transform, all);
                // Cape bones are grouped by the part of the name before the first underscore, and
                // each group's tip is the bone whose name sorts last: Cape_0, Cape_1 and Cape_2
                // report "Cape tip" at Cape_2's position.
                IEnumerable<string> tips = all.Where(t => t.name.StartsWith("Cape")).GroupBy(t => t.name.Split('_')[0])
                    .Select(g => g.Key + " tip " + g.OrderBy(t => t.name).Last().position.ToString("0.00"));
                lines.Add("model: scale " + model.transform.localScale.x.ToString("0.000", CultureInfo.InvariantCulture) + ", " + string.Join(", ", tips));
            }
            foreach (GameObject g in Engine.Objects.Where(g => g.transform.parent == null && g.activeInHierarchy && g.name.StartsWith("Strange")))
                lines.Add("object " + g.name + " at " + g.transform.position.ToString("0.00"));
            foreach (AudioSource s in UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying))
                lines.Add("sound " + s.clip.name + " at " + s.transform.position.ToString("0.00"));
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Adds t before its children, depth first, so the list starts with the model root.
        /// </summary>
        static void Collect(Transform t, List<Transform> into)
        {
            into.Add(t);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), into);
        }
    }
}
