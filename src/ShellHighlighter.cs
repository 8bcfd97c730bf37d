using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MuddyScrapPileHighlight
{
    /// <summary>
    /// Glowing shells over the tracked fragments.
    ///
    /// Every drawable direct child of a tracked fragment gets a sibling that holds a copy of its
    /// mesh, pushed out along the normals and drawn transparent and unlit. The crypt water can be
    /// hidden so that the shells show through it.
    /// </summary>
    internal class ShellHighlighter
    {
        /// <summary>ScreenMarkers skips children with this prefix, so it never marks a shell.</summary>
        private const string ShellPrefix = MuddyScrapPileHighlight.PluginName;

        /// <summary>Transparent and unlit, so the colour's alpha blends and darkness cannot dim it.</summary>
        private const string ShellShader = "Sprites/Default";

        private readonly ModConfig config;
        private readonly ManualLogSource log;

        /// <summary>The shell pieces of each fragment that has its shell.</summary>
        private readonly Dictionary<GameObject, List<GameObject>> shells = new Dictionary<GameObject, List<GameObject>>();

        /// <summary>Water renderers this class disabled, to be enabled again.</summary>
        private readonly List<Renderer> hiddenWater = new List<Renderer>();

        private readonly List<GameObject> staleScratch = new List<GameObject>();
        private bool waterSearched;

        internal ShellHighlighter(ModConfig config, ManualLogSource log)
        {
            this.config = config;
            this.log = log;
        }

        /// <summary>
        /// Gives every tracked fragment its shell and removes the shells of fragments that left the
        /// set. The flag tells that the set differs from the last scan's.
        /// </summary>
        internal void Sync(HashSet<GameObject> tracked, bool changed)
        {
            if (!config.Shell.Value)
            {
                Clear();
                return;
            }

            SyncWater(changed);

            // Only fragments of the last scan's set hold shells, so with an unchanged set equal
            // counts mean every fragment already has its shell.
            if (!changed && shells.Count == tracked.Count)
            {
                return;
            }

            // Keys are collected first because removing from a dictionary while enumerating it
            // throws. A fragment the game destroyed took its shell with it and is forgotten.
            staleScratch.Clear();
            foreach (GameObject fragment in shells.Keys)
            {
                if (fragment == null || !tracked.Contains(fragment))
                {
                    staleScratch.Add(fragment);
                }
            }

            foreach (GameObject fragment in staleScratch)
            {
                DestroyShell(shells[fragment]);
                shells.Remove(fragment);
            }

            int added = 0;
            foreach (GameObject fragment in tracked)
            {
                if (fragment != null && !shells.ContainsKey(fragment))
                {
                    shells[fragment] = BuildShell(fragment);
                    added++;
                }
            }

            if ((added > 0 || staleScratch.Count > 0) && config.DebugLog.Value)
            {
                LogShells();
            }
        }

        /// <summary>Destroys every shell and shows the hidden water again; a later Sync builds afresh.</summary>
        internal void Clear()
        {
            bool hadShells = shells.Count > 0;
            foreach (List<GameObject> pieces in shells.Values)
            {
                DestroyShell(pieces);
            }

            shells.Clear();
            ShowWater();
            if (hadShells && config.DebugLog.Value)
            {
                LogShells();
            }
        }

        private void LogShells()
        {
            int pieces = 0;
            foreach (List<GameObject> shell in shells.Values)
            {
                pieces += shell.Count;
            }

            log.LogInfo($"Shell: {pieces} shell(s) over {shells.Count} chunk(s)");
        }

        /// <summary>
        /// Hides every enabled renderer whose object name contains "water". It looks again
        /// whenever the set changed, since new zones bring their own water.
        /// </summary>
        private void SyncWater(bool changed)
        {
            if (!config.HideCryptWater.Value)
            {
                ShowWater();
                return;
            }

            if (waterSearched && !changed)
            {
                return;
            }

            waterSearched = true;
            foreach (Renderer renderer in Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (renderer.enabled && renderer.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    renderer.enabled = false;
                    hiddenWater.Add(renderer);
                }
            }
        }

        private void ShowWater()
        {
            foreach (Renderer renderer in hiddenWater)
            {
                // A zone unloaded since may have destroyed the renderer.
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }

            hiddenWater.Clear();
            waterSearched = false;
        }

        /// <summary>One shell piece for each direct child with a mesh, the pieces ScreenMarkers marks.</summary>
        private List<GameObject> BuildShell(GameObject fragment)
        {
            // The sources are collected first, since adding children while enumerating the
            // transform would break the enumeration.
            List<MeshFilter> sources = new List<MeshFilter>();
            foreach (Transform child in fragment.transform)
            {
                if (child.name.StartsWith(ShellPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                MeshFilter filter = child.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null)
                {
                    sources.Add(filter);
                }
            }

            List<GameObject> pieces = new List<GameObject>(sources.Count);
            foreach (MeshFilter source in sources)
            {
                pieces.Add(BuildPiece(source));
            }

            return pieces;
        }

        private GameObject BuildPiece(MeshFilter source)
        {
            Transform place = source.transform;
            GameObject piece = new GameObject(ShellPrefix + " " + place.name);
            // A sibling with the same local placement lies exactly over the source piece.
            piece.transform.SetParent(place.parent, false);
            piece.transform.localPosition = place.localPosition;
            piece.transform.localRotation = place.localRotation;
            piece.transform.localScale = place.localScale;

            piece.AddComponent<MeshFilter>().sharedMesh = Inflate(source.sharedMesh, config.ShellWidth.Value);
            Material material = new Material(Shader.Find(ShellShader));
            material.color = config.ShellColor.Value;
            piece.AddComponent<MeshRenderer>().sharedMaterial = material;
            return piece;
        }

        /// <summary>A copy of the mesh with every vertex pushed out along its normal.</summary>
        private static Mesh Inflate(Mesh source, float width)
        {
            // The engine hands out copies of these arrays, so the source mesh is left as it is.
            Vector3[] vertices = source.vertices;
            Vector3[] normals = source.normals;
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] += normals[i] * width;
            }

            Mesh mesh = new Mesh();
            mesh.name = ShellPrefix + " " + source.name;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.triangles = source.triangles;
            return mesh;
        }

        private static void DestroyShell(List<GameObject> pieces)
        {
            foreach (GameObject piece in pieces)
            {
                // The game may have destroyed the fragment, and the pieces with it.
                if (piece == null)
                {
                    continue;
                }

                // The mesh copy and the material are not freed with the object.
                Object.Destroy(piece.GetComponent<MeshFilter>().sharedMesh);
                Object.Destroy(piece.GetComponent<MeshRenderer>().sharedMaterial);
                Object.Destroy(piece);
            }
        }
    }
}
