/*
 * In-process tests against the booted game. Each test first runs a step inside Guards.Without,
 * naming a target method, and asserts the game's raw failure. It then runs the same step plainly
 * and asserts recovery, along with the log text that Guards.Log returns. The cases are an empty
 * map pool, a failing NextArt postfix from another Harmony owner, a map transition at zero time
 * scale, and ColorBlink on a player without a sprite or while inactive. Tests change shared
 * singletons and statics and put them back in finally, because later tests in the same process see
 * the same game.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;
using Xunit;

namespace Overdrive.Tests
{
    public class MapGuardTests
    {
        [Fact]
        public void EmptyMapPoolIsRefilledBeforeARandomMap()
        {
            InGame.Boot();
            MapManager maps = MapManager.instance;
            string[] pool = maps.levels;
            try
            {
                maps.levels = new string[0];
                // An empty levels array makes GetRandomMap index out of range inside
                // Guards.Without. Called plainly, it returns one of activeLevels and logs that 5
                // maps were restored into the pool.
                Guards.Without(() => Assert.Throws<IndexOutOfRangeException>(() => maps.GetRandomMap()), AccessTools.Method(typeof(MapManager), "GetRandomMap"));
                string log = Guards.Log(() => Assert.Contains(maps.GetRandomMap(), LevelManager.activeLevels));
                Assert.Contains("[EmptyMapPool] source=GetRandomMap restored stale MapManager pool from activeLevels; maps=5", log);
            }
            finally
            {
                maps.levels = pool;
            }
        }

        [Fact]
        public void GameStartFallsBackToBaseMapsAndTheMatchGoesOn()
        {
            InGame.Boot();
            MapManager maps = MapManager.instance;
            List<string> active = LevelManager.activeLevels;
            try
            {
                maps.levels = new string[0];
                // With both the MapManager pool and activeLevels empty, the game-start hook has
                // nothing to restore. It must report zero active maps and fall back to the 5 base
                // maps.
                LevelManager.activeLevels = new List<string>();
                string log = Guards.Log(() =>
                {
                    // TriggerHook yields an enumerator, so it is run as a coroutine on the
                    // MapManager, and two frames pass before the log is read.
                    maps.StartCoroutine(GameModeManager.TriggerHook(GameModeHooks.HookGameStart));
                    InGame.Frames(2);
                });
                Assert.Contains("[EmptyMapPool] source=GameStart active=0 registered=", log);
                Assert.Contains("fallbackBaseMaps=5", log);
                maps.LoadNextLevel();
                // The match goes on when the next level actually enters and the transition flag
                // clears within 120 steps.
                Assert.True(InGame.RunUntil(() => maps.currentMap.Map.hasEntered && !MapTransition.isTransitioning, 120));
            }
            finally
            {
                LevelManager.activeLevels = active;
            }
        }

        [Fact]
        public void ExceptionFromNextArtIsContainedAndTheMapEnters()
        {
            InGame.Boot();
            MapManager maps = MapManager.instance;
            MethodInfo nextArt = AccessTools.Method(typeof(ArtHandler), "NextArt");
            // Another mod's NextArt patch that fails.
            var anotherMod = new Harmony("tests.another-mod");
            // Registered under its own Harmony id, so finally can unpatch exactly this postfix and
            // leave the other owners on NextArt alone.
            anotherMod.Patch(nextArt, postfix: new HarmonyMethod(typeof(MapGuardTests), nameof(Fail)));
            try
            {
                Guards.Without(() =>
                {
                    maps.LoadNextLevel();
                    // Asserted false: with the postfix's exception escaping, the map never enters.
                    // The stuck transition flag is then cleared so the second load starts over.
                    Assert.False(InGame.RunUntil(() => maps.currentMap.Map.hasEntered, 120));
                }, nextArt);
                MapTransition.isTransitioning = false;
                string log = Guards.Log(() =>
                {
                    maps.LoadNextLevel();
                    Assert.True(InGame.RunUntil(() => maps.currentMap.Map.hasEntered && !MapTransition.isTransitioning, 120));
                });
                Assert.Contains("Map change: contained InvalidOperationException from", log);
            }
            finally
            {
                anotherMod.UnpatchAll(anotherMod.Id);
            }
        }

        private static void Fail() => throw new InvalidOperationException("no art for a card-modified player");

        [Fact]
        public void MapSlidesInWhileTimeStandsStill()
        {
            InGame.Boot();
            MapManager maps = MapManager.instance;
            // Time.timeScale 0 stops scaled-time motion; finally restores 1 so later tests run at
            // normal speed.
            Time.timeScale = 0f;
            try
            {
                Guards.Without(() =>
                {
                    maps.LoadNextLevel();
                    Assert.False(InGame.RunUntil(() => maps.currentMap.Map.hasEntered, 120));
                }, AccessTools.Method(typeof(MapTransition), "Move"));
                // Coroutines left from the stalled first load are stopped before the second load,
                // so only one transition drives the map.
                MapTransition.instance.StopAllCoroutines();
                maps.LoadNextLevel();
                Map map = maps.currentMap.Map;
                Assert.True(InGame.RunUntil(() => map.hasEntered && !MapTransition.isTransitioning, 120));
                // Having entered, the map sits exactly at the world origin, even with time at
                // zero.
                Assert.Equal(Vector3.zero, map.transform.position);
            }
            finally
            {
                Time.timeScale = 1f;
            }
        }

        [Fact]
        public void BlinkSkippedWithoutSpriteOrWhileInactive()
        {
            // A hit blinks the player's body through its ColorBlink, in the hit's colour.
            Player player = ModFix.NewPlayer(4000f);
            Action hit = () => player.data.healthHandler.TakeDamage(Vector2.up, Vector2.zero, Color.red);
            MethodInfo doBlink = AccessTools.Method(typeof(ColorBlink), "DoBlink");
            // Removing the SpriteRenderer gives the no-sprite case. Inside Guards.Without a hit
            // throws NullReferenceException via DoBlink, while the plain hit must not throw.
            UnityEngine.Object.DestroyImmediate(player.GetComponent<SpriteRenderer>());
            Guards.Without(() => Assert.Throws<NullReferenceException>(hit), doBlink);
            hit();
            SpriteRenderer sprite = player.gameObject.AddComponent<SpriteRenderer>();
            // While the object is inactive, the blink coroutine cannot start. The guarded run
            // shows Unity's "couldn't be started" message, and the plain run logs nothing at all.
            player.gameObject.SetActive(false);
            Assert.Contains("couldn't be started", Guards.Log(() => Guards.Without(hit, doBlink)));
            Assert.Equal("", Guards.Log(hit));
            player.gameObject.SetActive(true);
            hit();
            // Once the player is active again, the hit's red reaches the newly added sprite.
            Assert.Equal(Color.red, sprite.color);
            UnityEngine.Object.Destroy(player.gameObject);
        }
    }
}
