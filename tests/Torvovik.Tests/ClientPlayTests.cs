using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using Data;
using Tiles;
using Torvovik.Network;
using Torvovik.UI;
using Units;
using UnityEngine;
using UnityEngine.UI;
using VALVOLIX;
using VALVOLIX.IO;
using Weapons;
using Xunit;

namespace Torvovik.Tests
{
    // The client in a match and in its menus, played through its views, against the master, the game server and the DVDB stand-in.
    public class ClientPlayTests : ClientTest
    {
        /// <summary>
        /// Messages in the order they were logged, from the end of the client's boot until Dispose;
        /// DevConsoleRunsTheClientCommands slices it by count to get one command's output.
        /// </summary>
        private readonly List<string> logs = new List<string>();

        /// <summary>
        /// The base constructor has already booted the client when this body runs, so messages
        /// logged during the boot never reach logs.
        /// </summary>
        public ClientPlayTests()
        {
            Application.logMessageReceived += OnLog;
        }

        private void OnLog(string text, string stackTrace, LogType type) => logs.Add(text);

        /// <summary>
        /// The event is static, so without this removal the handler would keep adding later tests'
        /// messages to this instance's list.
        /// </summary>
        public override void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            base.Dispose();
        }

        /// <summary>
        /// Read anew on each use: joining a world or ending a match puts a new Match object here,
        /// which is how the deathmatch test detects the next match.
        /// </summary>
        private static Matches.Match Match => Main.MainClientToMasterServer.Match;

        // Waits until the client plays a match of that world, its player spawned.
        private static Matches.Match WaitForMatch(string worldId)
        {
            // A null WorldMode or PlayerUnit makes the IsKilled comparison null, and null == false
            // is false, so the wait only ends once a live player unit exists in a match of that
            // world.
            Pump(() => Match?.MatchDatum.WorldDatum.Id == worldId && Match.WorldMode?.PlayerUnit?.IsKilled == false, 20000);
            return Match;
        }

        /// <summary>
        /// The path is relative to the world menu's transform; if Find gives null, GetComponent
        /// throws, and the test fails at that line.
        /// </summary>
        private static T View<T>(string path) where T : Component => WorldMenuUI.Instance.transform.Find(path).GetComponent<T>();

        /// <summary>
        /// Invokes the onClick listeners directly, so the button's interactable state is never
        /// checked.
        /// </summary>
        private static void Click(string path) => View<Button>(path).onClick.Invoke();

        /// <summary>
        /// A deferred query: each enumeration reads the notifications present at that moment, which
        /// is why Pump conditions built on it see new ones.
        /// </summary>
        private static IEnumerable<string> Notifications => WorldMenuUI.Instance.notificationsUI.GetComponentsInChildren<NotificationUI>().Select(n => n.getText(""));

        private static IEnumerable<string> ChatLines => ChatUI.Instance.chatMessageHolder.GetComponentsInChildren<Text>().Select(t => t.text);

        // What Escape does: closes the open sidebar, or opens it.
        private static void Escape()
        {
            // The EscapeToggleOff entry registered for the sidebars object decides which branch
            // runs: when it reports active it is turned off, otherwise each EscapeToggleOn
            // callback is called with true.
            var sidebar = EscapeUI.Instance.EscapeToggleOff[WorldMenuUI.Instance.sidebars];
            if (sidebar.isActive())
            {
                sidebar.toggle(false);
            }
            else
            {
                EscapeUI.Instance.EscapeToggleOn.ForEach(toggle => toggle(true));
            }
        }

        // Opens a sidebar menu by its toggle, as a click does.
        private static void Menu(string name)
        {
            // The menu toggles live under the sidebars, so the sidebars are opened first when
            // hidden.
            if (!WorldMenuUI.Instance.sidebars.activeSelf)
            {
                Escape();
            }
            var toggle = View<Toggle>("Canvas/Sidebars/Sidebar/" + name);
            // Going from false to true forces a change, so the toggle's handlers run even when
            // this menu was already the selected one.
            toggle.isOn = false;
            toggle.isOn = true;
        }

        // Typed into the field, which then loses the focus.
        private static void Type(InputField field, string text)
        {
            // Activating first means the deactivation ends an edit that was begun, as when a
            // player clicks out of the field; the search fields in these tests are read only after
            // that.
            field.ActivateInputField();
            field.text = text;
            field.DeactivateInputField();
        }

        /// <summary>
        /// Presses the first PopupButton under the popups holder; both callers expect that to be
        /// the confirming button of the popup just opened.
        /// </summary>
        private static void PopupYes() => MainUI.Instance.popupsHolder.GetComponentsInChildren<PopupButton>()[0].button.onClick.Invoke();

        // One frame that lasts that long.
        private static void Frame(float seconds)
        {
            // The override lasts exactly one RunFrame and is cleared afterwards, so Frame(61)
            // jumps 61 s of game time in a single step without changing later frames.
            PlayerLoopStandIn.FixedDeltaTime = seconds;
            PlayerLoopStandIn.RunFrame();
            PlayerLoopStandIn.FixedDeltaTime = null;
        }

        [Fact]
        public void DeathmatchShotsDeathsKillFeedScoreboardAndMatchEnd()
        {
            var me = SignIn(UserRole.Developer);
            var world = NewWorld(WorldDatumMode.Deathmatch);
            Main.MainClientToMasterServer.JoinWorld(new JoinWorldMessage { worldId = world.Id });
            var match = WaitForMatch(world.Id);
            var player = match.WorldMode.PlayerController;
            // The client's own network id: it picks out the peer's kill message below and is sent
            // back as the killer in the peer's damage report.
            int myId = player.PlayerNetwork.Id;
            // The constructor returns only once the peer has signed in, joined this world and been
            // admitted to its game server.
            var peer = new Peer(world.Id);
            // Without this wait the peer's shots and kill could arrive before the client has that
            // player.
            Pump(() => match.WorldMode.Players.ContainsKey(peer.Id));

            // This one Sync call fires once: the ammo text drops to 11 of 12 and a
            // LinearProjectile object is live.
            player.Weapon.Sync(player.Snapshot.SyncFrame, true, true, false, 0);
            Assert.Equal("11/12", match.WorldMode.ShooterUI.projectilesText.text);
            Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<LinearProjectile>());

            DVConsole.CommandRaw($"dev_weapon 4 {peer.Id}"); // a rocket launcher for the peer
            // The peer starts firing only after it has seen its own weapon pickup, so the moves
            // sent below carry the new weapon.
            peer.Wait<WorldSyncMessage>(m => m.syncKinds[0] == (int)WorldSyncKind.PickupWeapon && m.ids[0] == peer.Id);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            int frame = 0;
            DamagePlayerMessage death = null;
            // Polling sends and checks in the same lambda; the frame count is capped by elapsed
            // time at 60 a second, so after 0.5 s at most 30 moves have gone out, one per poll.
            Pump(() =>
            {
                Vector2 at = player.transform.position;
                if (frame < clock.Elapsed.TotalSeconds * 60) // the peer's 60 moves a second, firing from 3 tiles to the right
                {
                    // Positions are sent in thousandths: a player at x 10.25 puts the peer at
                    // 13250, i.e. 13.25; the position is re-read on each poll, so the peer follows
                    // the player if it moves.
                    peer.Server.Send(new PlayerMoveMessage { syncFrame = ++frame, x = (int)((at.x + 3) * 1000), y = (int)(at.y * 1000), canHoldWeapon = true, attack = true, aimAngle = 180 });
                }
                // The assignment inside the condition keeps the matching kill message for the
                // asserts that follow.
                return (death = peer.Find<DamagePlayerMessage>(m => m.id == myId && m.killed)) != null;
            }, 30000);
            Assert.Equal(peer.Id, death.damagedBy);
            Assert.Contains(peer.Auth.UserDatum.Username + " killed you", Notifications);
            Assert.DoesNotContain(logs, l => l.Contains("Exception")); // the rockets' explosions played

            // The peer reports being killed by the client, which makes the client show its own
            // kill notification and leave a second corpse.
            peer.Server.Send(new PlayerDamagedMessage { damagedBy = myId, currentHealth = 0 });
            Pump(() => Notifications.Contains($"{me.UserDatum.Username} killed {peer.Auth.UserDatum.Username}"));
            // Two corpses: the client's after the rocket and the peer's after its report.
            Assert.Equal(2, PlayerCorpse.Corpses.Count);
            DVConsole.CommandRaw("remove_corpses");
            // One frame for remove_corpses to take effect before the list is checked.
            PlayerLoopStandIn.RunFrame();
            Assert.Empty(PlayerCorpse.Corpses);
            var scoreboard = WorldMenuUI.Instance.scoreboardUI;
            scoreboard.Visible = true; // Tab
            // Kills and deaths of 1 each: one death to the peer's rockets, one kill from the
            // peer's report; StartsWith allows the line to carry more than the name.
            Pump(() => scoreboard.linesHolder.GetComponentsInChildren<ScoreboardLineUI>().Any(l => l.usernameText.text.StartsWith(me.UserDatum.Username) && (l.killsText.text, l.deathsText.text) == ("1", "1")));
            scoreboard.Visible = false;

            // Sends the end-of-match command, with this match's id, through dev_send.
            DVConsole.CommandRaw($"dev_send dev_end_match {match.MatchDatum.Id}");
            Pump(() => Notifications.Contains("Match ended"), 10000);
            // The scoreboard is shown on match end without the test opening it.
            Assert.True(scoreboard.Visible);
            Assert.Contains(ChatLines, l => l.Contains("Match ended"));
            // One frame of 16 s of game time; after it the client is expected in a new Match
            // object of the same world.
            Frame(16);
            Pump(() => Match != match && Match.WorldMode?.PlayerController != null, 20000);
            Assert.Equal(world.Id, Match.MatchDatum.WorldDatum.Id);
        }

        [Fact]
        public void TheScoreboardCountsDownTheLastMinuteOfAMatch()
        {
            SignIn(UserRole.Developer);
            // The lobby match comes first, before the master's match duration is changed for the
            // next world.
            WaitForMatch(Dvdb.Lobby);
            var world = NewWorld(WorldDatumMode.Deathmatch);
            // With 62 s the countdown notice should appear about 62 − 60 = 2 s into the match,
            // well within the 10 s wait; the duration goes back to 600 once this match exists.
            DVConsole.CommandRaw("dev_send_master dev_match_duration 62");
            Main.MainClientToMasterServer.JoinWorld(new JoinWorldMessage { worldId = world.Id });
            WaitForMatch(world.Id);
            DVConsole.CommandRaw("dev_send_master dev_match_duration 600");

            WorldMenuUI.Instance.scoreboardUI.Visible = true; // Tab
            Func<string> endsIn = () => Notifications.FirstOrDefault(n => n.StartsWith("Match ends in: "));
            Pump(() => endsIn() != null, 10000);
            string first = endsIn();
            // A different text than the first one read shows the number is counting down.
            Pump(() => endsIn() != first); // counts down
        }

        [Fact]
        public void DeathmatchWithoutADurationDoesNotEnd()
        {
            SignIn(UserRole.Developer);
            WaitForMatch(Dvdb.Lobby);
            // The master outlives this test, so the finally block restores 600 even when an assert
            // fails.
            DVConsole.CommandRaw("dev_send_master dev_match_duration 0");
            try
            {
                var world = NewWorld(WorldDatumMode.Deathmatch);
                Main.MainClientToMasterServer.JoinWorld(new JoinWorldMessage { worldId = world.Id });
                // A duration of 0 is kept in the match data rather than replaced.
                Assert.Equal(0, WaitForMatch(world.Id).MatchDatum.Duration);
                // A 1 s frame and a normal one give the client time to end the match if it were
                // going to; no "Match ended" notice may appear.
                Frame(1);
                PlayerLoopStandIn.RunFrame();
                Assert.DoesNotContain("Match ended", Notifications);
            }
            finally
            {
                DVConsole.CommandRaw("dev_send_master dev_match_duration 600");
            }
        }

        /// <summary>
        /// Passing true includes inactive lines; lines are matched by the username prefix, as they
        /// may carry more text.
        /// </summary>
        private static IEnumerable<ScoreboardLineUI> ScoreboardLines(UserAuthDatum user) =>
            WorldMenuUI.Instance.scoreboardUI.linesHolder.GetComponentsInChildren<ScoreboardLineUI>(true).Where(l => l.usernameText.text.StartsWith(user.UserDatum.Username));

        [Fact]
        public void RespawnAndRestartKillThePlayerOnceTheCooldownIsOver()
        {
            var me = SignIn();
            var world = WaitForMatch(Dvdb.Lobby).WorldMode.World;

            // A respawn counts as a death on the server, as the scoreboard wait below shows.
            Click("Canvas/Sidebars/Buttons/Respawn");
            Assert.Contains("You respawned", Notifications);
            // The game time at the respawn, base for the 1 s cooldown: waiting until 1.2 s later
            // leaves 0.2 s of margin.
            float respawned = world.Time;
            Pump(() => ScoreboardLines(me).Any(l => l.deathsText.text == "1")); // the server counted the death
            DVConsole.CommandRaw("respawn");
            // During the cooldown both respawn and restart are refused; the refused restart shows
            // no "You restarted".
            Assert.Contains("Respawn is on cooldown (1s)", Notifications);
            DVConsole.CommandRaw("restart");
            Assert.DoesNotContain("You restarted", Notifications);

            Pump(() => world.Time > respawned + 1.2f);
            DVConsole.CommandRaw("restart");
            Assert.Contains("You restarted", Notifications);
            // The restart after the cooldown counts as a second death.
            Pump(() => ScoreboardLines(me).Any(l => l.deathsText.text == "2"));
        }

        [Fact]
        public void TilesOfTheWorldAreShownAndSynced()
        {
            SignIn();
            var worldMode = WaitForMatch(Dvdb.Lobby).WorldMode;
            var world = worldMode.World;

            // A hidden tile, then a shown one of the same id in its place: the tile object comes back from the pool with its animator
            var hidden = world.Set(501, 490, world.MainLayer, 3, new DVTileProperties { Invisible = true });
            PlayerLoopStandIn.RunFrame();
            var tileObject = hidden.TileObject;
            // Same cell and same tile id 3, now visible, so the earlier tile object is expected to
            // be reused rather than rebuilt.
            var shown = world.Set(501, 490, world.MainLayer, 3);
            PlayerLoopStandIn.RunFrame();
            Assert.Same(tileObject, shown.TileObject);
            Assert.NotNull(tileObject.TileObjectAnimator.SpriteRenderer.sprite);

            // A slime nest with a tile inserted in its cell: the server's sync kills the spawned slime
            var nest = world.Set(501, 492, world.MainLayer, 51);
            // Tile 5 in the insertable layer of the nest's cell.
            world.Set(501, 492, world.InsertableLayer, 5);
            PlayerLoopStandIn.RunFrame();
            // Builds a one-entry sync for cell (501, 492) with unit id 1 and value 0, as the game
            // server would send it.
            WorldSyncMessage Sync(WorldSyncKind kind) => new WorldSyncMessage { times = new[] { 0 }, rows = new[] { 501 }, columns = new[] { 492 }, ids = new[] { 1 }, syncKinds = new[] { (int)kind }, syncValues = new[] { 0 } };
            worldMode.OnWorldSyncMessage(Sync(WorldSyncKind.SpawnerSpawnTileUnit));
            // The slime spawned by the first sync, looked up by the id 1 that sync carried.
            var slime = nest.TileUnitSpawner.Get(1);
            worldMode.OnWorldSyncMessage(Sync(WorldSyncKind.TileUnitAlive));
            Assert.True(slime.IsKilled);
            Assert.DoesNotContain(logs, l => l.Contains("Exception"));
        }

        [Fact]
        public void AMinuteWithoutKeysMakesThePlayerAFKForEveryone()
        {
            SignIn();
            var worldMode = WaitForMatch(Dvdb.Lobby).WorldMode;
            // The client's own entry among the players, keyed by its network id; its AFK state
            // comes back from the game server.
            var me = worldMode.Players[worldMode.PlayerController.PlayerNetwork.Id];

            Frame(61);
            Pump(() => me.IsAFK); // as the game server relays it
            // The AFK state shows in the username label above the player.
            Assert.Contains("AFK", me.PlayerUsernameUI.text);
        }

        [Fact]
        public void ChatsInChannelsAndRunsChatCommands()
        {
            var me = SignIn(UserRole.Developer);
            WaitForMatch();
            var chat = Main.MainClientToMasterServer.Chat;
            var input = ChatUI.Instance.inputField;
            Pump(() => chat.ChatChannels.Count == 2); // global and the lobby's match channel
            Assert.Equal(chat.MatchChatId, chat.SelectedChannel);
            Assert.Contains(ChatLines, l => l.Contains("Joined") && l.Contains("global"));

            // Typing the "/g " prefix selects the global channel, empties the input and shows "/g"
            // as the selected channel.
            input.text = "/g ";
            Assert.Equal((chat.GlobalChatId, "", "/g"), (chat.SelectedChannel, input.text, ChatUI.Instance.selectedChannelText.text));
            // SendRaw sends to the channel now selected, so the line must come back carrying the
            // username and ending in ": hello".
            chat.SendRaw(chat.SelectedChannel, "hello");
            Pump(() => ChatLines.Any(l => l.Contains(me.UserDatum.Username) && l.EndsWith(": hello")));
            input.text = "/m ";
            Assert.Equal(chat.MatchChatId, chat.SelectedChannel);

            // Chat commands go through the same SendRaw: "/leave g" drops the global channel from
            // the client's list.
            chat.SendRaw(chat.SelectedChannel, "/leave g");
            Pump(() => !chat.ChatChannels.ContainsKey(chat.GlobalChatId));
            Assert.Contains(ChatLines, l => l.Contains("Left") && l.Contains("global"));
            chat.SendRaw(chat.SelectedChannel, "/join g");
            Pump(() => chat.ChatChannels.ContainsKey(chat.GlobalChatId));
            // A master broadcast appears in the chat wrapped as ">Restart soon<".
            DVConsole.CommandRaw("dev_send_master dev_chat Restart soon");
            Pump(() => ChatLines.Any(l => l.Contains(">Restart soon<")));

            // "/clear" acts locally and at once, so no wait is needed before the check.
            chat.SendRaw(chat.SelectedChannel, "/clear");
            Assert.Empty(ChatLines);
        }

        [Fact]
        public void ApparelAndClassAreChosenInTheirMenusAndKeptAfterSigningOut()
        {
            // The shirt the base apparel gives; the random equip below is expected to land on it.
            const string shirt = "584f10c818494d00096f8fd7";
            var user = NewUser();
            // The whole array is written back, so the cap is added to the base apparel, not put in
            // its place.
            var owned = user["apparel_items"].AsArray(); // the base apparel
            owned.Add("apparel_cap");
            Dvdb.Call(HttpMethod.Put, $"users/{user["id"]}", $"{{\"user\":{{\"apparel_items\":{owned.ToJsonString()}}}}}");
            var me = SignIn(user);
            var worldMode = WaitForMatch(Dvdb.Lobby).WorldMode;
            Func<ApparelBoxUI[]> boxes = () => ApparelPaginationUI.Instance.apparelBoxes.GetComponentsInChildren<ApparelBoxUI>();

            Menu("Apparel");
            Assert.Single(boxes()); // the owned shirt
            View<Toggle>("Canvas/Sidebars/Menus/Apparel/HeadAccessory").isOn = true;
            // A frame for the menu to rebuild its boxes for the head accessory category.
            PlayerLoopStandIn.RunFrame();
            Assert.Equal(2, boxes().Length); // none, and the cap
            // The second box is the cap, the first one being "none".
            boxes()[1].button.onClick.Invoke();
            Assert.Equal("apparel_cap", me.UserDatum.Apparel.HeadAccessory);
            Click("Canvas/Sidebars/Menus/Apparel/EquipRandom");
            Assert.Equal(shirt, me.UserDatum.Apparel.Torso);

            Menu("Classes");
            var runner = View<Transform>("Canvas/Sidebars/Menus/Classes").GetComponentsInChildren<ClassBoxUI>().First(b => b.name.text == "Runner");
            runner.classButton.onClick.Invoke();
            var self = worldMode.Players[worldMode.PlayerController.PlayerNetwork.Id];
            Pump(() => self.UserDatum.ClassId == 1); // back from the game server
            // Taken now because the random equip may have changed the head accessory after the cap
            // was chosen.
            string headAccessoryWorn = me.UserDatum.Apparel.HeadAccessory;

            // Signing out shows the login menu at once, but the saved user reaches DVDB later,
            // hence the polling of the database.
            Click("Canvas/Sidebars/Buttons/SignOut");
            Assert.True(Login.gameObject.activeSelf);
            JsonNode saved = null;
            // The assignment inside the condition keeps the last user read for the apparel check.
            Pump(() => (int)(saved = Dvdb.Call(HttpMethod.Get, "users/" + user["id"]))["class_id"] == 1);
            Assert.Equal((shirt, headAccessoryWorn), ((string)saved["apparel"]["torso"], (string)saved["apparel"]["head_accessory"]));
        }

        [Fact]
        public void InventoryPagesSearchesAndUsesItemsAndClearsTheUnseenBadge()
        {
            var user = NewUser();
            foreach (string item in new[] { "tile_20", "apparel_cap" })
            {
                Dvdb.Call(HttpMethod.Post, "items", $"{{\"item_id\":\"{item}\",\"user_id\":\"{user["id"]}\",\"source\":\"Test\"}}");
            }
            var me = SignIn(user);
            WaitForMatch(Dvdb.Lobby);
            var badge = WorldMenuUI.Instance.inventoryBadgeText;
            // Both items posted above count as unseen, so the badge shows 2 and its parent is
            // shown.
            Pump(() => badge.text == "2");
            Assert.True(badge.transform.parent.gameObject.activeSelf);

            Menu("Inventory");
            var inventory = InventoryPaginationUI.Instance;
            Func<InventoryItemBoxUI[]> boxes = () => inventory.itemBoxes.GetComponentsInChildren<InventoryItemBoxUI>();
            Pump(() => inventory.itemListTitle.text == "Items: 2");
            Assert.Equal(2, boxes().Length);
            // Opening the inventory marks the items as seen and hides the badge.
            Assert.False(badge.transform.parent.gameObject.activeSelf);
            inventory.scrollRect.verticalNormalizedPosition = 0; // scrolled down: the next page
            Pump(() => inventory.paginationStatusText.text.text == "No more items");

            Type(inventory.searchInputField, "cap");
            Pump(() => inventory.itemListTitle.text == "Items: 1");
            // Using the cap asks for confirmation; once confirmed it leaves the inventory list.
            boxes().Single().apparelBox.button.onClick.Invoke();
            PopupYes();
            Pump(() => boxes().Length == 0);
            Assert.Contains("apparel_cap", me.UserDatum.ApparelItems); // the client's own list, at once
            Pump(() => me.UserDatum.ApparelItems.Contains("apparel_cap")); // as the game server passes on the master's change
        }

        [Fact]
        public void WorldBrowserSearchesListsJoinsEditsAndDeletesWorlds()
        {
            var me = SignIn();
            // The other user's record turned into a UserDatum through a JSON round trip.
            var other = NewUser().ToJsonString().FromJson<UserDatum>();
            // Names end in the creator's id so searches match only this test's worlds in the
            // shared store.
            var theirs = NewWorld(WorldDatumMode.Adventure, "Theirs" + other.Id, other);
            var mine = NewWorld(WorldDatumMode.Adventure, "Mine" + me.UserDatum.Id, me.UserDatum);
            WaitForMatch(Dvdb.Lobby);
            var worlds = View<WorldsPaginationUI>("Canvas/Sidebars/Menus/Worlds");
            Func<WorldBoxUI[]> boxes = () => worlds.worldBoxHolder.GetComponentsInChildren<WorldBoxUI>();

            Menu("Worlds");
            Pump(() => boxes().Length > 0);
            // A query nothing matches gives the "No worlds" status instead of boxes.
            Type(worlds.searchInputField, "nothing is called so");
            Pump(() => worlds.paginationStatusText.text.text == "No worlds");
            Type(worlds.searchInputField, theirs.Name);
            Pump(() => boxes().Length == 1);
            // Edit and delete controls stay hidden on a world of another user.
            Assert.False(boxes()[0].controls.activeSelf); // not the user's
            // The creator button opens that user's profile, whose own world list includes their
            // world.
            boxes()[0].creator.GetComponent<Button>().onClick.Invoke();
            var profile = WorldMenuUI.Instance.profileUI;
            Pump(() => profile.usernameText.text == other.Username);
            Pump(() => profile.worldsPaginationUI.worldBoxHolder.GetComponentsInChildren<WorldBoxUI>().Any(b => b.name.text == theirs.Name));
            Assert.Single(worlds.worldBoxHolder.GetComponentsInChildren<WorldBoxUI>(true)); // the profile's worlds stay out of the browser

            // The MyWorlds toggle narrows the list to the signed-in user's worlds: here only mine.
            View<Toggle>("Canvas/Sidebars/Menus/Worlds/MyWorlds").isOn = true;
            Pump(() => boxes().Length == 1 && boxes()[0].name.text == mine.Name);
            var box = boxes()[0];
            Assert.True(box.controls.activeSelf);
            // Edit joins the world in editor mode; clicking the box itself then plays it, which
            // the Editor check confirms.
            box.transform.Find("Controls/Edit").GetComponent<Button>().onClick.Invoke();
            Pump(() => Match?.MatchDatum.Editor == true && Match.MatchDatum.WorldDatum.Id == mine.Id && Match.WorldMode?.PlayerController != null);
            box.GetComponent<Button>().onClick.Invoke();
            WaitForMatch(mine.Id);
            Assert.False(Match.MatchDatum.Editor);
            // Delete asks for confirmation; after it the world leaves the DVDB store.
            box.transform.Find("Controls/Delete").GetComponent<Button>().onClick.Invoke();
            PopupYes();
            Pump(() => Dvdb.Store["worlds"].AsArray().All(w => (string)w["id"] != mine.Id));
        }

        [Fact]
        public void OwnProfileShowsThePrivateDataAndThePublicWorlds()
        {
            var me = SignIn();
            var world = NewWorld(WorldDatumMode.Runner, "Profiled" + me.UserDatum.Id, me.UserDatum);
            WaitForMatch(Dvdb.Lobby);
            var profile = WorldMenuUI.Instance.profileUI;

            // Escape opens the sidebars, where the avatar button sits.
            Escape();
            Click("Canvas/Sidebars/Profile/Avatar");
            Assert.True(profile.gameObject.activeSelf);
            // A fresh user is at level 1, and the coins are shown because this is the user's own
            // profile.
            Assert.Equal((me.UserDatum.Username, "Level 1"), (profile.usernameText.text, profile.levelText.text));
            Assert.True(profile.coins.activeSelf);
            Pump(() => profile.worldsPaginationUI.worldBoxHolder.GetComponentsInChildren<WorldBoxUI>().Any(b => b.name.text == world.Name));
        }

        [Fact]
        public void LeaderboardsShowTopUsersAndTheScoresOfARunnerWorld()
        {
            var me = SignIn();
            var runner = NewWorld(WorldDatumMode.Runner);
            // Posts a score of 600 for this user in the runner world.
            Dvdb.Call(HttpMethod.Post, "scores", $"{{\"score\":{{\"user_id\":\"{me.UserDatum.Id}\",\"world_id\":\"{runner.Id}\",\"world_mode\":1,\"value\":600}}}}");
            WaitForMatch(Dvdb.Lobby);
            var leaderboards = View<LeaderboardsUI>("Canvas/Sidebars/Menus/Leaderboards");
            Func<LeaderboardLineUI[]> lines = () => leaderboards.leaderboardLineHolder.GetComponentsInChildren<LeaderboardLineUI>();

            Menu("Leaderboards");
            Pump(() => lines().Length > 1);
            // The first line is a header row; outside a runner world the per-world score toggles
            // stay hidden.
            Assert.Equal(("Top", "Username", "Level"), (lines()[0].top.text, lines()[0].username.text, lines()[0].score.text));
            Assert.False(leaderboards.worldBestScoresToggle.gameObject.activeSelf);

            Main.MainClientToMasterServer.JoinWorld(new JoinWorldMessage { worldId = runner.Id });
            WaitForMatch(runner.Id);
            Menu("Leaderboards");
            // In the runner world the header's score column reads "Time" and the posted score
            // lists the user.
            Pump(() => lines().FirstOrDefault()?.score.text == "Time" && lines().Any(l => l.username.text == me.UserDatum.Username));
            leaderboards.worldMyScoresToggle.isOn = true;
            // The header plus the user's one score make two lines.
            Pump(() => lines().Length == 2 && lines()[1].username.text == me.UserDatum.Username);

            var second = NewWorld(WorldDatumMode.Runner, "Second");
            Main.MainClientToMasterServer.JoinWorld(new JoinWorldMessage { worldId = second.Id });
            WaitForMatch(second.Id);
            Menu("Leaderboards");
            // The second world's own list has only the header, as no score was posted for it.
            Pump(() => leaderboards.infoText.text.StartsWith("Second") && lines().Length == 1); // its own best scores: none yet
        }

        [Fact]
        public void RatingAWorldIsSentWhenEscapeClosesTheSidebar()
        {
            var me = SignIn();
            var world = NewWorld(WorldDatumMode.Adventure);
            WaitForMatch(Dvdb.Lobby);
            Main.MainClientToMasterServer.JoinWorld(new JoinWorldMessage { worldId = world.Id });
            WaitForMatch(world.Id);
            // Reads the user back from DVDB and looks for this world in the named list of
            // worlds_rated.
            Func<string, bool> rated = list => Dvdb.Call(HttpMethod.Get, "users/" + me.UserDatum.Id)["worlds_rated"][list].AsArray().Any(id => (string)id == world.Id);

            // The rating is sent only when Escape closes the sidebars, so each toggle change is
            // framed by an open and a close.
            Escape();
            Assert.True(WorldMenuUI.Instance.sidebars.activeSelf);
            View<Toggle>("Canvas/Sidebars/Rate/Like").isOn = true;
            Escape();
            Assert.False(WorldMenuUI.Instance.sidebars.activeSelf);
            Pump(() => rated("positive"));

            Escape();
            View<Toggle>("Canvas/Sidebars/Rate/Dislike").isOn = true;
            Escape();
            // A dislike replaces the like: the world leaves the positive list.
            Pump(() => rated("negative") && !rated("positive"));

            Escape();
            // Turning the dislike off removes the rating altogether.
            View<Toggle>("Canvas/Sidebars/Rate/Dislike").isOn = false;
            Escape();
            Pump(() => !rated("negative"));
        }

        [Fact]
        public void SettingsMenuIsSavedToSettingsVozWhenClosed()
        {
            SignIn();
            WaitForMatch(Dvdb.Lobby);

            Menu("Settings");
            var settings = View<SettingsUI>("Canvas/Sidebars/Menus/Settings");
            settings.masterVolumeSlider.slider.value = 40;
            Type(settings.maxFPSSlider.inputField, "30");
            settings.netStatsToggle.isOn = true;
            // Frame rate and net stats apply as soon as the controls change, before anything is
            // saved.
            Assert.Equal((30, true), (Application.targetFrameRate, NetStats.Active));
            Torvovik.Audio.AudioManager.Instance.SFX.audioMixer.GetFloat("volume", out float sfx);
            // log10(0.4) ≈ -0.398, times 20 ≈ -7.959, which is -7.96 at two decimals.
            Assert.Equal(-7.96, sfx, 2); // 40 percent: 20 log10(0.4) dB
            PlayerLoopStandIn.RunFrame();
            // Switching to another menu closes Settings, which writes the settings file read just
            // below.
            Menu("Worlds");

            var saved = DVData.Load("settings").FromJson<SavedSettingsData>();
            Assert.Equal((40, 30, true), (saved.MasterVolume, saved.MaxFPS, saved.NetStats));
        }

        [Fact]
        public void DevConsoleRunsTheClientCommands()
        {
            var me = SignIn(UserRole.Developer);
            var worldMode = WaitForMatch(Dvdb.Lobby).WorldMode;
            var player = worldMode.PlayerController;
            // Returns only the messages logged while the command ran, by starting at the count
            // taken before it.
            string Run(string command)
            {
                int from = logs.Count;
                DVConsole.CommandRaw(command);
                return string.Join("\n", logs.Skip(from));
            }

            Assert.Contains("refresh_world", Run("help"));
            DVConsole.LogWarning("[Test] first");
            DVConsole.LogWarning("[Test] second");
            // A frame for the warnings to reach the warning log file; the pattern also checks that
            // the first comes before the second, across line breaks.
            PlayerLoopStandIn.RunFrame();
            Assert.Matches(@"\[Test\] first[\s\S]*\[Test\] second", System.IO.File.ReadAllText(DVData.PersistentDataPath + "/logs/warning" + DVConsole.Instance.FileNameAffix + ".log"));
            DVConsoleUI.Instance.Active = true;
            Run("clear");
            Assert.Equal("", DVConsoleUI.Instance.transform.Find("Panel/Text").GetComponent<Text>().text);
            // A non-integer argument is refused with the usage text naming the argument.
            Assert.Contains("[DURATION] should be an int", Run("corpse_duration soon"));
            Run("corpse_duration 3");
            Assert.Equal(3, PlayerCorpse.CorpseDuration);
            Assert.Contains($"{me.UserDatum.Username}-{player.PlayerNetwork.Id}", Run("players"));
            Assert.Contains($"Match-{worldMode.MatchDatum.Id}", Run("match"));
            Run("refresh_world");

            // With no arguments dev_send prints its usage.
            Assert.Contains("[COMMAND_ID] [COMMAND_VALUES]", Run("dev_send"));
            Assert.Contains("[WEAPON_ID] should be an int", Run("dev_weapon rocket"));
            // Without an id, dev_weapon lists the weapons as name-id pairs.
            Assert.Contains("rocket_launcher-4", Run("dev_weapon"));
            Run("dev_weapon 4");
            // The weapon changes only after the game server confirms it, hence the wait.
            Pump(() => player.Weapon.StatObject.Datum?.Id == 4);
            Assert.Contains("[BUFF_ID] should be an int", Run("dev_buff speed"));
            Assert.Contains("speed-1", Run("dev_buff"));
            var speed = player.PlayerUnit.Get(UnitStat.speed_multiplier);
            float normal = speed.Current;
            Run("dev_buff 1");
            Pump(() => speed.Current > normal);
            Run("dev_remove_buff 1");
            // Removing the buff must bring the stat back to exactly its former value.
            Pump(() => speed.Current == normal);
            // dev_god logs the dev_send it issues, with the player's id last; a second dev_god
            // turns it off.
            Assert.Contains($"dev_send: dev_god, 322, {player.PlayerNetwork.Id}", Run("dev_god"));
            var god = player.PlayerUnit.Get(UnitStat.god);
            Pump(() => god.CurrentBool);
            Run("dev_god");
            Pump(() => !god.CurrentBool);

            Assert.DoesNotContain("Join Lobby", Run("join_lobby")); // the lobby join is still the last one
            Run("disconnect");
            // Disconnecting sends the client back to the login menu with the localized
            // DISCONNECTED status.
            Pump(() => Login.statusText.text == Locale.Get("DISCONNECTED"));
        }

        [Fact]
        public void GuiTogglerNetStatsLinkAndQuitButtons()
        {
            var me = SignIn();
            WaitForMatch(Dvdb.Lobby);

            var toggler = UnityEngine.Object.FindObjectOfType<GUIToggler>();
            // SendMessage calls ToggleGUI on the object's components with the given flag, as the
            // shortcut and Escape do.
            toggler.gameObject.SendMessage("ToggleGUI", false); // Cmd+Alt+G
            Assert.False(GUIToggler.GUIHolder.activeSelf);
            toggler.gameObject.SendMessage("ToggleGUI", true); // Escape
            Assert.True(GUIToggler.GUIHolder.activeSelf);

            DVConsole.CommandRaw("net_stats true");
            var netStats = NetStats.Instance.text;
            // The ping line may take a moment to appear after the stats are turned on, hence the 3
            // s wait.
            Pump(() => netStats.text.Contains("ping:"), 3000);
            Assert.Contains("fps", netStats.text);
            Assert.Contains("ping to master:", netStats.text);

            Menu("Patrons");
            Click("Canvas/Sidebars/Menus/Patrons/Patreon");
            // The link opens through Application.OpenURL, seen here as its log line, with the
            // user's id in the query.
            Assert.Contains("[Application] OpenURL https://game-site.example/patreon?user_id=" + me.UserDatum.Id, logs);
            Click("Canvas/Sidebars/Buttons/QuitGame");
            // Quitting is checked through the log line Main writes.
            Assert.Contains(logs, l => l.StartsWith("[Main] Quit after:"));
        }
    }
}
