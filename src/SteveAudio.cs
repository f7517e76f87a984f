using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using RoR2;
using UnityEngine;

namespace SteveSurvivor
{
    /// <summary>
    /// Voice clip playback through winmm's mciSendString. Every
    /// snd_&lt;key&gt;_&lt;take&gt;.wav in the folder becomes one take of its key;
    /// each take is opened under several aliases that are cycled round-robin,
    /// and a random take is chosen on every play.
    /// </summary>
    public static class SteveAudio
    {
        // number of takes opened successfully
        public static int Loaded;

        // one take — its opened aliases, round-robin cycled
        private class Voice
        {
            public string[] aliases;
            public int next;
        }

        private static readonly Dictionary<string, List<Voice>> voices
            = new Dictionary<string, List<Voice>>();

        // global play gate, base volume and audible distance for PlayAt
        public static bool Enabled = true;
        public static float Volume = 0.8f;
        public static float Range  = 24f;

        [DllImport("winmm.dll", EntryPoint = "mciSendString", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, StringBuilder ret,
                                                int retLen, IntPtr hwnd);

        /// <summary>
        /// Open every snd_*.wav in <paramref name="dir"/> as a set of winmm
        /// aliases. Any failure clears everything that was loaded.
        /// </summary>
        public static void Init(string dir)
        {
            if (!Enabled) return;
            int n = 0;
            try
            {
                foreach (string wav in System.IO.Directory.GetFiles(dir, "snd_*.wav"))
                {
                    // snd_<key>_<take>.wav
                    string f = System.IO.Path.GetFileNameWithoutExtension(wav);
                    int cut = f.LastIndexOf('_');
                    // The "snd_" prefix is 4 characters, so a file with no underscore after it, or
                    // with an empty key as in "snd__1", is skipped.
                    if (cut <= 4) continue;
                    // The key is everything between the prefix and the last underscore, e.g.
                    // "snd_dig_stone_2" gives key "dig_stone" and take "2".
                    string key = f.Substring(4, cut - 4);

                    // several aliases per take so back-to-back plays don't cut
                    // each other off
                    const int aliasesPerTake = 3;
                    Voice v = new Voice();
                    v.aliases = new string[aliasesPerTake];
                    bool ok = true;
                    for (int w = 0; ok && w < aliasesPerTake; w++)
                    {
                        // One counter numbers every alias in this Init call, so alias names never
                        // repeat across files; it advances even when an open fails.
                        string a = "steve" + (n++);
                        ok = mciSendString("open \"" + wav + "\" type mpegvideo alias " + a,
                                           null, 0, IntPtr.Zero) == 0;
                        // The starting volume maps Volume onto winmm's 0..1000 scale, e.g. 0.8
                        // gives 800.
                        if (ok) mciSendString("setaudio " + a + " volume to "
                                + Mathf.RoundToInt(Mathf.Clamp01(Volume) * 1000f),
                                null, 0, IntPtr.Zero);
                        v.aliases[w] = a;
                    }
                    // A take is kept only if all of its aliases opened.
                    if (ok)
                    {
                        List<Voice> list;
                        if (!voices.TryGetValue(key, out list)) voices[key] = list = new List<Voice>();
                        list.Add(v);
                        Loaded++;
                    }
                }
            }
            catch (Exception) { voices.Clear(); Loaded = 0; }
        }

        public static bool Play(string key)
        {
            return Play(key, 1f);
        }

        // play with a gain that falls off linearly with distance from the
        // local player's body; nearly inaudible plays are skipped
        public static bool PlayAt(string key, Vector3 pos)
        {
            float gain = 1f;
            try
            {
                var user = LocalUserManager.GetFirstLocalUser();
                var body = user != null ? user.cachedBody : null;
                // The gain falls linearly with distance, e.g. 12 units with Range 24 gives 0.5.
                // Past Range it goes negative. With no local body it stays 1.
                if (body) gain = 1f - Vector3.Distance(body.corePosition, pos) / Range;
            }
            catch (Exception) { }
            // With Range 24 this skips anything farther than about 23 units (0.96 × 24).
            if (gain <= 0.04f) return false;
            return Play(key, gain);
        }

        // in-game sfx volume (master x sfx), polled at most twice a second
        public static float GameVolume()
        {
            // gameVolNext starts at -1, so the first call always reads the convars.
            if (Time.unscaledTime >= gameVolNext)
            {
                gameVolNext = Time.unscaledTime + 0.5f;
                gameSfx = GameConVar("volume_master") * GameConVar("volume_sfx");
            }
            return gameSfx;
        }

        private static float GameConVar(string name)
        {
            try
            {
                var cv = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(name) : null;
                float v;
                // The convar text is divided by 100 and clamped, e.g. "50" gives 0.5.
                if (cv != null && float.TryParse(cv.GetString(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v)) return Mathf.Clamp01(v / 100f);
            }
            catch (Exception) { }
            // A missing console, convar or unparsable value counts as full volume rather than
            // silence.
            return 1f;
        }

        // Play one random take for `key` at the given gain.
        public static bool Play(string key, float gain)
        {
            List<Voice> list;
            if (!Enabled || !voices.TryGetValue(key, out list) || list.Count == 0) return false;

            // a repeat of the same key within 0.05s is swallowed
            float now = Time.unscaledTime, last;
            // A swallowed repeat still reports success to the caller.
            if (lastPlay.TryGetValue(key, out last) && now - last < 0.05f) return true;
            lastPlay[key] = now;

            // pick one take for this key, then cycle through that take's aliases
            Voice v = list[UnityEngine.Random.Range(0, list.Count)];
            // With three aliases, next cycles 0, 1, 2, 0.
            string a = v.aliases[v.next];
            v.next = (v.next + 1) % v.aliases.Length;
            try
            {
                // Final volume is Volume × gain × game volume, e.g. 0.8 × 0.5 × 0.5 = 0.2, sent as
                // 200.
                mciSendString("setaudio " + a + " volume to "
                    + Mathf.RoundToInt(Mathf.Clamp01(Volume * gain * GameVolume()) * 1000f),
                    null, 0, IntPtr.Zero);
                // 'play ... from 0' without wait: returns at once
                mciSendString("play " + a + " from 0", null, 0, IntPtr.Zero);
            }
            catch (Exception) { return false; }
            return true;
        }

        private static readonly Dictionary<string, float> lastPlay = new Dictionary<string, float>();
        private static float gameVolNext = -1f, gameSfx = 1f;
    }
}
