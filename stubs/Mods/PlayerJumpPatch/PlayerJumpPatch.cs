// Stand-in for the PlayerJumpPatch mod: its Harmony prefix replaces the game's jump, turning the jump particles along the player's velocity.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PlayerJumpPatch
{
    /// <summary>
    /// Returning false always skips the game's jump. An unforced jump is refused within 0.1 s of
    /// the last one, or when no jumps are left and there was no wall grab in the last 0.1 s.
    /// </summary>
    [BepInPlugin("com.playerjumppatch.rounds", "PlayerJumpPatch", "1.0.0")]
    public class PlayerJumpPatchPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.playerjumppatch.rounds").Patch(AccessTools.Method(typeof(PlayerJump), "Jump"),
            prefix: new HarmonyMethod(typeof(PlayerJumpPatchJump), nameof(PlayerJumpPatchJump.Prefix)));
    }

    public class PlayerJumpPatchJump
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(PlayerJump __instance, bool forceJump, float multiplier)
        {
            CharacterData data = __instance.data;
            if (!forceJump && (data.sinceJump < 0.1f || data.currentJumps <= 0 && data.sinceWallGrab > 0.1f))
                return false;
            Vector2 velocity = data.playerVel.velocity;
            __instance.JumpAction?.Invoke();
            data.sinceJump = 0f;
            data.isGrounded = false;
            data.currentJumps--;
            data.playerVel.AddForce(Vector2.up * multiplier * 0.01f * data.stats.jump * data.playerVel.mass * __instance.upForce, ForceMode2D.Impulse);
            foreach (ParticleSystem part in __instance.jumpPart)
            {
                part.transform.rotation = Quaternion.LookRotation(velocity);
                part.Play();
            }
            return false;
        }
    }
}
