// Stand-in for the game's player classes: Player, CharacterData and the components a player carries.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using InControl;
using Photon.Pun;
using UnityEngine;

public class Player : MonoBehaviour
{
    public int playerID;
    public int teamID;
    public CharacterData data;

    private void Awake() => data = GetComponent<CharacterData>();

    /// <summary>Gives the player its id (the sprite layer follows it at Start).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AssignPlayerID(int ID) => playerID = ID;

    /// <summary>Back to a fresh player for a new game: full health, no cards' stats, alive.</summary>
    public void FullReset()
    {
        data.stats.ResetStats();
        data.maxHealth = 100f;
        data.health = data.maxHealth;
        data.dead = false;
        GetComponentInChildren<Gun>(true).ResetStats();
    }
}

public class PlayerActions : PlayerActionSet
{
    public PlayerAction Jump, Fire, Block;
    public PlayerActions()
    {
        Jump = new PlayerAction("Jump", this);
        Fire = new PlayerAction("Fire", this);
        Block = new PlayerAction("Block", this);
    }
}

public class CharacterData : MonoBehaviour
{
    public Player player;
    public PhotonView view;
    public PlayerActions playerActions;
    public CharacterStatModifiers stats;
    public HealthHandler healthHandler;
    public WeaponHandler weaponHandler;
    public PlayerVelocity playerVel;
    public PlayerJump jump;
    public Block block;
    public GeneralInput input;
    public List<CardInfo> currentCards = new List<CardInfo>();
    public float health = 100f, maxHealth = 100f;
    public bool dead, isPlaying, isGrounded, isWallGrab;
    public float sinceJump, sinceWallGrab, sinceGrounded;
    public int currentJumps = 1, jumps = 1;
    public Vector3 groundPos, wallPos;
    public Vector2 wallNormal;

    private void Awake()
    {
        player = GetComponent<Player>();
        view = GetComponent<PhotonView>();
        stats = GetComponent<CharacterStatModifiers>();
        healthHandler = GetComponent<HealthHandler>();
        weaponHandler = GetComponent<WeaponHandler>();
        playerVel = GetComponent<PlayerVelocity>();
        jump = GetComponent<PlayerJump>();
        block = GetComponent<Block>();
        input = GetComponent<GeneralInput>();
    }
}

public class CharacterStatModifiers : MonoBehaviour
{
    public float movementSpeed = 1f, jump = 1f, sizeMultiplier = 1f, sinceDealtDamage, slow;

    public float GetSlow() => slow;
    private void Update() => sinceDealtDamage += Time.deltaTime;

    public void ResetStats()
    {
        movementSpeed = 1f;
        jump = 1f;
        sizeMultiplier = 1f;
        slow = 0f;
    }
}

public class WeaponHandler : MonoBehaviour
{
    public Gun gun;
    private void Awake() => gun = GetComponentInChildren<Gun>();
}

public class PlayerVelocity : MonoBehaviour
{
    public Vector2 velocity;
    public float mass = 100f;
    public bool simulated = true;

    public void AddForce(Vector2 force, ForceMode2D mode) => velocity += force * ((mode == ForceMode2D.Impulse ? 1f : Time.fixedDeltaTime) / mass);

    private void FixedUpdate()
    {
        if (!simulated)
            return;
        transform.position += (Vector3)(velocity * Time.fixedDeltaTime);
    }
}

public class PlayerJump : MonoBehaviour
{
    public CharacterData data;
    public CharacterStatModifiers stats;
    public Action JumpAction;
    public float upForce = 2000f, sideForce = 500f;
    public ParticleSystem[] jumpPart = new ParticleSystem[0];

    private void Awake()
    {
        data = GetComponent<CharacterData>();
        stats = GetComponent<CharacterStatModifiers>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool forceJump = false, float multiplier = 1f)
    {
        if (!forceJump && data.currentJumps <= 0)
            return;
        JumpAction?.Invoke();
        data.currentJumps--;
        data.sinceJump = 0f;
        data.playerVel.AddForce(Vector2.up * upForce * multiplier * stats.jump, ForceMode2D.Impulse);
        foreach (ParticleSystem p in jumpPart)
            p.Play();
    }
}

public class PlayerCollision : MonoBehaviour
{
    public CharacterData data;
    private int ignoreWallUntil;
    private void Awake() => data = GetComponent<CharacterData>();
    public void IgnoreWallForFrames(int frames) => ignoreWallUntil = Time.frameCount + frames;
    public bool IgnoringWalls => Time.frameCount < ignoreWallUntil;

    /// <summary>Each physics tick the body stops at a wall in its way, unless it ignores walls.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        Vector2 step = data.playerVel.velocity * Time.fixedDeltaTime;
        if (!IgnoringWalls && step != Vector2.zero && Physics2D.Raycast(transform.position, step, step.magnitude + 1f, LayerMask.GetMask("Map")).transform != null)
            data.playerVel.velocity = Vector2.zero;
    }
}

public class PlayerMovement : MonoBehaviour
{
    public CharacterData data;
    private void Awake() => data = GetComponent<CharacterData>();

    /// <summary>Pushes the body along the input direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move(Vector3 direction) => data.playerVel.AddForce((Vector2)direction * 100f * data.stats.movementSpeed, ForceMode2D.Force);
}

public class GeneralInput : MonoBehaviour
{
    public CharacterData data;
    public Vector3 direction, aimDirection = Vector3.right;
    public bool controlledElseWhere, stunnedInput, shootIsPressed, shootWasPressed;

    private void Awake() => data = GetComponent<CharacterData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => DoUIInput();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoUIInput()
    {
        if (data.playerActions.Fire.WasPressed)
            shootWasPressed = true;
    }
}

public enum HasToReturn { canContinue, hasToReturn, hasToReturnNow }

public class BlockTrigger : MonoBehaviour
{
    public enum BlockTriggerType { Default, Echo, Empower, ShieldCharge, None }
}

public class Block : MonoBehaviour
{
    public Action<BlockTrigger.BlockTriggerType> BlockAction;
    public CharacterData data;
    public float sinceBlock = 10f, cooldown = 4f;
    private void Awake() => data = GetComponent<CharacterData>();
    public bool IsBlocking() => sinceBlock < 0.3f;

    /// <summary>Raises the shield for a moment, unless it is still cooling down from the last block.</summary>
    public void TryBlock()
    {
        if (sinceBlock < cooldown)
            return;
        sinceBlock = 0f;
        BlockAction?.Invoke(BlockTrigger.BlockTriggerType.Default);
    }

    /// <summary>The player's Block input raises the shield.</summary>
    private void Update()
    {
        sinceBlock += Time.deltaTime;
        if (data != null && data.playerActions != null && data.playerActions.Block.WasPressed)
            TryBlock();
    }

    /// <summary>A bullet stopped by the shield is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void blocked(GameObject projectile, Vector3 forward, Vector3 hitPos) => projectile.GetComponent<ProjectileHit>()?.DestroyMe();
}

public abstract class Damagable : MonoBehaviour
{
    public abstract void CallTakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true);
    public abstract void TakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false);
    public abstract void TakeDamage(Vector2 damage, Vector2 damagePosition, Color dmgColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false);
}

public class HealthHandler : Damagable
{
    public CharacterData data;
    public Player player;
    public Action<Vector2, bool> reviveAction;

    private void Awake()
    {
        data = GetComponent<CharacterData>();
        player = GetComponent<Player>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CallTakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true) =>
        data.view.RPC("RPCA_SendTakeDamage", RpcTarget.All, damage, damagePosition, lethal, damagingPlayer != null ? damagingPlayer.playerID : -1);

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SendTakeDamage(Vector2 damage, Vector2 position, bool lethal = true, int playerID = -1)
    {
        Player damagingPlayer = playerID >= 0 ? PlayerManager.instance.GetPlayerWithID(playerID) : null;
        TakeDamage(damage, position, null, damagingPlayer, lethal);
    }

    public override void TakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false) =>
        TakeDamage(damage, damagePosition, Color.red, damagingWeapon, damagingPlayer, lethal, ignoreBlock);

    public override void TakeDamage(Vector2 damage, Vector2 damagePosition, Color dmgColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false)
    {
        if (data.dead || !ignoreBlock && data.block != null && data.block.IsBlocking())
            return;
        DoDamage(damage, damagePosition, dmgColor, damagingWeapon, damagingPlayer, lethal);
    }

    /// <summary>The hit lands: the body blinks, health goes down by its size, and a lethal one at zero kills.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon, Player damagingPlayer, bool lethal)
    {
        ColorBlink blink = GetComponent<ColorBlink>();
        if (blink != null)
        {
            blink.blinkColor = blinkColor;
            blink.DoBlink();
        }
        data.health -= damage.magnitude;
        if (damagingPlayer != null)
            damagingPlayer.data.stats.sinceDealtDamage = 0f;
        if (data.health <= 0f && lethal)
            Die(damagingPlayer);
    }

    /// <summary>
    /// In this stub, time and interval are ignored, so the whole damage lands at once through
    /// TakeDamage. The game's HealthHandler instead spreads it over the given time, one hit per
    /// interval.
    /// </summary>
    public void TakeDamageOverTime(Vector2 damage, Vector2 damagePosition, float time, float interval, Color color, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true) =>
        TakeDamage(damage, damagePosition, color, damagingWeapon, damagingPlayer, lethal);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallTakeForce(Vector2 force, ForceMode2D forceMode = ForceMode2D.Impulse, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f) =>
        TakeForce(force, forceMode, forceIgnoreMass, ignoreBlock, setFlying);

    public void TakeForce(Vector2 force, ForceMode2D forceMode = ForceMode2D.Impulse, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f)
    {
        if (!ignoreBlock && data.block != null && data.block.IsBlocking())
            return;
        data.playerVel.AddForce(forceIgnoreMass ? force * data.playerVel.mass : force, forceMode);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float amount) => data.health = Mathf.Min(data.maxHealth, data.health + amount);

    private void Die(Player killer)
    {
        data.dead = true;
        data.health = 0f;
        PlayerManager.instance.PlayerDied(player, killer);
    }

    public void Revive(bool isFullRevive = true)
    {
        data.dead = false;
        data.health = data.maxHealth;
        reviveAction?.Invoke(transform.position, isFullRevive);
    }
}

public class SilenceHandler : MonoBehaviour
{
    public float silenceTime;
    [PunRPC]
    public void RPCA_AddSilence(float time) => silenceTime = Mathf.Max(silenceTime, time);
    private void Update() => silenceTime = Mathf.Max(0f, silenceTime - Time.deltaTime);
}

public class PlayerSkinHandler : MonoBehaviour
{
    public bool simpleSkin;
}

public class PlayerSkinParticle : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() => GetComponent<ParticleSystem>()?.Play();
}

/// <summary>Puts the body (skin particles) and its masks on the player's own sorting layer: "Player1" for id 0.</summary>
public class SetPlayerSpriteLayer : MonoBehaviour
{
    private void Start()
    {
        int layer = SortingLayer.NameToID("Player" + (GetComponentInParent<Player>().playerID + 1));
        foreach (ParticleSystemRenderer r in GetComponentsInChildren<ParticleSystemRenderer>(true))
            r.sortingLayerID = layer;
        foreach (SpriteMask m in GetComponentsInChildren<SpriteMask>(true))
            m.frontSortingLayerID = m.backSortingLayerID = layer;
    }
}

public class Holdable : MonoBehaviour { }

public class Holding : MonoBehaviour
{
    public Holdable holdable;
}

public class ChildRPC : MonoBehaviour
{
    public Dictionary<string, Action<Vector2, Vector2, int, int>> childRPCsVector2Vector2IntInt = new Dictionary<string, Action<Vector2, Vector2, int, int>>();
}

public class Gravity : MonoBehaviour
{
    public float gravityForce = 1f;
}
