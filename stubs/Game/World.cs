// Stand-in for the game's managers and scene objects: players, maps and transitions, menus, options, camera, sound.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();
    public Action<Player, Player> PlayerDiedAction;

    private void Awake() => instance = this;

    public Player GetPlayerWithID(int playerID) => players.FirstOrDefault(p => p != null && p.playerID == playerID);
    public Player[] GetPlayersInTeam(int teamID) => players.Where(p => p != null && p.teamID == teamID).ToArray();

    public CanSeeInfo CanSeePlayer(Vector2 from, Player player)
    {
        Vector2 to = player.transform.position;
        RaycastHit2D hit = Physics2D.Raycast(from, to - from, Vector2.Distance(from, to), LayerMask.GetMask("Map"));
        return new CanSeeInfo { canSee = hit.collider == null, distance = Vector2.Distance(from, to) };
    }

    public void AddPlayer(Player player)
    {
        players.Add(player);
    }

    public void PlayerDied(Player dead, Player killer) => PlayerDiedAction?.Invoke(dead, killer);

    /// <summary>Every player back to a fresh state, for a new game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetCharacters()
    {
        for (int i = 0; i < players.Count; i++)
            players[i].FullReset();
    }
}

public class CanSeeInfo
{
    public bool canSee;
    public float distance;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public static bool lockInput;
    public bool isPlaying, battleOngoing;
    private void Awake() => instance = this;
}

/// <summary>The main menu: ONLINE (quick match through Photon), LEAVE ONLINE, OPTIONS (with APPLY) and QUIT.</summary>
public class MainMenuHandler : MonoBehaviour
{
    public static MainMenuHandler instance;
    public bool isOpen = true;
    public GameObject options;

    private void Awake()
    {
        instance = this;
        options = new GameObject("Options", typeof(RectTransform));
        options.transform.SetParent(transform, false);
        options.SetActive(false);
        Button(gameObject, "ONLINE", () =>
        {
            PhotonNetwork.OfflineMode = false;
            if (PhotonNetwork.IsConnected || PhotonNetwork.ConnectToBestCloudServer())
                PhotonNetwork.JoinRandomRoom();
        });
        Button(gameObject, "LEAVE ONLINE", PhotonNetwork.Disconnect);
        Button(gameObject, "OPTIONS", () => options.SetActive(!options.activeSelf));
        Button(options, "APPLY", () => Optionshandler.instance.ApplyOptions());
        Button(gameObject, "QUIT", () => Application.Quit());
    }

    public static void Button(GameObject parent, string label, UnityEngine.Events.UnityAction onClick)
    {
        var go = new GameObject(label, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(onClick);
        var text = new GameObject("Text", typeof(RectTransform));
        text.transform.SetParent(go.transform, false);
        text.AddComponent<TMPro.TextMeshProUGUI>().text = label;
    }

    public void Close()
    {
        isOpen = false;
        gameObject.SetActive(false);
    }
    public void Open()
    {
        isOpen = true;
        gameObject.SetActive(true);
    }
}

public class TimeHandler : MonoBehaviour
{
    public static TimeHandler instance;
    public static float deltaTime => Time.deltaTime;
    private void Awake() => instance = this;
}

public class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Camera cam;
    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }
}

public class Map : MonoBehaviour
{
    public bool hasEntered, wasOn;
    public int levelID;
}

public class MapWrapper
{
    public Map Map;
    public UnityEngine.SceneManagement.Scene Scene;
}

public class ColorBlink : MonoBehaviour
{
    public Color blinkColor = Color.white;
    public float timeAmount = 0.1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoBlink()
    {
        SpriteRenderer sprite = GetComponent<SpriteRenderer>();
        StartCoroutine(Blink(sprite, sprite.color));
    }

    private IEnumerator Blink(SpriteRenderer sprite, Color original)
    {
        sprite.color = blinkColor;
        yield return new WaitForSeconds(timeAmount);
        sprite.color = original;
    }
}

public class Optionshandler : MonoBehaviour
{
    public static Optionshandler instance;
    public static bool vSync = true;
    public static float vol_Master = 1f, vol_Music = 1f, vol_Sfx = 1f;
    public static Resolution resolution = new Resolution { width = 1920, height = 1080, refreshRate = 60 };
    public static FullScreenMode fullScreen = FullScreenMode.FullScreenWindow;

    private void Awake() => instance = this;
    private void Start() => ApplyOptions();

    /// <summary>Applies the chosen resolution, window mode, vsync and volumes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyOptions()
    {
        Screen.SetResolution(resolution.width, resolution.height, fullScreen);
        QualitySettings.vSyncCount = vSync ? 1 : 0;
        SoundImplementation.SoundVolumeManager.Instance?.SetAudioMixerVolumes(vol_Master, vol_Music, vol_Sfx);
    }
}

namespace SoundImplementation
{
    public class SoundVolumeManager : MonoBehaviour
    {
        public static SoundVolumeManager Instance;
        public float master = 1f, music = 1f, sfx = 1f;
        private void Awake() => Instance = this;
        public void SetAudioMixerVolumes(float masterVolume, float musicVolume, float sfxVolume)
        {
            master = masterVolume;
            music = musicVolume;
            sfx = sfxVolume;
            // Only the master value reaches any audio here, through AudioListener.volume; music
            // and sfx are just stored. The game's manager instead sets each of the three on its
            // audio mixer.
            AudioListener.volume = masterVolume;
        }
    }
}
