using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The engine stand-in is one static scene, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MuddyScrapPileHighlight.Tests
{
    /// <summary>
    /// The host's part for one test: a fresh scene with the local player inside a Sunken Crypt,
    /// a .cfg file holding the given settings, the log captured, and the plug-in loaded as the
    /// loader does.
    /// </summary>
    internal sealed class Host
    {
        internal readonly string ConfigFile;
        internal readonly StringWriter Log = new StringWriter();
        internal readonly Player Player;
        private Component plugin;

        internal Host(string settings = "")
        {
            foreach (GameObject gameObject in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Object.Destroy(gameObject);
            }

            Paths.ConfigPath = Path.Combine(System.AppContext.BaseDirectory, "BepInEx", "config");
            ConfigFile = Path.Combine(Paths.ConfigPath, "solrorio.MuddyScrapPileHighlight.cfg");
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile, settings);
            Player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = Player;
            EnvMan.instance = new EnvMan { m_forceEnv = "SunkenCrypt" };
            Menu.visible = false;
            Time.time = 0f;
            System.Console.SetOut(Log);
        }

        internal void Load()
        {
            plugin = new GameObject("BepInEx_Manager").AddComponent<MuddyScrapPileHighlight>();
        }

        /// <summary>Runs frames one second apart.</summary>
        internal void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour.RunFrame();
                Time.time += 1f;
            }
        }

        internal HashSet<GameObject> Tracked()
        {
            object tracker = plugin.GetType().GetField("tracker", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin);
            return ((PileTracker)tracker).Chunks;
        }

        /// <summary>A chunk under a pile, with one piece that has a mesh facing up and a collider.</summary>
        internal static GameObject Chunk(Vector3 at, string name = "mudpile_frac")
        {
            GameObject pile = new GameObject("mudpile");
            pile.transform.position = at;
            GameObject chunk = new GameObject(name);
            chunk.transform.SetParent(pile.transform, false);
            chunk.AddComponent<MineRock5>();
            GameObject piece = new GameObject("piece");
            piece.transform.SetParent(chunk.transform, false);
            Mesh mesh = new Mesh();
            mesh.vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, 1f) };
            mesh.normals = new[] { new Vector3(0f, 1f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 1f, 0f) };
            mesh.triangles = new[] { 0, 2, 1 };
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            piece.AddComponent<Collider>();
            return chunk;
        }

        internal static Transform Child(GameObject parent, string name)
        {
            foreach (Transform child in parent.transform)
            {
                if (child.name == name)
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>An intact pile: a Destructible with a collider and no chunk.</summary>
        internal static GameObject IntactPile(Vector3 at)
        {
            GameObject pile = new GameObject("mudpile");
            pile.transform.position = at;
            pile.AddComponent<Destructible>();
            pile.AddComponent<Collider>();
            return pile;
        }
    }
}
