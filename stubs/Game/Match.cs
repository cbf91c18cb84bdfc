// Stand-in for the game's match objects: PlayerAssigner (player creation), MapManager, MapTransition, ArtHandler and the Main scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using InControl;
using Photon.Pun;
using UnityEngine;

public class PlayerAssigner : MonoBehaviour
{
    public static PlayerAssigner instance;
    public int maxPlayers = 4;
    public List<CharacterData> players = new List<CharacterData>();
    public GameObject playerPrefab;

    private void Awake() => instance = this;

    /// <summary>Spawns a player for a device (null: a local keyboard slot), gives it the next id and registers it.</summary>
    public IEnumerator CreatePlayer(InputDevice inputDevice, bool isAI = false)
    {
        if (players.Count >= maxPlayers)
            yield break;
        yield return null;
        GameObject go = PhotonNetwork.Instantiate(playerPrefab.name, new Vector3(players.Count * 10f - 15f, 0f, 0f), Quaternion.identity);
        go.SetActive(true);
        CharacterData data = go.GetComponent<CharacterData>();
        data.playerActions = new PlayerActions { Device = inputDevice };
        // A local player's right mouse button blocks.
        if (!isAI)
            data.playerActions.Block.AddDefaultBinding(KeyCode.Mouse1);
        data.player.AssignPlayerID(players.Count);
        data.player.teamID = players.Count;
        go.name = "Player " + data.player.playerID;
        if (isAI)
            go.AddComponent<PlayerAI>();
        players.Add(data);
        PlayerManager.instance.AddPlayer(data.player);
    }

    /// <summary>The player prefab: body, health, gun (with its bullet), ammo bar and the health bar with its crown position.</summary>
    internal static GameObject BuildPlayerPrefab()
    {
        var bullet = new GameObject("Bullet_Base", typeof(PhotonView), typeof(ProjectileHit), typeof(MoveTransform), typeof(RayCastTrail), typeof(RemoveAfterSeconds));
        var bulletCollider = new GameObject("Collider") { layer = LayerMask.NameToLayer("Projectile") };
        bulletCollider.transform.SetParent(bullet.transform, false);
        bulletCollider.AddComponent<CircleCollider2D>().radius = 0.2f;
        bulletCollider.AddComponent<ProjectileCollision>();
        bullet.SetActive(false);
        PrefabPool.Add(bullet.name, bullet);

        var player = new GameObject("Player") { layer = LayerMask.NameToLayer("Player") };
        player.SetActive(false);
        player.AddComponent<PhotonView>();
        player.AddComponent<CircleCollider2D>().radius = 1f;
        foreach (Type t in new[] { typeof(CharacterStatModifiers), typeof(HealthHandler), typeof(Block), typeof(PlayerVelocity), typeof(PlayerJump),
            typeof(PlayerCollision), typeof(GeneralInput), typeof(PlayerMovement), typeof(SilenceHandler), typeof(PlayerSkinHandler), typeof(Holding), typeof(ChildRPC), typeof(SpriteRenderer), typeof(ColorBlink) })
            player.AddComponent(t);
        var gun = new GameObject("Gun");
        gun.transform.SetParent(player.transform, false);
        gun.AddComponent<Gun>().projectile = bullet;
        player.GetComponent<Holding>().holdable = gun.AddComponent<Holdable>();
        // The body: skin particles cut out by a mask, both put on the player's sorting layer by SetPlayerSpriteLayer.
        player.AddComponent<SetPlayerSpriteLayer>();
        var skin = new GameObject("PlayerSkin");
        skin.transform.SetParent(player.transform, false);
        foreach (Type t in new[] { typeof(ParticleSystem), typeof(ParticleSystemRenderer), typeof(PlayerSkinParticle) })
            skin.AddComponent(t);
        new GameObject("BodyMask", typeof(SpriteMask)).transform.SetParent(skin.transform, false);
        var ammo = new GameObject("Ammo", typeof(RectTransform));
        ammo.transform.SetParent(gun.transform, false);
        var icon = new GameObject("BulletIcon", typeof(RectTransform));
        icon.transform.SetParent(ammo.transform, false);
        icon.AddComponent<CurveAnimation>();
        icon.SetActive(false);
        ammo.AddComponent<GunAmmo>().populate = ammo.AddComponent<Populate>();
        ammo.GetComponent<Populate>().target = icon;
        ammo.GetComponent<Populate>().setTargetsActive = true;
        player.AddComponent<WeaponHandler>();
        player.AddComponent<CharacterData>();
        player.AddComponent<Player>();
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        canvas.transform.SetParent(new GameObject("Healthbar").transform, false);
        canvas.transform.parent.SetParent(new GameObject("WobbleObjects").transform, false);
        canvas.transform.parent.parent.SetParent(player.transform, false);
        canvas.AddComponent<Canvas>().sortingOrder = 10;
        var crown = new GameObject("CrownPos");
        crown.transform.SetParent(canvas.transform, false);
        crown.transform.localPosition = new Vector3(0f, 2f, 0f);
        PrefabPool.Add(player.name, player);
        return player;
    }
}

/// <summary>Drives a bot: takes a card of the offer on its turn to pick; in battle blocks an enemy bullet about to hit, aims at the nearest opponent and fires.</summary>
public class PlayerAI : MonoBehaviour
{
    private Player self;
    private void Start() => self = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        CardChoice choice = CardChoice.instance;
        if (choice.IsPicking && choice.pickrID == self.playerID && choice.spawnedCards.Count == choice.children.Length)
            choice.Pick(choice.spawnedCards[UnityEngine.Random.Range(0, choice.spawnedCards.Count)], false);
        if (!GameManager.instance.battleOngoing || self.data.dead)
            return;
        Player target = PlayerManager.instance.players.Where(p => p != null && p.teamID != self.teamID && !p.data.dead)
            .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
        if (target == null)
            return;
        if (Physics2D.OverlapCircleAll(transform.position, 4f, LayerMask.GetMask("Projectile"))
            .Any(c => c.GetComponentInParent<ProjectileHit>() is ProjectileHit b && b.ownPlayer != null && b.ownPlayer.teamID != self.teamID))
            self.data.block.TryBlock();
        Gun gun = self.data.weaponHandler.gun;
        // Aimed within a body's width of the target, so two bots' volleys do not all meet head-on.
        Vector3 aim = target.transform.position + Vector3.up * UnityEngine.Random.Range(-1.5f, 1.5f);
        gun.transform.rotation = Quaternion.LookRotation(aim - gun.transform.position);
        self.data.input.aimDirection = gun.transform.forward;
        gun.Attack(0f);
    }
}

public class MapManager : MonoBehaviour
{
    public static MapManager instance;
    public string[] levels = new string[0];
    public string forceMap = "";
    public MapWrapper currentMap;
    public int currentLevelID;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetRandomMap()
    {
        if (!string.IsNullOrEmpty(forceMap))
            return forceMap;
        return levels[UnityEngine.Random.Range(0, levels.Length)];
    }

    /// <summary>Builds the next map (floor and walls) in its own scene and slides it in through MapTransition.</summary>
    public void LoadNextLevel()
    {
        string level = GetRandomMap();
        currentLevelID++;
        Map old = currentMap?.Map;
        var root = new GameObject(level);
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(root, UnityEngine.SceneManagement.SceneManager.CreateScene(level));
        Map map = root.AddComponent<Map>();
        map.levelID = currentLevelID;
        // Every map in this stub gets the same floor, two side walls and middle ledge, whatever
        // level name was drawn. In the game, each level name loads its own scene with its own
        // layout.
        foreach (var (pos, size) in new[] { (new Vector3(0, -10), new Vector2(60, 2)), (new Vector3(-30, 5), new Vector2(2, 30)), (new Vector3(30, 5), new Vector2(2, 30)), (new Vector3(0, 4), new Vector2(8, 1)) })
        {
            var part = new GameObject("Ground") { layer = LayerMask.NameToLayer("Map") };
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = pos;
            part.AddComponent<BoxCollider2D>().size = size;
            part.AddComponent<SpriteRenderer>();
        }
        currentMap = new MapWrapper { Map = map, Scene = map.gameObject.scene };
        MapTransition.instance.Enter(map, old);
    }
}

public class MapTransition : MonoBehaviour
{
    public static MapTransition instance;
    public static bool isTransitioning;
    public AnimationCurve curve = AnimationCurve.Linear(0f, 0f, 0.5f, 1f);

    private void Awake() => instance = this;

    public void Enter(Map map, Map old)
    {
        isTransitioning = true;
        StartCoroutine(Transition(map, old));
    }

    private IEnumerator Transition(Map map, Map old)
    {
        if (old != null)
        {
            yield return Move(old.gameObject, new Vector3(-90f, 0f, 0f), null);
            Destroy(old.gameObject);
        }
        ArtHandler.instance?.NextArt();
        map.transform.position = new Vector3(90f, 0f, 0f);
        yield return Move(map.gameObject, new Vector3(-90f, 0f, 0f), map);
        isTransitioning = false;
    }

    /// <summary>Slides the target by distance along the curve, then switches its colliders on; the map has then entered.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Move(GameObject target, Vector3 distance, Map targetMap)
    {
        Vector3 start = target.transform.position;
        float t = 0f, end = curve.keys[curve.keys.Length - 1].time;
        while (t < end)
        {
            t += Time.deltaTime;
            target.transform.position = start + distance * curve.Evaluate(t);
            yield return null;
        }
        target.transform.position = start + distance;
        Toggle(target, true);
        if (targetMap != null)
            targetMap.hasEntered = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Toggle(GameObject obj, bool on)
    {
        foreach (Collider2D c in obj.GetComponentsInChildren<Collider2D>(true))
            c.enabled = on;
    }
}

public class ArtHandler : MonoBehaviour
{
    public static ArtHandler instance;
    public GameObject[] arts = new GameObject[0];
    private int current;
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NextArt()
    {
        if (arts.Length == 0)
            return;
        arts[current].SetActive(false);
        current = (current + 1) % arts.Length;
        arts[current].SetActive(true);
    }
}

/// <summary>The game's "Main" scene: the singletons the game sets up when it starts.</summary>
public static class MainScene
{
    public static void Load()
    {
        var cam = new GameObject("MainCamera", typeof(Camera));
        cam.transform.position = new Vector3(0f, 0f, -100f);
        cam.AddComponent<MainCam>();
        new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem));
        new GameObject("SoundVolumeManager", typeof(SoundImplementation.SoundVolumeManager));
        new GameObject("SoundManager", typeof(Sonigon.SoundManager));
        new GameObject("Optionshandler", typeof(Optionshandler));
        new GameObject("TimeHandler", typeof(TimeHandler));
        new GameObject("GameManager", typeof(GameManager));
        new GameObject("PlayerManager", typeof(PlayerManager));
        new GameObject("PlayerAssigner", typeof(PlayerAssigner)).GetComponent<PlayerAssigner>().playerPrefab = PlayerAssigner.BuildPlayerPrefab();
        new GameObject("MapManager", typeof(MapManager)).GetComponent<MapManager>().levels = new[] { "1", "2", "3", "4", "5" };
        new GameObject("MapTransition", typeof(MapTransition));
        var art = new GameObject("ArtHandler", typeof(ArtHandler));
        art.GetComponent<ArtHandler>().arts = new[] { "Art_Day", "Art_Night" }.Select(n =>
        {
            var a = new GameObject(n);
            a.transform.SetParent(art.transform, false);
            a.SetActive(n == "Art_Day");
            return a;
        }).ToArray();
        new GameObject("CardChoice", typeof(CardChoice));
        new GameObject("GridVisualizer", typeof(GridVisualizer));
        new GameObject("MainMenuHandler", typeof(MainMenuHandler));
    }
}
