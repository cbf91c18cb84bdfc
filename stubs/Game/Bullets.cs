// Stand-in for the game's guns and bullets: Gun, GunAmmo, ProjectileHit, RayCastTrail, hit surfaces and effects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Sonigon;
using UnityEngine;

public class Gun : MonoBehaviour
{
    public Player player;
    public float damage = 1f, projectileSize, projectileSpeed = 1f, attackSpeed = 0.3f, sinceAttack = 10f, reflects;
    public int ammo, numberOfProjectiles = 1;
    public GameObject projectile;
    public Action<GameObject> ShootPojectileAction;
    public SoundEvent soundShot = new SoundEvent();

    private void Awake() => player = GetComponentInParent<Player>();

    public void ResetStats()
    {
        damage = 1f;
        projectileSize = 0f;
        numberOfProjectiles = 1;
        reflects = 0f;
    }

    /// <summary>A card's gun carries multipliers and additions for the player's gun.</summary>
    public void ApplyTo(Gun target)
    {
        target.damage *= damage;
        target.projectileSize += projectileSize;
        target.numberOfProjectiles += numberOfProjectiles - 1;
        target.reflects += reflects;
    }

    private void Update() => sinceAttack += Time.deltaTime;

    /// <summary>Fires a volley if the gun is ready; true when it fired.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Attack(float charge, bool forceAttack = false, float damageM = 1f, float recoilMultiplier = 1f, bool useAmmo = true)
    {
        if (!forceAttack && sinceAttack < attackSpeed || projectile == null)
            return false;
        sinceAttack = 0f;
        GunAmmo gunAmmo = GetComponentInChildren<GunAmmo>();
        for (int i = 0; i < numberOfProjectiles; i++)
        {
            Quaternion rot = Quaternion.LookRotation(transform.forward) * Quaternion.AngleAxis((i - (numberOfProjectiles - 1) / 2f) * 5f, Vector3.up);
            GameObject bullet = Instantiate(projectile, transform.position + transform.forward * 0.5f, rot);
            bullet.SetActive(true);
            var hit = bullet.GetComponent<ProjectileHit>();
            hit.ownPlayer = player;
            hit.damage = 10f * damage * damageM;
            bullet.GetComponent<RayCastTrail>().teamID = player.playerID;
            bullet.transform.localScale = Vector3.one * (1f + projectileSize);
            bullet.GetComponent<MoveTransform>().velocity = bullet.transform.forward * 40f * projectileSpeed;
            ShootPojectileAction?.Invoke(bullet);
        }
        if (useAmmo && gunAmmo != null)
            gunAmmo.Shot();
        SoundManager.Instance.Play(soundShot, transform);
        return true;
    }
}

public class Populate : MonoBehaviour
{
    public GameObject target;
    public bool setTargetsActive;
    public int times;
}

public class GunAmmo : MonoBehaviour
{
    public int maxAmmo = 3, currentAmmo = 3;
    public Populate populate;
    public float reloadTime = 2f;
    private float sinceEmpty;

    public void Shot()
    {
        currentAmmo--;
        SetActiveBullets(false);
    }

    private void Update()
    {
        if (currentAmmo > 0)
            return;
        sinceEmpty += Time.deltaTime;
        if (sinceEmpty < reloadTime)
            return;
        sinceEmpty = 0f;
        currentAmmo = maxAmmo;
        ReDrawTotalBullets();
    }

    /// <summary>Plays in one icon per loaded bullet under the populate target and plays out the rest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveBullets(bool forceTurnOn = false)
    {
        Transform icons = populate != null && populate.target != null ? populate.target.transform.parent : null;
        if (icons == null)
            return;
        for (int i = 1; i < icons.childCount; i++)
        {
            CurveAnimation icon = icons.GetChild(i).GetComponent<CurveAnimation>();
            if (forceTurnOn || i <= currentAmmo)
                icon.PlayIn();
            else
                icon.PlayOut();
        }
    }

    /// <summary>Rebuilds the icons: one per bullet of maxAmmo.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReDrawTotalBullets()
    {
        if (populate == null || populate.target == null)
            return;
        Transform icons = populate.target.transform.parent;
        for (int i = icons.childCount - 1; i >= 1; i--)
            DestroyImmediate(icons.GetChild(i).gameObject);
        populate.times = maxAmmo;
        for (int i = 0; i < maxAmmo; i++)
            Instantiate(populate.target, icons).SetActive(populate.setTargetsActive);
        SetActiveBullets(true);
    }
}

public class HitInfo
{
    public Vector2 point, normal;
    public Collider2D collider;
    public Transform transform;
    public Rigidbody2D rigidbody;

    public static HitInfo GetHitInfo(RaycastHit2D raycastHit) => new HitInfo
    {
        point = raycastHit.point,
        normal = raycastHit.normal,
        collider = raycastHit.collider,
        transform = raycastHit.transform,
        rigidbody = raycastHit.rigidbody
    };
}

public abstract class RayHit : MonoBehaviour
{
    public abstract void Hit(HitInfo hit, bool forceCall = false);
}

public class RayHitEffect : MonoBehaviour
{
    public virtual HasToReturn DoHitEffect(HitInfo hit) => HasToReturn.canContinue;
}

public class ProjectileInit : MonoBehaviour { }
public class RemoveAfterSeconds : MonoBehaviour
{
    public float seconds = 5f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { seconds -= Time.deltaTime; if (seconds <= 0f) Destroy(gameObject); }
}
public class ScaleShake : MonoBehaviour { }
public class SpawnPoint : MonoBehaviour
{
    public int ID, TEAMID;
}

public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;
    public float gravity;
    private void Update()
    {
        velocity += Vector3.down * gravity * Time.deltaTime;
        transform.position += velocity * Time.deltaTime;
        if (velocity.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.LookRotation(velocity);
    }
}

/// <summary>A bullet: deals its damage to what it hits, then is gone.</summary>
public class ProjectileHit : RayHit
{
    public Player ownPlayer;
    public PhotonView view;
    public float damage = 10f;
    public bool hasControl = true;
    public List<HealthHandler> playersHit = new List<HealthHandler>();
    /// <summary>Left unassigned on the plain bullet, as some of the game's sound events are.</summary>
    public SoundEvent soundHit;

    private void Awake() => view = GetComponent<PhotonView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Hit(HitInfo hit, bool forceCall = false)
    {
        foreach (RayHitEffect effect in GetComponents<RayHitEffect>())
            if (effect.DoHitEffect(hit) == HasToReturn.hasToReturnNow)
                return;
        // The map's colliders are gathered so a hit on any of them counts as the map.
        Map map = MapManager.instance != null ? MapManager.instance.currentMap?.Map : null;
        Collider2D[] mapColliders = map != null ? map.GetComponentsInChildren<Collider2D>() : new Collider2D[0];
        HealthHandler target = hit.transform != null ? hit.transform.GetComponentInParent<HealthHandler>() : null;
        if (target != null && !playersHit.Contains(target))
        {
            playersHit.Add(target);
            // Every client gets the hit: the view that was hit and whether its shield took it.
            view.RPC("RPCA_DoHit", RpcTarget.All, hit.point, hit.normal, (Vector2)transform.forward, target.GetComponent<PhotonView>().ViewID, -1, target.data.block.IsBlocking());
        }
        if (target != null || Array.IndexOf(mapColliders, hit.collider) >= 0 || hit.collider != null)
        {
            SoundManager.Instance.PlayAtPosition(soundHit, transform, hit.point);
            DestroyMe();
        }
    }

    /// <summary>A hit on a player's view: its shield stops the bullet, or the player takes the damage.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoHit(Vector2 hitPoint, Vector2 hitNormal, Vector2 vel, int viewID = -1, int colliderID = -1, bool wasBlocked = false)
    {
        HealthHandler target = PhotonNetwork.GetPhotonView(viewID)?.GetComponent<HealthHandler>();
        if (target == null)
            return;
        if (wasBlocked)
            target.data.block.blocked(gameObject, vel, hitPoint);
        else
            target.CallTakeDamage(vel * damage, hitPoint, gameObject, ownPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyMe() => Destroy(gameObject);
}

public class ProjectileHitSurface : MonoBehaviour
{
    public enum HasToStop { HasToStop, CanKeepGoing }
    public virtual HasToStop HitSurface(HitInfo hit, GameObject projectile) => HasToStop.HasToStop;
}

/// <summary>A bullet's own hit surface: another bullet flying the same way (within 45°) passes through.</summary>
public class ProjectileCollision : ProjectileHitSurface
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override HasToStop HitSurface(HitInfo hit, GameObject projectile)
    {
        if (Vector2.Angle(transform.root.forward, projectile.transform.forward) < 45f)
            return HasToStop.CanKeepGoing;
        GetComponentInParent<ProjectileHit>()?.DestroyMe();
        return HasToStop.HasToStop;
    }
}

public class GridVisualizer : MonoBehaviour
{
    public static GridVisualizer instance;
    public Vector3 lastBullet;
    private void Awake() => instance = this;
    public void BulletCall(Vector3 position) => lastBullet = position;
}

/// <summary>A bullet's hit test: casts from last frame's position to this one and hands the nearest hit to its RayHit.</summary>
public class RayCastTrail : MonoBehaviour
{
    public LayerMask mask = LayerMask.GetMask("Default", "Map", "Projectile");
    public LayerMask playerMask = LayerMask.GetMask("Player");
    public float size = 0.3f;
    public int teamID = -1;
    public float timeAtSpawn;
    public Rigidbody2D ignoredRig;
    public Vector3 lastPos;
    public RayHit rayHit;

    private void Awake()
    {
        rayHit = GetComponent<RayHit>();
        lastPos = transform.position;
        timeAtSpawn = Time.time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Vector3 pos = transform.position;
        Vector2 dir = pos - lastPos;
        float distance = Vector3.Distance(pos, lastPos);
        RaycastHit2D[] hits = Physics2D.RaycastAll(lastPos, dir, distance, mask)
            .Concat(CircleAll(lastPos, size, dir, distance, playerMask)).ToArray();
        RaycastHit2D best = default;
        float bestDistance = float.PositiveInfinity;
        foreach (RaycastHit2D h in hits)
        {
            if (h.transform == null || h.transform.root == transform.root)
                continue;
            Player p = h.transform.root.GetComponent<Player>();
            if (p != null && p.playerID == teamID && timeAtSpawn + 0.2f >= Time.time)
                continue;
            if (ignoredRig != null && ignoredRig == h.rigidbody)
                continue;
            ProjectileHitSurface surface = h.collider.GetComponent<ProjectileHitSurface>();
            if (surface != null && surface.HitSurface(HitInfo.GetHitInfo(h), gameObject) == ProjectileHitSurface.HasToStop.CanKeepGoing)
                continue;
            if (h.distance < bestDistance)
            {
                best = h;
                bestDistance = h.distance;
            }
        }
        if (best.transform != null)
            rayHit.Hit(HitInfo.GetHitInfo(best), false);
        if (GridVisualizer.instance != null)
            GridVisualizer.instance.BulletCall(transform.position);
        lastPos = transform.position;
    }

    private static RaycastHit2D[] CircleAll(Vector2 origin, float radius, Vector2 dir, float distance, int layerMask)
    {
        var buffer = new RaycastHit2D[64];
        int n = Physics2D.CircleCastNonAlloc(origin, radius, dir, buffer, distance, layerMask);
        return buffer.Take(n).ToArray();
    }
}

public class SpawnedAttack : MonoBehaviour
{
    public Player spawner;
    public bool IsMine() => spawner == null || spawner.data.view.IsMine;
}

public class NetworkPhysicsObject : MonoBehaviour
{
    public PhotonView photonView;
    private void Awake() => photonView = GetComponent<PhotonView>();

    /// <summary>The owner's client settles the bump: the other body loses half its speed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (photonView.IsMine && collision.rigidbody != null)
            collision.rigidbody.velocity *= 0.5f;
    }
}

public class StatsAfterDealingDamage : MonoBehaviour
{
    public CharacterData data;
    public float duration = 3f;
    public bool isOn;
    private void Start() => data = GetComponentInParent<CharacterData>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => isOn = data != null && data.stats.sinceDealtDamage < duration;
}

public class StatsWhenFullHP : MonoBehaviour
{
    public CharacterData data;
    public float healthThreshold = 0.95f;
    public bool isOn;
    private void Start() => data = GetComponentInParent<CharacterData>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => isOn = data != null && data.health >= data.maxHealth * healthThreshold;
}
