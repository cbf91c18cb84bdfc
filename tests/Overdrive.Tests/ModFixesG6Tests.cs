using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BossSlothsCards.MonoBehaviours;
using BossSlothsCards.Patches;
using CardsPlusPlugin.Cards.Cyberpunk;
using GameEnhancementCards;
using GameEnhancementCards.Util;
using GunChargePatch.Patches;
using HarmonyLib;
using HDC.MonoBehaviours;
using HDC.Patches;
using infinityStones;
using infinityStones.Cards;
using KFC.MonoBehaviors;
using Photon.Pun;
using PCE.MonoBehaviours;
using TemporaryStatsPatch;
using ToggleFriendlyFire;
using UnityEngine;
using UnityEngine.SceneManagement;
using WWC.Extensions;
using WWC.MonoBehaviours;
using WWC.Patches;
using Xunit;
using TFF = ToggleFriendlyFire.ToggleFriendlyFire;

namespace Overdrive.Tests
{
    /// <summary>ModFixesG6 in the booted game: each mod's fault with the fix's patches off, then the fixed behaviour.</summary>
    public class ModFixesG6Tests : IDisposable
    {
        private List<Player> saved;

        public void Dispose()
        {
            if (saved != null)
                PlayerManager.instance.players = saved;
            ModFix.CleanUp();
        }

        /// <summary>New players of this client at these x (ids and teams 0, 1, ...), the only ones in play.</summary>
        private Player[] InPlay(params float[] xs)
        {
            Player[] ps = xs.Select((x, i) =>
            {
                Player p = ModFix.NewPlayer(x);
                p.playerID = p.teamID = i;
                return p;
            }).ToArray();
            saved ??= PlayerManager.instance.players;
            PlayerManager.instance.players = ps.ToList();
            return ps;
        }

        private static MethodInfo M(Type t, string name) => AccessTools.Method(t, name);

        private static Exception Call(MethodBase m, object target, params object[] args) => ModFix.Fault(() => m.Invoke(target, args));

        /// <summary>Runs body with the patches of these fix classes (ModFixesG6 by default) off the targets, then puts them back.</summary>
        private static void Off(Action body, MethodBase[] targets, params Type[] owners)
        {
            owners = owners.Length == 0 ? new[] { typeof(ModFixesG6) } : owners;
            var taken = new List<(MethodBase target, HarmonyLib.Patch patch, int kind)>();
            foreach (MethodBase m in targets)
            {
                HarmonyLib.Patches info = Harmony.GetPatchInfo(m);
                var kinds = new[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers };
                for (int k = 0; k < kinds.Length; k++)
                    taken.AddRange(kinds[k].Where(p => owners.Contains(p.PatchMethod.DeclaringType)).Select(p => (m, p, k)));
            }
            Assert.NotEmpty(taken);
            foreach (var t in taken)
                Plugin.Harmony.Unpatch(t.target, t.patch.PatchMethod);
            try
            {
                body();
            }
            finally
            {
                foreach (var (target, patch, kind) in taken)
                {
                    var h = new HarmonyMethod(patch.PatchMethod) { priority = patch.priority };
                    Plugin.Harmony.Patch(target, kind == 0 ? h : null, kind == 1 ? h : null, kind == 2 ? h : null, kind == 3 ? h : null);
                }
            }
        }

        private static void MapLoaded()
        {
            if (MapManager.instance.currentMap?.Map == null)
            {
                MapManager.instance.LoadNextLevel();
                Assert.True(InGame.RunUntil(() => !MapTransition.isTransitioning, 600));
            }
        }

        private static ProjectileHit Bullet(Player owner)
        {
            var bullet = ModFix.Made(new GameObject("Bullet", typeof(PhotonView), typeof(ProjectileHit), typeof(MoveTransform))).GetComponent<ProjectileHit>();
            bullet.ownPlayer = owner;
            bullet.transform.rotation = Quaternion.LookRotation(Vector3.right);
            return bullet;
        }

        private static readonly List<Collider2D[]> gathered = new List<Collider2D[]>();
        private static void Gathered(Collider2D[] __result) => gathered.Add(__result);

        [Fact]
        public void DefaultRunListsEveryG6Fix()
        {
            string active = HostRun.Start().Line("Active:");
            string[] mods = active.Substring(active.IndexOf("[mods] ") + 7).Trim().Split(", ");
            foreach (string fix in new[] { "MapColliderCache(3)", "KoalasWrathOwnerOnly", "BscCameraKeepsDamage", "BscExplodeBlockIndex", "GecLoadCard",
                "ZenithDoHitSkip", "ZenithHitGuard", "BscHitSurfaceGuard", "HdcPierceGuard", "HdcPierceIgnoreBlock", "HdcArmorPlates", "WwcBleedSync",
                "PceSuperJumpGuard", "WwcBulletJumpGuard", "ChargeAimGuard(2)", "TspAfterDamageFast", "TspFullHpFast", "InfinityTimerOwnerOnly",
                "InfinityGauntletStart", "UiSizeGuard", "UiFocusGuard", "FlySwatter", "CyberSetFont", "PachyOnDestroy" })
                Assert.Contains("G6." + fix, mods);
        }

        [Fact]
        public void HitPrefixesShareMapScansSpareOwnerlessBulletsAndHitAsTheCardsSay()
        {
            Player[] ps = InPlay(3000f, 3004f);
            MapLoaded();
            MethodInfo tffHit = M(typeof(ProjectileHitPatchHit), "Prefix"), tffDoHit = M(typeof(ProjectileHitPatchRPCA_DoHit), "Prefix");
            MethodInfo armorHit = M(typeof(ProjectileHitRPCA_DoHit), "Prefix"), pierce = M(typeof(BlockPierce), "Prefix");
            ProjectileHit shot = Bullet(ps[0]), stray = Bullet(null);
            int view = ps[1].data.view.ViewID;

            // Friendly fire's hit prefix scans the map on every hit; with the fix the scans of a frame share one array.
            new Harmony("overdrive.tests.g6").Patch(AccessTools.Method(typeof(MapColliders), nameof(MapColliders.Get)), postfix: new HarmonyMethod(typeof(ModFixesG6Tests), nameof(Gathered)));
            Collider2D wall = MapManager.instance.currentMap.Map.GetComponentInChildren<Collider2D>();
            var onWall = new HitInfo { collider = wall, transform = wall.transform };
            TFF.disableHitEffects = TFF.disableFriendlyFire = true;
            try
            {
                gathered.Clear();
                Off(() => Assert.True(ProjectileHitPatchHit.Prefix(shot, onWall) && ProjectileHitPatchHit.Prefix(shot, onWall)), new[] { tffHit });
                Assert.Empty(gathered);
                Assert.True(ProjectileHitPatchHit.Prefix(shot, onWall) && ProjectileHitPatchHit.Prefix(shot, onWall));
                Assert.Equal(2, gathered.Count);
                Assert.Same(gathered[0], gathered[1]);
                // With hit effects and friendly fire off the mod runs: a teammate is passed through.
                ps[1].teamID = 0;
                Assert.False(ProjectileHitPatchHit.Prefix(shot, new HitInfo { transform = ps[1].transform }));
                ps[1].teamID = 1;
            }
            finally
            {
                TFF.disableHitEffects = TFF.disableFriendlyFire = false;
            }

            // Settings that leave nothing to do: the mod's prefixes still run and throw for a bullet without a shooter.
            var onPlayer = new HitInfo { transform = ps[1].transform };
            Off(() =>
            {
                Assert.IsType<NullReferenceException>(ModFix.Fault(() => ProjectileHitPatchHit.Prefix(stray, onPlayer)));
                Assert.IsType<NullReferenceException>(ModFix.Fault(() => ProjectileHitPatchRPCA_DoHit.Prefix(stray, view, -1)));
            }, new[] { tffHit, tffDoHit });
            Assert.True(ProjectileHitPatchHit.Prefix(stray, onPlayer) && ProjectileHitPatchRPCA_DoHit.Prefix(stray, view, -1));

            // Armor plates: the exponent is the card count (0.9) instead of the three plates (0.729).
            ps[1].gameObject.AddComponent<ArmorPlatesEffect>().armorPlates = 3;
            float Armored()
            {
                ps[1].data.health = 100f;
                ProjectileHitRPCA_DoHit.Prefix(shot, Vector2.zero, Vector2.right, view, -1, false);
                return ps[1].data.health;
            }
            Off(() => Assert.Equal(91f, Armored(), 3), new[] { armorHit });
            Assert.Equal(92.71f, Armored(), 3);

            // Block Pierce: a bullet of its holder goes through a shield on the game's way, but its damage was passed as blockable, so the blocker took none.
            ModdingUtils.Utils.Cards.instance.AddCardToPlayer(ps[0], UnboundLib.Utils.CardManager.GetCardInfoWithName("Block Pierce"));
            float Pierced()
            {
                ps[1].data.health = 100f;
                ModFix.ShootAtBlocking(ps[0], ps[1]);
                return ps[1].data.health;
            }
            Off(() => Assert.Equal(100f, Pierced()), new[] { pierce });
            Assert.Equal(90f, Pierced());

            // A bullet without a shooter: Block Pierce throws on the shield; with the guard the shield stops it as usual.
            Action block = () => ps[1].data.block.blocked(stray.gameObject, Vector3.right, Vector3.zero);
            Off(() => Assert.IsType<NullReferenceException>(ModFix.Fault(block)), new[] { pierce });
            block();
            InGame.Frames(1);
            Assert.True(stray == null);

            // BulletProof's check on bullets meeting: throws for a bullet without a shooter; with the guard the game decides.
            ProjectileHit orphan = Bullet(null);
            var part = new GameObject("Collider", typeof(ProjectileCollision));
            part.transform.SetParent(orphan.transform, false);
            var pc = part.GetComponent<ProjectileCollision>();
            var stop = ProjectileHitSurface.HasToStop.CanKeepGoing;
            Off(() => Assert.IsType<NullReferenceException>(ModFix.Fault(() => ProjectileCollisionPatch.hitSurface(pc, new HitInfo(), shot.gameObject, ref stop))),
                new[] { M(typeof(ProjectileCollisionPatch), "hitSurface") });
            Assert.True(ProjectileCollisionPatch.hitSurface(pc, new HitInfo(), shot.gameObject, ref stop));
        }

        [Fact]
        public void PerFrameEffectsRunOnTheOwnersClientOnly()
        {
            Player[] ps = InPlay(3100f, 3101f);
            Player theirs = ps[1];
            theirs.data.view.IsMine = false;
            theirs.data.isPlaying = true;
            MethodInfo callDamage = M(typeof(HealthHandler), "CallTakeDamage");

            // Koala's Wrath: every client calls in the drain every frame; with the fix only the owner, batched each quarter second.
            var koala = theirs.gameObject.AddComponent<KoalasDeath>();
            koala.player = theirs;
            MethodInfo drain = M(typeof(KoalasDeath), "Update");
            Func<int> hits = ModFix.Count(callDamage);
            Off(() => { for (int i = 0; i < 10; i++) drain.Invoke(koala, null); }, new[] { drain });
            Assert.Equal(10, hits());
            hits = ModFix.Count(callDamage);
            for (int i = 0; i < 10; i++)
                drain.Invoke(koala, null);
            Assert.Equal(0, hits());
            theirs.data.view.IsMine = true;
            float hp = theirs.data.health;
            for (int i = 0; i < 20; i++)
                drain.Invoke(koala, null);
            Assert.Equal(1, hits());
            // The batch is 15% of maxHealth per second of its quarter second, dealt as that much damage.
            Assert.InRange(hp - theirs.data.health, 0.15f * theirs.data.maxHealth * 0.24f, 0.15f * theirs.data.maxHealth * (0.25f + 2 * TimeHandler.deltaTime));
            UnityEngine.Object.DestroyImmediate(koala);

            // The infinity death timer: every client calls in the kill; with the fix only the owner.
            theirs.data.dead = true;
            MethodInfo tick = M(typeof(InfinityDeathTimer), "Update");
            int Kills(bool mine)
            {
                theirs.data.view.IsMine = mine;
                var timer = theirs.gameObject.AddComponent<InfinityDeathTimer>();
                timer.player = theirs;
                timer.timeLeft = 0f;
                hits = ModFix.Count(callDamage);
                tick.Invoke(timer, null);
                return hits();
            }
            Off(() => Assert.Equal(1, Kills(false)), new[] { tick });
            Assert.Equal((0, 1), (Kills(false), Kills(true)));
            theirs.data.dead = false;

            // Fly Swatter: every client pushes an enemy overhead down; with the fix only the enemy's owner.
            var swatter = ps[0].gameObject.AddComponent<FlySwatter_Mono>();
            MethodInfo swat = M(typeof(FlySwatter_Mono), "Update");
            theirs.transform.position = ps[0].transform.position + Vector3.up * 10f;
            float Swatted(bool mine)
            {
                theirs.data.view.IsMine = mine;
                theirs.data.playerVel.velocity = Vector2.zero;
                swat.Invoke(swatter, null);
                return theirs.data.playerVel.velocity.y;
            }
            Off(() => Assert.True(Swatted(false) < 0f), new[] { swat });
            Assert.Equal(0f, Swatted(false));
            Assert.Equal(-20f, Swatted(true), 3);
        }

        [Fact]
        public void PartsAMinionOrAHalfBuiltObjectLacksAreSkippedInsteadOfThrowing()
        {
            Player minion = InPlay(3200f)[0];
            minion.data.playerActions = null;
            var card = ModFix.Made(new GameObject("Card", typeof(CardInfo))).AddComponent<Gamble>();
            card.cardInfo = card.GetComponent<CardInfo>();
            string key = "Gamble " + Guid.NewGuid();
            CardController.LoadCard(card, key, true);
            card.cardInfo.categories = new CardCategory[0];
            MethodInfo aim = M(typeof(GeneralInput_Patch), "AimCorrection"), aim0G = M(typeof(GeneralInput_Patch), "AimCorrectionIn0G");
            var calls = new (MethodBase m, object target, object[] args)[]
            {
                (M(typeof(SuperJumpEffect), "OnUpdate"), minion.gameObject.AddComponent<SuperJumpEffect>(), null),
                (M(typeof(BulletJumpEffect), "OnUpdate"), minion.gameObject.AddComponent<BulletJumpEffect>(), null),
                (aim, null, new object[] { minion.data.input, minion.data }),
                (aim0G, null, new object[] { minion.data.input, minion.data }),
                (M(typeof(CyberCardEffect), "SetFont"), minion.gameObject.AddComponent<CyberCardEffect>(), null),
                (M(typeof(Pachycephalosaurus_Effect), "OnDestroy"), minion.gameObject.AddComponent<Pachycephalosaurus_Effect>(), null),
                (M(typeof(InfinityStone.GauntletVisualEffect), "Start"), minion.gameObject.AddComponent<InfinityStone.GauntletVisualEffect>(), null),
            };
            MethodInfo load = M(typeof(CardController), "LoadCard");
            // Without input actions, a name label, a Start or the gauntlet art each throws.
            Off(() => Assert.All(calls, c => Assert.IsType<NullReferenceException>(Call(c.m, c.target, c.args))),
                calls.Select(c => c.m).ToArray(), typeof(ModFixesG6), typeof(ModFixesG4));
            // With this fix alone (not ModFixesG4's copy of the aim guard) each is skipped or swallowed.
            Off(() => Assert.All(calls, c => Assert.Null(Call(c.m, c.target, c.args))), new[] { aim, aim0G }, typeof(ModFixesG4));

            // A manipulation card loaded under a key taken: the load throws and leaves the card pickable.
            Off(() => Assert.IsType<ArgumentException>(ModFix.Fault(() => CardController.LoadCard(card, key, true))), new[] { load });
            Assert.Empty(card.cardInfo.categories);
            CardController.LoadCard(card, key, true);
            Assert.Equal(CardController.NoPickCategories, card.cardInfo.categories);
        }

        [Fact]
        public void ModPageWithAPlainPanelAndNoSelectionOpensWithoutErrors()
        {
            // Pick Timer's page under OPTIONS, MODS: its layout panel has no resizable module, and nothing is selected yet.
            string[] open = { "--frames", "960", "--click", "OPTIONS@900,MODS@901,Pick Timer@902" };
            HostRun without = HostRun.Start(open.Append("-overdrive-runtime-off").ToArray()), with = HostRun.Start(open);
            foreach (string update in new[] { "UIManager.UI.Layouts.SetSizeParentOnContent.LateUpdate", "UIManager.UIFocusHandler.Update" })
            {
                Assert.Contains("NullReferenceException: Object reference not set to an instance of an object.\nStack trace:\n" + update + " ()", without.Output);
                Assert.DoesNotContain(update, with.Output);
            }
            Assert.DoesNotContain("[Host] nothing to click", with.Output);
        }

        [Fact]
        public void BoostsBleedStatsAndExplosionsStayInStep()
        {
            Player[] ps = InPlay(3300f, 3304f);

            // Get Camera: the base to go back to is taken after the flash's boost, so the boost stays; with the fix it ends.
            Gun gun = ps[0].data.weaponHandler.gun;
            var cam = ps[0].gameObject.AddComponent<GetCamera_Mono>();
            Call(M(typeof(GetCamera_Mono), "Start"), cam);
            MethodInfo camUpdate = M(typeof(GetCamera_Mono), "Update");
            float Flashed()
            {
                gun.damage = 10f;
                cam.RPCA_doCircleAnimation(ps[0].playerID, 10f);
                for (int i = 0; i < 125; i++)
                    camUpdate.Invoke(cam, null);
                return gun.damage;
            }
            Off(() => Assert.Equal(14.5f, Flashed(), 3), new[] { camUpdate, M(typeof(GetCamera_Mono), "RPCA_doCircleAnimation") });
            Assert.Equal(10f, Flashed(), 3);

            // Bleed: a hit that reaches this client as the damage RPC does not bleed; with the fix every client bleeds it, once.
            ps[1].data.stats.GetAdditionalData().Bleed = 0.5f;
            float Bled(Action<HealthHandler> hit)
            {
                ps[1].data.health = 100f;
                hit(ps[1].data.healthHandler);
                return ps[1].data.health;
            }
            Action<HealthHandler> fromNetwork = h => h.RPCA_SendTakeDamage(new Vector2(20f, 0f), Vector2.zero, true, ps[0].playerID);
            Off(() => Assert.Equal(80f, Bled(fromNetwork)), new[] { M(typeof(HealthHandler), "RPCA_SendTakeDamage"), M(typeof(HealthHandler_Patch), "BleedEffect") });
            Assert.Equal(70f, Bled(fromNetwork));
            Assert.Equal(70f, Bled(h => h.CallTakeDamage(new Vector2(20f, 0f), Vector2.zero, null, ps[0])));

            // Temporary stats, put on the player by the cards that carry them: the mod's update looks the holder up every frame; with the fix only when the stats turn on or off.
            foreach (string name in new[] { "Adrenaline", "Untouched" })
                ModdingUtils.Utils.Cards.instance.AddCardToPlayer(ps[0], UnboundLib.Utils.CardManager.GetCardInfoWithName(name));
            InGame.Frames(1);
            var afterDamage = ps[0].GetComponentInChildren<StatsAfterDealingDamage>();
            var fullHp = ps[0].GetComponentInChildren<StatsWhenFullHP>();
            Func<int> Lookups(int frames)
            {
                Func<int> count = ModFix.Count(M(typeof(Holder), nameof(Holder.Of)));
                InGame.Frames(frames);
                return count;
            }
            ps[0].data.health = ps[0].data.maxHealth;
            ps[0].data.stats.sinceDealtDamage = 0f;
            Off(() => Assert.Equal(10, Lookups(5)()), new[] { M(typeof(StatsAfterDealingDamagePatchUpdate), "Prefix"), M(typeof(StatsWhenFullHPPatchUpdate), "Prefix") });
            Assert.Equal(0, Lookups(5)());
            ps[0].data.health = 50f;
            ps[0].data.stats.sinceDealtDamage = 10f;
            Assert.Equal(2, Lookups(5)());
            Assert.False(afterDamage.isOn || fullHp.isOn);

            // Explosion Map: an index past this client's blocks throws; with the fix it wraps round (n + 2 is block 2).
            MapLoaded();
            List<GameObject> Blocks() => SceneManager.GetSceneAt(1).GetRootGameObjects()[0].GetComponentsInChildren<SpriteRenderer>(false).Select(s => s.gameObject).ToList();
            var blast = ps[0].gameObject.AddComponent<ExplosionMap>();
            int n = Blocks().Count;
            Off(() => Assert.IsType<ArgumentOutOfRangeException>(ModFix.Fault(() => blast.RPCA_ExplodeBlock(n + 2))), new[] { M(typeof(ExplosionMap), "RPCA_ExplodeBlock") });
            GameObject third = Blocks()[2];
            blast.RPCA_ExplodeBlock(n + 2);
            Assert.False(third.activeSelf);
            third.SetActive(true);
        }
    }
}
