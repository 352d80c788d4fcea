/*
 * Drives the game objects from typed console commands, one command per line, until input ends or a
 * line reads "quit". Start loads the main plug-in and the example plug-in, builds the game,
 * card-choice and game-mode objects, and selects Arms Race. It must run before Execute, because
 * the commands read PlayerManager.instance, CardChoice.instance and the two mode objects. Execute
 * splits each line into words plus the text after the first word, and Run dispatches on that first
 * word. Three values are shared across commands: the network mode, the open mods-menu root and the
 * active game mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Calvario.RoundsRpgMod;
using Photon.Pun;
using RWF.GameModes;
using TMPro;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The example host: loads the plug-ins as BepInEx does, sets up the game's stand-ins and turns typed
    /// commands (one a line) into the host's actions: frames, mouse, game events.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Invariant culture makes "1.5" parse and print the same whatever the machine's locale is.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Starts as "offline". It is set by the "net" command and applied again by Players, so a
        /// chosen mode survives respawning the players.
        /// </summary>
        private static string _netMode = "offline";
        /// <summary>
        /// Root object of the mods menu. A plain "menu" command destroys it and builds it again;
        /// the other menu subcommands require it to exist.
        /// </summary>
        private static GameObject _menu;
        /// <summary>
        /// Always either ArmsRace or Rwf. The start, round and choose commands branch on which one
        /// it is.
        /// </summary>
        private static MonoBehaviour _gameMode;

        /// <summary>
        /// Set once in Start. SelectGameMode and the command handlers read it afterwards.
        /// </summary>
        public static GM_ArmsRace ArmsRace { get; private set; }
        public static RWFGameMode Rwf { get; private set; }

        public static void Main()
        {
            Start();
            string line;
            // ReadLine returns null at end of input, which ends the loop just as "quit" does.
            while ((line = Console.ReadLine()) != null)
            {
                // Only a line that trims to exactly "quit" stops the loop; every other line, empty
                // ones included, goes to Execute.
                if (line.Trim() == "quit") break;
                Execute(line);
            }
        }

        /// <summary>BepInEx loads each plug-in on a GameObject of its own; then the game's objects wake.</summary>
        public static void Start()
        {
            // Both plug-ins wake before any game object exists, and the main plug-in loads first,
            // which the example's BepInDependency requires.
            Load<MainPlugin>();
            Load<ExamplePlugin>();
            var game = new GameObject("Game");
            game.AddComponent<PlayerManager>();
            game.AddComponent<GameManager>();
            game.AddComponent<CardChoiceVisuals>();
            game.AddComponent<UIHandler>();
            var cards = new GameObject("CardChoice");
            // The PhotonView is added before CardChoice, so it is already on the object when
            // CardChoice is added.
            cards.AddComponent<PhotonView>();
            cards.AddComponent<CardChoice>();
            // Each game mode gets an object of its own, so SelectGameMode can switch a mode off by
            // deactivating its object.
            ArmsRace = new GameObject("GM_ArmsRace").AddComponent<GM_ArmsRace>();
            Rwf = new GameObject("RWFGameMode").AddComponent<RWFGameMode>();
            // Arms Race is the default; this call also deactivates the RWF object.
            SelectGameMode("arms");
        }

        private static void Load<T>() where T : BaseUnityPlugin => new GameObject(typeof(T).FullName).AddComponent<T>();

        public static void Execute(string line)
        {
            // Empty entries are dropped, so "click  10   20" gives three words. A blank line
            // returns on the next check without doing anything.
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            // After Trim the line begins with the first word, so this keeps everything after it
            // with inner spaces intact. For example, "press  Start game " gives "Start game",
            // which lets button labels contain spaces.
            string rest = line.Trim().Substring(words[0].Length).Trim();
            try
            {
                // Only parse errors and out-of-range indexes are caught, for example "click 10"
                // reading the missing w[2]; the line is echoed with a "?" prefix and the loop goes
                // on.
                Run(words, rest);
            }
            catch (Exception error) when (error is FormatException || error is IndexOutOfRangeException || error is ArgumentOutOfRangeException)
            {
                Console.WriteLine("? " + line.Trim() + ": " + error.Message);
            }
        }

        private static float F(string text) => float.Parse(text, Invariant);
        private static int I(string text) => int.Parse(text, Invariant);
        /// <summary>
        /// Prints up to three decimals and drops trailing zeros: 2 prints "2", 1.5 prints "1.5",
        /// 0.12345 prints "0.123".
        /// </summary>
        private static string N(float value) => value.ToString("0.###", Invariant);
        /// <summary>
        /// Returns the first player whose playerID equals the parsed id; the text is parsed again
        /// for every player compared.
        /// </summary>
        private static Player P(string id) => PlayerManager.instance.players.First(player => player.playerID == I(id));

        private static void Run(string[] w, string rest)
        {
            switch (w[0])
            {
                case "frame":
                    // With no count given, exactly one frame runs.
                    int frames = w.Length > 1 ? I(w[1]) : 1;
                    for (int i = 0; i < frames; i++) Engine.Frame();
                    Console.WriteLine("frame " + Engine.FrameCount + ", time " + N(Time.time));
                    break;
                case "screen":
                    // Lists what the last repaint recorded. The colour is shown only for textures
                    // and for items that are not white, and newlines in text are escaped so each
                    // item stays on one output line.
                    foreach (GUI.Drawn drawn in GUI.LastRepaint)
                        Console.WriteLine(drawn.Kind + " [" + drawn.Rect + "]" + (drawn.Enabled ? "" : " (disabled)")
                            + (drawn.Kind == "Texture" || drawn.Color != Color.white ? " " + drawn.Color : "") + (drawn.Text.Length > 0 ? " \"" + drawn.Text.Replace("\n", "\\n") + "\"" : ""));
                    Console.WriteLine("(" + GUI.LastRepaint.Count + " drawn)");
                    break;
                case "click":
                    // A click is a left-button down followed by an up at the same point.
                    Mouse(EventType.MouseDown, F(w[1]), F(w[2]));
                    Mouse(EventType.MouseUp, F(w[1]), F(w[2]));
                    Console.WriteLine("clicked at " + w[1] + "," + w[2]);
                    break;
                case "drag":
                    Mouse(EventType.MouseDown, F(w[1]), F(w[2]));
                    // The drag moves in quarter steps. From 0,0 to 100,40 the drag events fall at
                    // 25,10, 50,20, 75,30 and 100,40, and the button is released at the end point.
                    for (int step = 1; step <= 4; step++)
                        Mouse(EventType.MouseDrag, F(w[1]) + (F(w[3]) - F(w[1])) * step / 4f, F(w[2]) + (F(w[4]) - F(w[2])) * step / 4f);
                    Mouse(EventType.MouseUp, F(w[3]), F(w[4]));
                    Console.WriteLine("dragged from " + w[1] + "," + w[2] + " to " + w[3] + "," + w[4]);
                    break;
                case "press":
                    // The whole remainder of the line is the command name. A handler that takes
                    // the event changes its type to Used, which the next line checks.
                    var press = new Event { type = EventType.ExecuteCommand, commandName = rest };
                    Engine.GuiEvents(press);
                    Console.WriteLine(press.type == EventType.Used ? "pressed \"" + rest + "\"" : "no enabled button \"" + rest + "\"");
                    break;
                case "menu":
                    Menu(w, rest);
                    break;
                case "players":
                    Players(I(w[1]));
                    break;
                case "pick":
                    // Starts the game's own pick coroutine on CardChoice for the given player id.
                    CardChoice.instance.StartCoroutine(CardChoice.instance.DoPick(1, I(w[1]), PickerType.Player));
                    Console.WriteLine("the game starts a card pick for player " + w[1]);
                    break;
                case "game":
                    SelectGameMode(w[1]);
                    break;
                case "start":
                    // If Arms Race is not the active mode, the RWF mode is started.
                    if (_gameMode is GM_ArmsRace arms) arms.StartGame(); else Rwf.StartGame();
                    Console.WriteLine("game mode " + _gameMode.name + ": StartGame");
                    break;
                case "round":
                    // The arguments are winning team ids.
                    int[] winners = w.Skip(1).Select(I).ToArray();
                    // Arms Race takes one winner and one loser. The loser is the first team id of
                    // any player that differs from the winner, or 0 when there is none; with teams
                    // 0, 1 and 2, "round 1" passes loser 0. RWF receives the whole winner array
                    // instead.
                    if (_gameMode is GM_ArmsRace race)
                        race.RoundOver(winners[0], PlayerManager.instance.players.Select(p => p.teamID).FirstOrDefault(team => team != winners[0]));
                    else Rwf.RoundOver(winners);
                    Console.WriteLine("round won by team " + string.Join(", ", winners));
                    break;
                case "choose":
                    // In RWF the text goes to the game-over handler unchanged; Arms Race accepts
                    // only REMATCH, which resets the match.
                    if (_gameMode == Rwf) RWF.RoundEndHandler.OnGameOverChoose(rest);
                    else if (rest == "REMATCH") ArmsRace.ResetMatch();
                    else Console.WriteLine("? Arms Race's game-over choice is REMATCH");
                    break;
                case "shoot":
                    Player shooter = P(w[1]);
                    // Attack returns whether a shot was fired, and the message reports a refusal
                    // as cooldown or missing ammo.
                    bool fired = shooter.GetComponentInChildren<Gun>().Attack(1f);
                    Console.WriteLine(fired ? "player " + w[1] + " attacks" : "player " + w[1] + " can't attack now (cooldown or no ammo)");
                    break;
                case "aim":
                    P(w[1]).data.input.aim = new Vector3(F(w[2]), F(w[3]), 0f);
                    Console.WriteLine("player " + w[1] + " aims at " + w[2] + "," + w[3]);
                    break;
                case "move":
                    P(w[1]).transform.position = new Vector3(F(w[2]), F(w[3]), 0f);
                    Console.WriteLine("player " + w[1] + " moved to " + w[2] + "," + w[3]);
                    break;
                case "vel":
                    P(w[1]).GetComponent<Rigidbody2D>().velocity = new Vector2(F(w[2]), F(w[3]));
                    Console.WriteLine("player " + w[1] + " velocity " + w[2] + "," + w[3]);
                    break;
                case "hit":
                    Player target = P(w[1]);
                    // The attacker is optional as a fourth word. Without it, null is passed as the
                    // attacker and the message leaves out "by player".
                    Player from = w.Length > 3 ? P(w[3]) : null;
                    float before = target.data.health;
                    // The damage vector points straight up, and its length is the amount typed.
                    target.data.healthHandler.CallTakeDamage(Vector2.up * F(w[2]), target.transform.position, null, from);
                    Console.WriteLine("player " + w[1] + " hit for " + w[2] + (from ? " by player " + w[3] : "") + ": health " + N(before) + " -> " + N(target.data.health));
                    break;
                case "block":
                    Block block = P(w[1]).data.block;
                    // A block counts as happening only if sinceBlock was above 0 before TryBlock
                    // and equals 0 after it.
                    float since = block.sinceBlock;
                    block.TryBlock();
                    Console.WriteLine("player " + w[1] + " presses block: " + (since > 0f && block.sinceBlock == 0f ? "blocks" : "nothing") + (block.IsOnCD() ? " (on cooldown)" : ""));
                    break;
                case "reset":
                    P(w[1]).FullReset();
                    Console.WriteLine("player " + w[1] + ": the game's round reset (FullReset)");
                    break;
                case "net":
                    _netMode = w[1];
                    // One more actor than there are players is requested, matching Players. Each
                    // existing player's view is then given a new owner through Actor.
                    PhotonNetwork.SetMode(_netMode, PlayerManager.instance.players.Count + 1);
                    foreach (Player player in PlayerManager.instance.players) player.data.view.OwnerActorNr = Actor(player.playerID);
                    Console.WriteLine("network: " + _netMode + ", local actor " + PhotonNetwork.LocalPlayer.ActorNumber + ", master " + PhotonNetwork.IsMasterClient);
                    break;
                case "leave":
                    PhotonNetwork.Leave(P(w[1]).data.view.OwnerActorNr);
                    Console.WriteLine("the owner of player " + w[1] + " left the room");
                    break;
                case "state":
                    // Without an id every player is printed; with an id only the matching one is.
                    foreach (Player player in PlayerManager.instance.players.Where(p => w.Length < 2 || p.playerID == I(w[1]))) State(player);
                    // Any engine object carrying a MoveTransform is listed as a projectile, with
                    // the damage and colour from its ProjectileHit.
                    foreach (MoveTransform bullet in Engine.Objects.Select(o => o.GetComponent<MoveTransform>()).Where(b => b))
                        Console.WriteLine("projectile at " + (Vector2)bullet.transform.position + " velocity " + (Vector2)bullet.velocity + " size " + N(bullet.transform.localScale.x)
                            + " damage " + N(bullet.GetComponent<ProjectileHit>().damage) + " colour " + bullet.GetComponent<ProjectileHit>().projectileColor);
                    Console.WriteLine("picking: " + string.Join(", ", SkillTreeRuntime.PlayersStillPicking) + (CardChoice.instance.IsPicking ? " (CardChoice.IsPicking)" : "")
                        + "; playing: " + GameManager.instance.isPlaying);
                    Console.WriteLine("room \"" + PhotonNetwork.CurrentRoom.Name + "\" properties: "
                        + string.Join(", ", PhotonNetwork.CurrentRoom.CustomProperties.Select(pair => pair.Key + " = " + pair.Value)));
                    break;
                default:
                    Console.WriteLine("? unknown command " + w[0]);
                    break;
            }
        }

        /// <summary>
        /// Every synthetic mouse event uses the left button at the given GUI coordinates.
        /// </summary>
        private static void Mouse(EventType type, float x, float y) => Engine.GuiEvents(new Event { type = type, button = 0, mousePosition = new Vector2(x, y) });

        /// <summary>Player 0 belongs to this client; in a room the others belong to the other actors.</summary>
        public static int Actor(int playerIndex)
        {
            // Player 0, or any player while offline, belongs to the local actor. Otherwise the
            // actors 1 to playerIndex+1 are taken without the local one, and the (playerIndex−1)th
            // is picked. With local actor 1, player 1 gets 2 and player 2 gets 3; with local actor
            // 2, player 1 gets 1 and player 2 gets 3.
            int local = PhotonNetwork.LocalPlayer.ActorNumber;
            if (playerIndex == 0 || PhotonNetwork.OfflineMode) return local;
            return Enumerable.Range(1, playerIndex + 1).Where(actor => actor != local).ElementAt(playerIndex - 1);
        }

        public static void Players(int count)
        {
            // Old players are destroyed and the list is emptied before the network mode is reset,
            // so Spawn starts from an empty list.
            foreach (Player old in PlayerManager.instance.players) UnityEngine.Object.Destroy(old.gameObject);
            PlayerManager.instance.players.Clear();
            PhotonNetwork.SetMode(_netMode, count + 1);
            // Each player gets team id equal to its id and stands 2 units further along x, so
            // player 3 is on team 3 at x = 6.
            for (int id = 0; id < count; id++)
                PlayerManager.instance.Spawn(id, id, new Vector3(2f * id, 0f, 0f), Actor(id));
            Console.WriteLine(count + " players, one a team, 2 units apart");
        }

        public static void SelectGameMode(string mode)
        {
            // Only "rwf" selects RWF; any other word selects Arms Race.
            _gameMode = mode == "rwf" ? (MonoBehaviour)Rwf : ArmsRace;
            // Only the selected mode's object stays active.
            ArmsRace.gameObject.SetActive(_gameMode == ArmsRace);
            Rwf.gameObject.SetActive(_gameMode == Rwf);
            Console.WriteLine("game mode: " + _gameMode.name);
        }

        /// <summary>
        /// A plain "menu" rebuilds the menu from every registered menu entry. "menu press
        /// &lt;label&gt;" clicks the first button whose text matches exactly, and "menu slide
        /// &lt;value&gt;" moves the first slider. Any other second word does nothing. Whenever the
        /// menu exists afterwards, all its texts are listed.
        /// </summary>
        private static void Menu(string[] w, string rest)
        {
            if (w.Length == 1)
            {
                if (_menu) UnityEngine.Object.Destroy(_menu);
                _menu = new GameObject("Mods menu");
                foreach (Unbound.MenuEntry entry in Unbound.Menus) entry.GuiAction(_menu);
            }
            else if (!_menu) Console.WriteLine("the menu is not open");
            else if (w[1] == "press")
            {
                // The label is the rest of the line after "press", with its inner spaces kept.
                string label = rest.Substring("press".Length).Trim();
                MenuAction action = _menu.GetComponentsInChildren<MenuAction>().FirstOrDefault(a => a.GetComponent<TextMeshProUGUI>().text == label);
                // The outcome is printed before the click runs, so any output from the click
                // appears after it.
                Console.WriteLine(action ? "pressed " + label : "no menu button " + label);
                action?.Click?.Invoke();
            }
            else if (w[1] == "slide")
            {
                UnityEngine.UI.Slider slider = _menu.GetComponentInChildren<UnityEngine.UI.Slider>();
                // Slide returning false is reported as a locked slider.
                Console.WriteLine(slider.Slide(F(w[2])) ? "slid to " + w[2] : "the slider is locked");
            }
            if (!_menu) return;
            foreach (TextMeshProUGUI text in _menu.GetComponentsInChildren<TextMeshProUGUI>())
            {
                UnityEngine.UI.Slider slider = text.GetComponent<UnityEngine.UI.Slider>();
                // A text is a button if it carries a MenuAction, otherwise a slider if it carries
                // one (with value and lock state), and plain text otherwise.
                string kind = text.GetComponent<MenuAction>() ? "button" : slider ? "slider " + N(slider.value) + (slider.interactable ? "" : ", locked") : "text";
                Console.WriteLine("  " + text.text + " (" + kind + ")");
            }
        }

        /// <summary>
        /// Prints one player across four lines (identity and health, gun, block, stats) and then a
        /// line of RPG progress.
        /// </summary>
        private static void State(Player player)
        {
            CharacterData data = player.data;
            CharacterStatModifiers stats = player.GetComponent<CharacterStatModifiers>();
            // The gun is read from the held item, not from the player object itself.
            Gun gun = player.GetComponent<Holding>().holdable.GetComponent<Gun>();
            GunAmmo ammo = gun.GetComponent<GunAmmo>();
            // Inactive children are searched too, so a blade that exists but is hidden is found
            // and then reported as not drawn.
            LineRenderer blade = gun.GetComponentsInChildren<LineRenderer>(true).FirstOrDefault(line => line.name == "GPT RPG Sword Blade");
            bool sprites = gun.GetComponentsInChildren<SpriteRenderer>(true).Any(sprite => sprite.enabled);
            PlayerProgress progress = SkillTreeRuntime.GetProgress(player.playerID);
            Console.WriteLine("player " + player.playerID + " (team " + player.teamID + ", actor " + data.view.OwnerActorNr + (data.view.IsMine ? ", mine" : "") + ")"
                + ": health " + N(data.health) + "/" + N(data.maxHealth) + (data.dead ? " DEAD" : "") + ", respawns " + stats.remainingRespawns + "/" + stats.respawns
                + ", position " + (Vector2)player.transform.position + ", velocity " + player.GetComponent<Rigidbody2D>().velocity + ", aim " + (Vector2)data.aimDirection);
            Console.WriteLine("  gun: damage " + N(gun.damage) + ", attackSpeed " + N(gun.attackSpeed) + ", recoil " + N(gun.recoil) + ", bodyRecoil " + N(gun.bodyRecoil)
                + ", projectiles " + gun.numberOfProjectiles + ", reflects " + gun.reflects + ", colour " + gun.projectileColor
                + ", ammo " + ammo.currentAmmo + "/" + ammo.maxAmmo + " (reload " + N(ammo.reloadTime * ammo.reloadTimeMultiplier) + " s)"
                + ", gun sprites " + (sprites ? "shown" : "hidden") + ", sword " + (blade && blade.enabled ? "drawn, reach " + N(blade.GetPosition(1).y) : "not drawn"));
            Console.WriteLine("  block: cooldown " + N(data.block.Cooldown()) + (data.block.IsOnCD() ? " (on cooldown)" : "") + ", healing " + N(data.block.healing)
                + ", blocking " + data.block.IsBlocking());
            Console.WriteLine("  stats: movementSpeed " + N(stats.movementSpeed) + ", jump " + N(stats.jump) + ", regen " + N(stats.regen) + ", lifeSteal " + N(stats.lifeSteal)
                + ", secondsToTakeDamageOver " + N(stats.secondsToTakeDamageOver) + ", slow " + N(stats.GetSlow()) + ", jumps " + data.currentJumps + "/" + data.jumps
                + ", stun " + N(player.GetComponent<StunHandler>().RemainingStun) + " s");
            // Takes the general nodes together with the selected class's nodes, keeps those above
            // level 0, and writes each as "id level".
            string levels = string.Join(", ", UpgradeCatalog.General.Concat(UpgradeCatalog.ForClass(progress.SelectedClass))
                .Select(node => (node, level: progress.GetLevel(node.Tree, node.Id))).Where(n => n.level > 0).Select(n => n.node.Id + " " + n.level));
            // Sword style is shown only for warriors and the element only for mages; the class
            // title goes through Localization.ClassTitle.
            Console.WriteLine("  rpg: class " + (progress.SelectedClass == PlayerClass.None ? "none" : Localization.ClassTitle(PlayerClasses.Find(progress.SelectedClass)))
                + ", points " + progress.Points
                + (progress.SelectedClass == PlayerClass.Warrior ? ", sword " + progress.SwordStyle + (progress.WarriorSubclassChosen ? " (subclass)" : "") : "")
                + (progress.SelectedClass == PlayerClass.Mage ? ", element " + progress.SelectedElement : "")
                + ", levels: " + (levels.Length > 0 ? levels : "none"));
        }
    }
}
