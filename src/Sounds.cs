/*
 * Plays two user-supplied MP3 files on 2D audio sources that are created on first use. Each source
 * outlives scene loads. A finished load is cached by path, so later plays start at once. Before
 * that, Play marks the source as waiting and starts at most one file request per path. Update must
 * run each frame to collect finished requests, cache their clips and start the sources still
 * waiting. Stopping before a clip arrives clears the wait, so a load that lands later stays
 * silent.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace FlatPlayer;

/// <summary>
/// Your own sounds, played on the player's own 2D audio sources, so only you hear them:
/// UserData/FlatPlayer/Kamehameha.mp3 and the looped music beside it, Music.mp3.
/// </summary>
public static class Sounds
{
    private static readonly string Folder = Path.Combine("UserData", "FlatPlayer");
    private static string KamePath => Path.Combine(Folder, "Kamehameha.mp3");
    private static string MusicPath => Path.Combine(Folder, "Music.mp3");

    private static AudioSource _kame, _music;
    // Clips loaded once per file; loads in flight, with whether their source should play on arrival.
    private static readonly Dictionary<string, AudioClip> _clips = new();
    private static readonly Dictionary<string, UnityWebRequest> _loading = new();
    private static readonly HashSet<AudioSource> _playOnLoad = new();
    /// <summary>
    /// Paths already reported missing, so a missing file is logged once rather than on every press.
    /// </summary>
    private static readonly HashSet<string> _missingSaid = new();

    public static bool HasOwnKamehameha => File.Exists(KamePath);

    public static void KamehamehaStart() => Play(ref _kame, KamePath, false);
    public static void KamehamehaStop() { _playOnLoad.Remove(_kame); if (_kame != null) _kame.Stop(); }

    public static void ToggleMusic()
    {
        // Music still loading counts as on, so a second toggle before it arrives cancels the
        // pending start instead of queuing another.
        if (_music != null && (_music.isPlaying || _playOnLoad.Contains(_music))) StopMusic();
        else Play(ref _music, MusicPath, true);
    }

    public static void StopMusic() { _playOnLoad.Remove(_music); if (_music != null) _music.Stop(); }

    /// <summary>Finishes pending loads and starts what was waiting for them.</summary>
    public static void Update()
    {
        if (_loading.Count == 0) return;
        // Iterates a copy because finished entries are removed from the dictionary inside the
        // loop.
        foreach (var (path, req) in new List<KeyValuePair<string, UnityWebRequest>>(_loading))
        {
            if (!req.isDone) continue;
            _loading.Remove(path);
            var clip = req.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(req) : null;
            // The request is disposed whether or not it succeeded, and a failed load is not
            // retried until the next Play.
            req.Dispose();
            if (clip == null) { Log.Msg("[FlatPlayer] could not load " + path); continue; }
            _clips[path] = clip;
            foreach (var src in new[] { _kame, _music })
                if (src != null && src.clip == null && Wants(src) == path && _playOnLoad.Remove(src)) { src.clip = clip; src.Play(); }
        }
    }

    private static string Wants(AudioSource src) => src == _kame ? KamePath : MusicPath;

    private static void Play(ref AudioSource src, string path, bool loop)
    {
        if (!File.Exists(path))
        {
            if (_missingSaid.Add(path)) Log.Msg($"[FlatPlayer] no {path}: nothing to play");
            return;
        }
        if (src == null)
        {
            var go = new GameObject("FlatPlayer " + Path.GetFileNameWithoutExtension(path));
            Object.DontDestroyOnLoad(go);
            src = go.AddComponent<AudioSource>();
            // 2D: heard the same wherever the player stands.
            src.spatialBlend = 0f;
        }
        src.loop = loop;
        if (_clips.TryGetValue(path, out var clip)) { src.clip = clip; src.Play(); return; }
        _playOnLoad.Add(src);
        // A repeat Play while the file is loading only re-marks the source; the running request
        // serves it.
        if (!_loading.ContainsKey(path))
            _loading[path] = UnityWebRequestMultimedia.GetAudioClip("file://" + Path.GetFullPath(path), AudioType.MPEG).SendWebRequest();
    }
}
