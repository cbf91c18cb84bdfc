/*
 * Runs the booted game through ModFixesG5's patches, one test per group of mods. Each test puts
 * its own players in play, passes the mod's faulty steps to ModFix.Without together with the
 * patched methods, asserts the fault, then repeats the steps with the patches in place and asserts
 * the repaired result. Call counts come from ModFix.Count, which returns a counter of calls made
 * since it was created. Shared game state such as the player list, offline mode and the game mode
 * is put back afterwards, in Dispose or in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EGC.MonoBehaviours;
using GearUpCards.MonoBehaviours;
using HarmonyLib;
using MapsExt;
using Photon.Pun;
using RootCore;
using RSClasses;
using RSClasses.Utilities;
using SeniorProject.MonoBehaviours;
using Simple_Gamemodes.Gamemodes;
using Supcom2Cards.MonoBehaviours;
using TMPro;
using UnboundLib.GameModes;
using UnityEngine;
using Xunit;
using ZomC_Cards.MonoBehaviours;
using Object = UnityEngine.Object;

namespace Overdrive.Tests
{
    /// <summary>ModFixesG5 in the booted game: each mod's fault without the fix's patches, then the fixed behaviour.</summary>
    public class ModFixesG5Tests : IDisposable
    {
        /// <summary>
        /// The player list as it stood before this test's first InPlay; it stays null when InPlay
        /// never ran, so Dispose leaves the list alone then.
        /// </summary>
        private List<Player> saved;

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so each test gets
        /// the player list back as it found it.
        /// </summary>
        public void Dispose()
        {
            if (saved != null)
                PlayerManager.instance.players = saved;
            ModFix.CleanUp();
        }

        /// <summary>New players of this client at these x (ids and teams 0, 1, ...), the only ones in play.</summary>
        private Player[] InPlay(params float[] xs)
        {
            // Index i becomes both playerID and teamID, so InPlay(2000f, 2002f) gives players 0
            // and 1, on teams 0 and 1, two units apart.
            Player[] ps = xs.Select((x, i) =>
            {
                Player p = ModFix.NewPlayer(x);
                p.playerID = p.teamID = i;
                return p;
            }).ToArray();
            // ??= keeps the first list seen, so a second InPlay in the same test does not save
            // this test's own players over the real list.
            saved ??= PlayerManager.instance.players;
            // Replacing the list means any code that walks PlayerManager.instance.players, such as
            // FireMono or LustMono, sees only these players.
            PlayerManager.instance.players = ps.ToList();
            return ps;
        }

        private static MethodInfo M(Type t, string name) => AccessTools.Method(t, name);

        [Fact]
        public void DefaultRunListsEveryG5Fix()
        {
            // Takes the log line starting with "Active:"; the text after "[mods] " (seven
            // characters, hence + 7) is a comma-separated list of enabled patch names.
            string active = HostRun.Start().Line("Active:");
            string[] mods = active.Substring(active.IndexOf("[mods] ") + 7).Trim().Split(", ");
            foreach (string fix in new[] { "DestroyMeGuard", "PhysicsObjectCollisionGuard", "GearUpSawLocal", "ZomcDoubleVision", "ZomcSinUpdate",
                "ZomcLustHit", "EgcSomethingOnce", "LotteryRpcGate", "LotteryKillOwnerOnly", "GreenPlayerRpcOnce", "RSClassesVoidseerInput",
                "RSClassesSwordHitOnce", "RSClassesBounceDuplicates", "MapsExtCardScale", "StockBattleTie", "StockBattleMinionDeaths",
                "MegalithDamageBatch", "RootCoreDamageCap" })
                Assert.Contains(fix, mods);
        }

        [Fact]
        public void GoneProjectilesAndViewlessObjectsAreLeftAlone()
        {
            // Boot returns at once after its first call, so calling it here costs nothing when
            // another test has already booted.
            InGame.Boot();
            // A bullet whose hit part is gone: a late DestroyMe on it throws, as Unity does; with the fix it is skipped.
            GameObject bullet = ModFix.Made(new GameObject("Bullet", typeof(ProjectileHit)));
            ProjectileHit gone = bullet.GetComponent<ProjectileHit>();
            // DestroyImmediate removes the component, but the C# reference stays, so gone is a
            // destroyed Unity object whose members throw.
            Object.DestroyImmediate(gone);
            ModFix.Without(() => Assert.IsType<MissingReferenceException>(ModFix.Fault(gone.DestroyMe)), M(typeof(ProjectileHit), "DestroyMe"));
            // With the patches, the same call returns quietly; one frame later the bullet's
            // GameObject is still there.
            gone.DestroyMe();
            InGame.Frames(1);
            // Unity's overloaded != is used here, so this is false once the object has been
            // destroyed.
            Assert.True(bullet != null);

            // A physics object without a view: a bump throws; with the fix it is skipped.
            var box = ModFix.Made(new GameObject("Box", typeof(NetworkPhysicsObject))).GetComponent<NetworkPhysicsObject>();
            var ball = ModFix.Made(new GameObject("Ball", typeof(Rigidbody2D))).GetComponent<Rigidbody2D>();
            MethodInfo bump = M(typeof(NetworkPhysicsObject), "OnCollisionEnter2D");
            // The Collision2D is built by hand with only the rigidbody set, and the handler is
            // invoked through reflection.
            Action collide = () => bump.Invoke(box, new object[] { new Collision2D { rigidbody = ball } });
            ball.velocity = Vector2.right * 4f;
            ModFix.Without(() => Assert.IsType<NullReferenceException>(ModFix.Fault(collide)), bump);
            collide();
            // Patched, a box without a view skips the collision, so the ball keeps its speed of 4.
            Assert.Equal(4f, ball.velocity.x);
            // Once the box has a PhotonView, the patched handler lets the collision run, and the
            // ball's speed drops from 4 to 2.
            box.photonView = box.gameObject.AddComponent<PhotonView>();
            collide();
            Assert.Equal(2f, ball.velocity.x);
        }

        [Fact]
        public void AuraDamageIsDealtLocallyBatchedOrCapped()
        {
            // Each test places its players at its own x range (2000, 2300, 2500 and so on), far
            // from other tests' objects; here they are two units apart.
            Player[] ps = InPlay(2000f, 2002f);
            Func<int> sent = ModFix.Count(M(typeof(HealthHandler), "RPCA_SendTakeDamage")), pushed = ModFix.Count(M(typeof(HealthHandler), "CallTakeForce"));
            // Saw: every frame each client sends the cut and the push over the network; with the fix they are dealt here.
            var saw = ps[0].gameObject.AddComponent<SawMono>();
            ModFix.Without(() => InGame.Frames(3), M(typeof(GearUpCards.Patches.Saw_Patch), "Update_Override"));
            // Unpatched, each of the three frames sends one damage RPC and one push, hence (3, 3).
            Assert.Equal((3, 3), (sent(), pushed()));
            // New counters, so the patched frames are counted from zero.
            sent = ModFix.Count(M(typeof(HealthHandler), "RPCA_SendTakeDamage"));
            pushed = ModFix.Count(M(typeof(HealthHandler), "CallTakeForce"));
            // The target is reset so that only the patched frames' damage and push are measured.
            ps[1].data.health = 100f;
            ps[1].data.playerVel.velocity = Vector2.zero;
            InGame.Frames(3);
            Assert.Equal((0, 0), (sent(), pushed()));
            // Three patched frames take 1.5 health off the target without any RPC, and the push
            // still moves it along +x.
            Assert.Equal(98.5f, ps[1].data.health, 3);
            Assert.True(ps[1].data.playerVel.velocity.x > 0f);
            Object.DestroyImmediate(saw);

            // Megalith: a networked hit per physics step; with the fix the hits of a tenth of a second go out as one.
            var megalith = ps[0].gameObject.AddComponent<MegalithEffect>();
            ModFix.Without(() => InGame.Frames(12), M(typeof(MegalithEffect), "FixedUpdate"));
            // Twelve unpatched frames give twelve networked hits, one for each frame.
            Assert.Equal(12, sent());
            sent = ModFix.Count(M(typeof(HealthHandler), "RPCA_SendTakeDamage"));
            ps[1].data.health = 100f;
            InGame.Frames(10);
            // Ten patched frames are sent as a single batched hit that still removes about 2
            // health; the range allows for the summed amounts.
            Assert.Equal(1, sent());
            Assert.InRange(ps[1].data.health, 97.9f, 98.3f);
            Object.DestroyImmediate(megalith);

            // Thick Skin below a cap of zero still lets hits through at the cap's size; with the fix nothing gets through.
            ps[1].gameObject.AddComponent<DamageCap>().cap = -20f;
            ps[1].data.health = 100f;
            ModFix.Without(() => ps[1].data.healthHandler.TakeDamage(Vector2.up * 10f, Vector2.zero), M(typeof(RootCore.Patches.HealthHandlerPatchDoDamage), "clampMagnatued"));
            // Unpatched, a 10-point hit against a cap of -20 takes 20 health, the cap's size.
            Assert.Equal(80f, ps[1].data.health);
            ps[1].data.healthHandler.TakeDamage(Vector2.up * 10f, Vector2.zero);
            // Patched, the same hit leaves health at 80.
            Assert.Equal(80f, ps[1].data.health);
        }

        [Fact]
        public void SinCardsAgreeAcrossClientsAndDoNoPerFrameWork()
        {
            Player[] ps = InPlay(2300f, 2302f);
            // Double Vision: unseeded rolls, a gun that keeps growing and extra guns left behind.
            Gun gun = ps[0].data.weaponHandler.gun;
            // Builds a bullet owned by ps[0] with view ID 7 and gives it a DoubleVi child, as
            // DoubleVisionCard's shot callback does, then runs one frame so that Start runs.
            DoubleViEffect Seen()
            {
                var bullet = ModFix.Made(new GameObject("Bullet", typeof(PhotonView), typeof(ProjectileHit)));
                bullet.GetComponent<ProjectileHit>().ownPlayer = ps[0];
                bullet.GetComponent<PhotonView>().ViewID = 7;
                var vision = new GameObject("DoubleVi");
                vision.transform.SetParent(bullet.transform, false);
                var effect = vision.AddComponent<DoubleViEffect>();
                InGame.Frames(1);
                return effect;
            }
            DoubleViEffect a = null, b = null;
            ModFix.Without(() => (a, b) = (Seen(), Seen()), M(typeof(DoubleViEffect), "Start"));
            // Each unpatched effect makes its own unseeded System.Random, so the two blurs differ.
            Assert.NotEqual(a.blur, b.blur);
            // The gun's projectileSize ends at the sum of both blurs, so every shot leaves its
            // blur on the gun.
            Assert.Equal(a.blur + b.blur, gun.projectileSize, 4);
            // Three Gun components: the original and one added by each Start.
            Assert.Equal(3, gun.GetComponents<Gun>().Length);
            // Skip(1) keeps the first component, the original gun.
            foreach (Gun extra in gun.GetComponents<Gun>().Skip(1))
                Object.DestroyImmediate(extra);
            // Reset to zero so the patched shots can be shown to add nothing.
            gun.projectileSize = 0f;
            (a, b) = (Seen(), Seen());
            // Patched, the blur is the first draw of a Random seeded with the bullet's view ID 7,
            // so every client holding that view rolls the same; both bullets use view 7, so their
            // blurs match.
            Assert.Equal((float)new System.Random(7).NextDouble(), a.blur);
            Assert.Equal(a.blur, b.blur);
            Assert.Equal(0f, gun.projectileSize);
            Assert.Single(gun.GetComponents<Gun>());
            // The second shots go with the test's objects, before their shooter does.
            foreach (ProjectileHit second in Object.FindObjectsOfType<ProjectileHit>().Where(h => h.ownPlayer == ps[0]))
                ModFix.Made(second);

            // Wrath burns and Lust pulls every frame; with the fix neither runs.
            ps[0].gameObject.AddComponent<FireMono>();
            var shot = ModFix.Made(new GameObject("Bullet", typeof(PhotonView), typeof(ProjectileHit)));
            shot.GetComponent<ProjectileHit>().ownPlayer = ps[0];
            // The shot is two units to the right of ps[1], inside Lust's pull radius of 5, and
            // ps[1] is two units from ps[0], inside Wrath's radius of 3.
            shot.transform.position = ps[1].transform.position + Vector3.right * 2f;
            var lust = shot.AddComponent<LustMono>();
            ModFix.Without(() => InGame.Frames(3), M(typeof(FireMono), "Update"), M(typeof(LustMono), "Update"));
            Assert.True(ps[1].data.health < 100f);
            // Lust pulls toward the bullet, which lies to the right, so the unpatched frames leave
            // a positive x velocity.
            Assert.True(ps[1].data.playerVel.velocity.x > 0f);
            ps[1].data.health = 100f;
            ps[1].data.playerVel.velocity = Vector2.zero;
            InGame.Frames(3);
            // Patched, three frames neither burn nor pull.
            Assert.Equal(100f, ps[1].data.health);
            Assert.Equal(Vector2.zero, ps[1].data.playerVel.velocity);

            // Lust's charm: a coin flip on each client; with the fix the bullet's and the target's views decide.
            var silence = ps[1].GetComponent<SilenceHandler>();
            var hit = new HitInfo { transform = ps[1].transform };
            // Sets both view IDs, then calls DoHitEffect the given number of times, clearing
            // silenceTime before each call and counting the calls that silence; every call must
            // return hasToReturnNow.
            int Charmed(int bulletView, int targetView, int times)
            {
                shot.GetComponent<PhotonView>().ViewID = bulletView;
                ps[1].data.view.ViewID = targetView;
                int n = 0;
                for (int i = 0; i < times; i++)
                {
                    silence.silenceTime = 0f;
                    Assert.Equal(HasToReturn.hasToReturnNow, lust.DoHitEffect(hit));
                    n += silence.silenceTime > 0f ? 1 : 0;
                }
                return n;
            }
            // The unpatched roll charms some of the 40 hits but not all of them.
            ModFix.Without(() => Assert.InRange(Charmed(1001, 5, 40), 1, 39), M(typeof(LustMono), "DoHitEffect"));
            // Patched, the result depends only on the two view IDs: views 1001 and 5 charm every
            // time and 1001 and 6 never do, so all clients agree.
            Assert.Equal(3, Charmed(1001, 5, 3));
            Assert.Equal(0, Charmed(1001, 6, 3));
        }

        [Fact]
        public void RepeatedCallsTakeEffectOnce()
        {
            Player p = InPlay(2500f)[0];
            // Something: every isDying(true) raises another death aura.
            var something = p.gameObject.AddComponent<SomethingMono>();
            // Counts the direct children named DeathAura.
            int Auras() => p.transform.Cast<Transform>().Count(t => t.name == "DeathAura");
            void Dying() { for (int i = 0; i < 3; i++) something.isDying(true); }
            ModFix.Without(Dying, M(typeof(SomethingMono), "isDying"));
            // Three unpatched calls raise three auras.
            Assert.Equal(3, Auras());
            something.isDying(false);
            InGame.Frames(1);
            Dying();
            // After isDying(false) and a frame, the three patched calls leave a single aura and
            // mark it complete.
            Assert.Equal(1, Auras());
            Assert.True(something.isDeathAuraComplete);

            // Green: the paint is sent and added again every frame; with the fix only until the player has it.
            p.gameObject.AddComponent<GreenPlayer>();
            ModFix.Without(() => InGame.Frames(3), M(typeof(GreenPlayer), "Update"));
            // Three unpatched frames add three GreenEffect components.
            Assert.Equal(3, p.GetComponents<GreenEffect>().Length);
            // Cleared so that the patched frames start from a player without the paint.
            foreach (GreenEffect g in p.GetComponents<GreenEffect>())
                Object.DestroyImmediate(g);
            Func<int> sent = ModFix.Count(M(typeof(GreenPlayer), "RPCA_Green"));
            InGame.Frames(3);
            Assert.Single(p.GetComponents<GreenEffect>());
            // Patched, the paint is sent once, and stops once the player carries a GreenEffect.
            Assert.Equal(1, sent());

            // MapsExt: a card selected again grows again; with the fix only a change of selection scales it.
            var card = ModFix.Made(new GameObject("Card", typeof(CardVisuals))).GetComponent<CardVisuals>();
            float Scale(params bool[] picks)
            {
                // The scale is reset to 1 before each run, so the returned x is the product of the
                // changes the picks made.
                card.shake.transform.localScale = Vector3.one;
                foreach (bool pick in picks)
                    card.ChangeSelected(pick);
                return card.shake.transform.localScale.x;
            }
            // Unpatched, each of the three selections multiplies the scale by 1.25: 1.25 ^ 3 =
            // 1.953125.
            ModFix.Without(() => Assert.Equal(1.953125f, Scale(true, true, true), 4),
                M(typeof(CardVisuals), "ChangeSelected"), M(typeof(CardVisuals_ChangeSelected_Patch), "Postfix"));
            // Starts unselected so that the first pick counts as a change.
            card.isSelected = false;
            // Only the first true changes the selection, giving 1.25.
            Assert.Equal(1.25f, Scale(true, true, true), 4);
            // The card is still selected, so the first false changes the scale to 1 / 1.25 = 0.8,
            // and the second false does nothing.
            Assert.Equal(0.8f, Scale(false, false), 4);
        }

        [Fact]
        public void LotteryRunsOnlyWhenDueAndKillsOnlyOnTheOwnersClient()
        {
            Player p = InPlay(2600f)[0];
            // IsMine false makes the holder another client's player.
            p.data.view.IsMine = false;
            var lottery = p.gameObject.AddComponent<LotteryPointAndCard>();
            // One frame so that the lottery's Start runs before its fields are set.
            InGame.Frames(1);
            (lottery.enableR, lottery.endKs) = (0, DateTime.Now.AddHours(1));
            bool offline = PhotonNetwork.OfflineMode;
            // Online mode is needed for the networked countdown; the old setting is restored in
            // finally.
            PhotonNetwork.OfflineMode = false;
            try
            {
                // Online, before any ticket is due: the countdown goes out every frame; with the fix not at all.
                Func<int> countdowns = ModFix.Count(M(typeof(LotteryPointAndCard), "RPCA_Countdown"));
                ModFix.Without(() => InGame.Frames(3), M(typeof(LotteryPointAndCard), "Update"));
                // Unpatched, the countdown RPC goes out on each of the three frames.
                Assert.Equal(3, countdowns());
                countdowns = ModFix.Count(M(typeof(LotteryPointAndCard), "RPCA_Countdown"));
                InGame.Frames(3);
                Assert.Equal(0, countdowns());

                // Another client's holder: its kill runs here too; with the fix only its owner's client kills.
                ModFix.Without(lottery.killSelf, M(typeof(LotteryPointAndCard), "killSelf"));
                // Unpatched killSelf kills a holder this client does not own.
                Assert.True(p.data.dead);
                p.data.healthHandler.Revive();
                // A deadline one second ago makes the ticket due.
                lottery.endKs = DateTime.Now.AddSeconds(-1);
                InGame.Frames(1);
                // The due frame sends one countdown and leaves start at 0, yet the holder, owned
                // by another client, is not killed.
                Assert.Equal((1, 0), (countdowns(), lottery.start));
                Assert.False(p.data.dead);
                // In offline mode the patched killAll kills the holder even though IsMine is still
                // false.
                PhotonNetwork.OfflineMode = true;
                lottery.killAll();
                Assert.True(p.data.dead);
            }
            finally
            {
                PhotonNetwork.OfflineMode = offline;
            }
        }

        [Fact]
        public void RSClassesSkipMinionsHitOnceAndDropDuplicateBounces()
        {
            Player[] ps = InPlay(2800f, 2802f);
            // Voidseer: the input postfix throws for a body without actions.
            GeneralInput input = ps[0].data.input;
            // A body without actions makes the unpatched postfix throw NullReferenceException.
            ps[0].data.playerActions = null;
            ModFix.Without(() => Assert.IsType<NullReferenceException>(ModFix.Fault(() => GeneralInputPatchUpdate.Postfix(input))),
                M(typeof(GeneralInputPatchUpdate), "Postfix"));
            // Patched, the same call returns without throwing.
            GeneralInputPatchUpdate.Postfix(input);
            ps[0].data.playerActions = new PlayerActions();
            ps[0].data.playerActions.Block.IsPressed = true;
            ps[0].data.currentCards.Add(UnboundLib.Utils.CardManager.GetCardInfoWithName("Voidseer"));
            input.direction = Vector3.right;
            GeneralInputPatchUpdate.Postfix(input);
            // With Block held and the Voidseer card, the patched postfix clears the movement
            // direction.
            Assert.Equal(Vector3.zero, input.direction);

            // Sword: a slash hits the player in reach on every physics step; with the fix once.
            GameObject Slash()
            {
                // The slash sits on its owner, ps[0]; ps[1] is two units away, within reach.
                var slash = ModFix.Made(new GameObject("SwordSlash", typeof(SwordBlade), typeof(SwordSlash)));
                slash.transform.position = ps[0].transform.position;
                slash.GetComponent<SwordBlade>().owner = ps[0];
                InGame.Frames(3);
                return slash;
            }
            ModFix.Without(() => Object.DestroyImmediate(Slash()), M(typeof(SwordSlash), "FixedUpdate"));
            // Three unpatched frames hit ps[1] three times, 25 each, taking it from 100 to 25.
            Assert.Equal(25f, ps[1].data.health);
            ps[1].data.health = 100f;
            Slash();
            // Patched, the slash hits once for 25, and its owner is unhurt.
            Assert.Equal(75f, ps[1].data.health);
            Assert.Equal(100f, ps[0].data.health);

            // Bounces: a second copy registers its key again and throws; with the fix it goes.
            foreach (Type bounce in new[] { typeof(KaleidoBounce), typeof(MirrorBounce), typeof(PrismBounce) })
            {
                ps[0].gameObject.AddComponent(bounce);
                // The first copy gets a frame to run Start and register its key.
                InGame.Frames(1);
                Component second = null;
                // Unpatched, the second copy's Start logs an ArgumentException for the key already
                // registered.
                ModFix.Without(() => Assert.Contains(ModFix.Logs(() =>
                {
                    second = ps[0].gameObject.AddComponent(bounce);
                    InGame.Frames(1);
                }), l => l.Contains("ArgumentException")), M(bounce, "Start"));
                Object.DestroyImmediate(second);
                second = ps[0].gameObject.AddComponent(bounce);
                InGame.Frames(1);
                // Patched, the duplicate is destroyed within a frame, so Unity's null check holds.
                Assert.True(second == null);
                Assert.Single(ps[0].GetComponents<Bounce>(), c => c.GetType() == bounce);
            }
        }

        [Fact]
        public void StockBattleBreaksTimedTiesAndTalliesLatePlayers()
        {
            Player[] ps = InPlay(3100f, 3102f, 3104f, 3106f);
            // IDs 0 and 1 form team 0, and IDs 2 and 3 form team 1.
            foreach (Player p in ps)
                p.teamID = p.playerID / 2;
            string mode = GameModeManager.CurrentHandlerID;
            bool offline = PhotonNetwork.OfflineMode;
            GameModeManager.SetGameMode("Stock Battle");
            PhotonNetwork.OfflineMode = true;
            // Offline, JoinRandomRoom enters a local room; the game mode and offline flag are
            // restored in finally.
            PhotonNetwork.JoinRandomRoom();
            try
            {
                var gm = ModFix.Made(new GameObject("GM", typeof(GM_Stock_Battle))).GetComponent<GM_Stock_Battle>();
                // Time runs out with two players alive on each team (deaths 1 and 2 against 0 and 1 of 3 lives).
                void Tie()
                {
                    gm.StartBattle();
                    // Deaths are keyed by playerID: team 0 has 1 + 2 = 3 deaths and team 1 has 0 +
                    // 1 = 1.
                    foreach (var (id, deaths) in new[] { (0, 1), (1, 2), (3, 1) })
                        gm.deathsThisBattle[id] = deaths;
                    // 0.01 seconds runs out within the three frames that follow.
                    gm.TimeLeftInRound = 0.01f;
                    InGame.Frames(3);
                }
                ModFix.Without(Tie, M(typeof(GM_Stock_Battle), "Update"));
                Assert.True(gm.inRound);
                // Unpatched, the round stays open and no team scores.
                Assert.Empty(gm.teamPoints);
                Tie();
                Assert.False(gm.inRound);
                // Patched, the round closes and team 1, with fewer deaths, takes the point.
                Assert.Equal(new Dictionary<int, int> { { 1, 1 } }, gm.teamPoints);
                Assert.Equal("", gm.Timer.GetComponent<TextMeshProUGUI>().text);

                // A player that came into play after the battle started has no tally: scores, winner and respawn throw.
                Player late = ModFix.NewPlayer(3108f);
                // ID 9 has no entry in deathsThisBattle, because it joined after StartBattle.
                late.playerID = 9;
                PlayerManager.instance.players.Add(late);
                Action[] reads = { gm.UpdateScores, gm.CheckForWinner, () => gm.RPC_DoRespawn(9) };
                ModFix.Without(() => Assert.All(reads, r => Assert.IsType<KeyNotFoundException>(ModFix.Fault(r))),
                    M(typeof(GM_Stock_Battle), "UpdateScores"), M(typeof(GM_Stock_Battle), "CheckForWinner"), M(typeof(GM_Stock_Battle), "RPC_DoRespawn"));
                foreach (Action read in reads)
                {
                    // Each read starts with player 9's tally removed, so each patched read must
                    // cope with the missing key.
                    gm.deathsThisBattle.Remove(9);
                    read();
                }
                // After the last read, the respawn, player 9 has a tally of one.
                Assert.Equal(1, gm.deathsThisBattle[9]);
            }
            finally
            {
                GameModeManager.SetGameMode(mode);
                PhotonNetwork.OfflineMode = offline;
            }
        }
    }
}
