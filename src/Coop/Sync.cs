/*
 * Sets up the shared start of a co-op game between two peers. When a connection opens, the host
 * picks a random seed and sends it in a welcome message together with its local name and every
 * save file it finds on disk. The guest reads the seed and files in OnWelcome, installs the files
 * in GuestDisk, rebuilds its game with the seed, starts Lockstep and sends Ready back. The host
 * rebuilds with the same seed and starts Lockstep only after that Ready arrives. On disconnect,
 * Lockstep stops, and a guest drops the borrowed files and rebuilds with a random seed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using PapersCoop.Net;

namespace PapersCoop.Coop
{
    internal static class Sync
    {
        /// <summary>
        /// A file name passed to ToSaveFilepath only to learn which directory and suffix the disk
        /// uses; no file of this name is read.
        /// </summary>
        private const string Probe = "PAPERSCOOPPROBE";

        /// <summary>
        /// Set by the host in SendWelcome and by the guest in OnWelcome, so both peers rebuild with
        /// the same value.
        /// </summary>
        public static int Seed { get; private set; }

        /// <summary>
        /// Each call adds another set of handlers, so it belongs once at startup.
        /// </summary>
        public static void Init()
        {
            Session.OnConnected += () =>
            {
                if (Session.IsHost)
                {
                    SendWelcome();
                }
            };
            Session.OnDisconnected += OnDisconnected;
            Session.On(Proto.MsgReady, (PacketReader r, bool rel) =>
            {
                if (Session.IsHost)
                {
                    // The host rebuilds only on the guest's Ready, so both games are built from
                    // the same seed before Lockstep runs on either side.
                    Rebuild(Seed);
                    Lockstep.Start();
                }
            });
        }

        private static void SendWelcome()
        {
            // Next(1, int.MaxValue) gives 1 to int.MaxValue - 1, so the seed is never 0 or
            // negative.
            Seed = new System.Random().Next(1, int.MaxValue);
            Dictionary<string, string> files = HostFiles();
            ByteWriter w = Session.Begin(Proto.MsgWelcome);
            w.Str(Session.LocalName());
            w.I32(Seed);
            // The count goes ahead of the name/content pairs so the reader knows how many pairs to
            // take.
            w.VarU((uint)files.Count);
            foreach (KeyValuePair<string, string> kv in files)
            {
                w.Str(kv.Key);
                w.Str(kv.Value);
            }
            Session.Send(w, true);
            // The character total is used only in the log line.
            int chars = 0;
            foreach (KeyValuePair<string, string> kv in files)
            {
                chars += kv.Value.Length;
            }
            Plugin.L.LogInfo("[Sync] sent seed " + Seed + " and " + files.Count + " save files (" + chars + " chars)");
        }

        public static void OnWelcome(PacketReader r)
        {
            // Reading starts at the seed; the welcome's leading name is not read in this method.
            Seed = r.I32();
            int count = (int)r.VarU();
            Dictionary<string, string> files = new Dictionary<string, string>();
            for (int i = 0; i < count; i++)
            {
                string name = r.Str();
                // A repeated name keeps its last content.
                files[name] = r.Str();
            }
            // The host's files are in place before Rebuild, and Ready is sent last, so the host
            // starts only after the guest's Lockstep is running.
            GuestDisk.Use(files);
            Plugin.L.LogInfo("[Sync] got seed " + Seed + " and " + count + " save files");
            Rebuild(Seed);
            Lockstep.Start();
            Session.Send(Session.Begin(Proto.MsgReady), true);
        }

        private static void OnDisconnected()
        {
            Lockstep.Stop();
            // Only a guest that took files from a welcome has GuestDisk active; rebuilding with
            // null gives a randomly seeded game.
            if (GuestDisk.Active)
            {
                GuestDisk.Release();
                Rebuild(null);
            }
        }

        private static HostUnity Host()
        {
            return Lockstep.Host();
        }

        private static Dictionary<string, string> HostFiles()
        {
            Dictionary<string, string> files = new Dictionary<string, string>();
            HostUnity.UnityPlatformDisk disk = Host()?.platformDisk;
            if (disk == null)
            {
                Plugin.L.LogWarning("[Sync] no disk");
                return files;
            }
            // Example: if the probe maps to "dir/PAPERSCOOPPROBE.dat", dir is "dir" and suffix is
            // ".dat", and "dir/slot1.dat" later yields the name "slot1".
            string probePath = disk.ToSaveFilepath(Probe);
            string dir = Path.GetDirectoryName(probePath);
            string suffix = Path.GetFileName(probePath).Substring(Probe.Length);
            if (!Directory.Exists(dir))
            {
                return files;
            }
            foreach (string path in Directory.GetFiles(dir, "*" + suffix))
            {
                string name = Path.GetFileName(path);
                name = name.Substring(0, name.Length - suffix.Length);
                try
                {
                    // A file that fails to read is logged and skipped, and the others are still
                    // sent.
                    files[name] = File.ReadAllText(path);
                }
                catch (Exception ex)
                {
                    Plugin.L.LogWarning("[Sync] " + path + ": " + ex.Message);
                }
            }
            return files;
        }

        private static void StopSounds(HostUnity hu)
        {
            try
            {
                HostUnity.UnityPlatformAudio audio = hu.platformAudio;
                Il2CppSystem.Collections.Generic.Dictionary<int, AudioSource> playing = audio?.playingSources;
                if (playing == null)
                {
                    return;
                }
                // Ids are collected first so the dictionary is no longer being enumerated while
                // stop is called.
                List<int> ids = new List<int>();
                var keys = playing.Keys.GetEnumerator();
                while (keys.MoveNext())
                {
                    ids.Add(keys.Current);
                }
                foreach (int id in ids)
                {
                    audio.stop(id);
                }
                Plugin.L.LogInfo("[Sync] stopped " + ids.Count + " sounds of the old game");
            }
            catch (Exception ex)
            {
                Plugin.L.LogWarning("[Sync] stopping sounds: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the running game with a new one built from fresh GameParams; a null seed leaves
        /// the seed argument null.
        /// </summary>
        public static void Rebuild(int? seed)
        {
            HostUnity hu = Host();
            if (hu == null)
            {
                Plugin.L.LogError("[Sync] no HostUnity");
                return;
            }
            GameParams old = hu.gameParams;
            Il2CppSystem.Object seedObj = null;
            if (seed.HasValue)
            {
                // The seed has to be boxed as an Il2Cpp Int32 object before GameParams accepts it.
                Il2CppSystem.Int32 boxedSeed = default(Il2CppSystem.Int32);
                boxedSeed.m_value = seed.Value;
                seedObj = boxedSeed.BoxIl2CppObject();
            }
            Il2CppSystem.Boolean noFlag = default(Il2CppSystem.Boolean);
            noFlag.m_value = false;
            Il2CppSystem.Boolean allowChange = default(Il2CppSystem.Boolean);
            allowChange.m_value = old.allowPhoneTabletPlatformChange;
            // Platform, command line and the platform-change setting carry over from the old
            // parameters.
            GameParams gp = new GameParams(old.platform, old.commandLine, seedObj, noFlag.BoxIl2CppObject(), allowChange.BoxIl2CppObject());
            hu.gameParams = gp;
            StopSounds(hu);
            // The limit rect is saved before hu.input is replaced, so the new Input keeps the old
            // bounds.
            app.vis.Rect limit = hu.input.limitRect;
            // Entity ids are reset before the new Game is built, so every peer rebuilding with the
            // same seed hands out ids from 1.
            app.ent.Ent.nextGuid = 1u;
            Game game = new Game(gp);
            hu.game = new IGame(game.Pointer);
            hu.input = new app.ent.Input(limit);
            Plugin.L.LogInfo("[Sync] game rebuilt, seed " + (seed.HasValue ? seed.Value.ToString() : "random"));
        }
    }
}
