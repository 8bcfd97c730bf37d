using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MuddyScrapPileHighlight
{
    /// <summary>
    /// Screen space markers.
    ///
    /// A dot is drawn at the mesh bounds center of every drawable direct child of a tracked
    /// fragment. Behind the camera the position is mirrored on the view plane and clamped to the
    /// screen border as an edge arrow pointing at it.
    /// </summary>
    internal class ScreenMarkers
    {
        private readonly ModConfig config;
        private readonly ManualLogSource log;
        private GUIStyle distanceStyle;
        private GUIStyle arrowStyle;

        /// <summary>
        /// These flags make each diagnostic message log only once per instance.
        /// </summary>
        private bool loggedEntry;
        private bool loggedCameraFallback;
        private bool loggedFirstDraw;
        private Camera fallbackCamera;

        /// <summary>One drawable child node of a tracked fragment, in hierarchy order.</summary>
        private sealed class Area
        {
            internal Transform Node;
            internal MeshFilter Filter;

            /// <summary>
            /// Node is checked first because reading gameObject on a destroyed node throws.
            /// WorldCenter is only valid after this returns true.
            /// </summary>
            internal bool IsPresent() =>
                Node != null && Node.gameObject.activeInHierarchy && Filter != null && Filter.sharedMesh != null;

            /// <summary>World center of the area's mesh bounds.</summary>
            internal Vector3 WorldCenter() => Node.TransformPoint(Filter.sharedMesh.bounds.center);
        }

        /// <summary>The cached drawable children of each fragment.</summary>
        private readonly Dictionary<GameObject, Area[]> areaCache = new Dictionary<GameObject, Area[]>();

        /// <summary>Fragments whose visibility diagnostics have been logged (once only).</summary>
        private readonly HashSet<GameObject> loggedVisibility = new HashSet<GameObject>();

        internal ScreenMarkers(ModConfig config, ManualLogSource log)
        {
            this.config = config;
            this.log = log;
        }

        internal void Draw(HashSet<GameObject> tracked)
        {
            if (!loggedEntry && config.DebugLog.Value)
            {
                loggedEntry = true;
                log.LogInfo($"Markers: OnGUI reached, enabled={config.Marker.Value}, "
                    + $"tracked={tracked.Count}");
            }

            if (!config.Marker.Value || tracked.Count == 0)
            {
                return;
            }

            // Camera.main matches the MainCamera tag. An untagged camera leaves it null,
            // and OnGUI would silently draw nothing every frame.
            Camera cam = Camera.main;
            if (cam == null)
            {
                cam = ResolveFallbackCamera();
            }

            if (cam == null)
            {
                return;
            }

            EnsureStyles();
            float size = config.MarkerSize.Value;
            Color color = config.MarkerColor.Value;
            Vector3 origin = cam.transform.position;

            int drawn = 0;
            foreach (GameObject fragment in tracked)
            {
                if (fragment == null)
                {
                    continue;
                }

                Area[] areas = AreasOf(fragment);
                if (areas.Length == 0)
                {
                    if (config.DebugLog.Value && loggedVisibility.Add(fragment))
                    {
                        log.LogInfo($"Markers: {fragment.name} has no direct child mesh to mark");
                    }

                    continue;
                }

                bool anyPresent = false;
                foreach (Area area in areas)
                {
                    if (!area.IsPresent())
                    {
                        continue;
                    }

                    anyPresent = true;
                    drawn++;
                    Vector3 point = area.WorldCenter();
                    Vector3 screen3 = cam.WorldToScreenPoint(point);
                    // The distance is rounded to whole meters, so 12.6 shows as "13 m".
                    string distance = $"{Vector3.Distance(origin, point):0} m";

                    // The view plane OnGUI uses has the origin top left, WorldToScreenPoint bottom left.
                    Vector2 screen = new Vector2(screen3.x, Screen.height - screen3.y);
                    // A point behind the camera can still map to x and y inside the screen, so z
                    // has to be checked before the point is treated as visible.
                    bool inFront = screen3.z > 0f;

                    if (inFront && screen.x >= 0f && screen.x <= Screen.width
                                && screen.y >= 0f && screen.y <= Screen.height)
                    {
                        DrawDot(screen, size, color);
                        DrawText(screen, size, distance, color);
                        continue;
                    }

                    // Behind the camera the position is mirrored on the view plane.
                    Vector2 middle = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                    // Behind the camera the projected position is inverted, so the offset is
                    // negated to make the arrow point toward the real side.
                    Vector2 offset = inFront ? screen - middle : middle - screen;

                    Vector2 edge = middle + ClampToBorder(offset, size * 3f);
                    DrawArrow(edge, offset, color);
                    DrawText(edge, size, distance, color);
                }

                // Log at most once per fragment.
                if (!anyPresent && config.DebugLog.Value && loggedVisibility.Add(fragment))
                {
                    // areas[0] exists because empty arrays were skipped above.
                    log.LogInfo($"Markers: {fragment.name}: 0/{areas.Length} areas present, sample: "
                        + Describe(areas[0]));
                }
            }

            if (drawn > 0 && config.DebugLog.Value && !loggedFirstDraw)
            {
                loggedFirstDraw = true;
                log.LogInfo($"Markers: drawing {drawn} marker(s) with camera {cam.name}");
            }

            PurgeAreaCache(tracked);
        }

        private static string Describe(Area area)
        {
            if (area.Node == null)
            {
                return "node destroyed";
            }

            Mesh mesh = area.Filter != null ? area.Filter.sharedMesh : null;
            return "active=" + area.Node.gameObject.activeInHierarchy
                + " mesh=" + (mesh != null ? $"{mesh.name} ({mesh.vertexCount}v)" : "<empty>");
        }

        /// <summary>
        /// Camera.main only finds the camera tagged MainCamera. Without it the enabled camera
        /// with the highest depth wins, and ties go to the one closest to the player.
        /// </summary>
        private Camera ResolveFallbackCamera()
        {
            // The cached camera is reused only while it stays enabled. Otherwise all cameras are
            // scanned again.
            if (fallbackCamera != null && fallbackCamera.enabled)
            {
                return fallbackCamera;
            }

            // Dropped first, so a scan that finds no enabled camera returns null.
            fallbackCamera = null;

            // Without a local player, ties are broken by distance to the world origin.
            Vector3 anchor = Player.m_localPlayer != null
                ? Player.m_localPlayer.transform.position
                : Vector3.zero;

            // The depth starts at float.MinValue, so the first enabled camera is always taken.
            // Squared distance keeps the same order as real distance without a square root.
            float bestDepth = float.MinValue;
            float bestDistance = float.MaxValue;
            foreach (Camera candidate in Camera.allCameras)
            {
                if (!candidate.enabled)
                {
                    continue;
                }

                float distance = (candidate.transform.position - anchor).sqrMagnitude;
                if (candidate.depth > bestDepth
                    || (Mathf.Approximately(candidate.depth, bestDepth) && distance < bestDistance))
                {
                    bestDepth = candidate.depth;
                    bestDistance = distance;
                    fallbackCamera = candidate;
                }
            }

            if (fallbackCamera != null && config.DebugLog.Value && !loggedCameraFallback)
            {
                loggedCameraFallback = true;
                log.LogInfo($"Markers: Camera.main is null, using {fallbackCamera.name} "
                    + $"(depth {fallbackCamera.depth}) instead");
            }

            // This flag is shared with the info message above, so at most one of the two messages
            // is ever logged. The warning does not depend on DebugLog.
            if (fallbackCamera == null && !loggedCameraFallback)
            {
                loggedCameraFallback = true;
                log.LogWarning("Markers: no camera at all in the scene");
            }

            return fallbackCamera;
        }

        /// <summary>
        /// The drawable children of a tracked fragment: direct children with a MeshFilter.
        /// Pieces marked with the mod's own name prefix are skipped, they are not the
        /// fragment's own geometry.
        /// </summary>
        private Area[] AreasOf(GameObject fragment)
        {
            // Children are collected once per fragment. Nodes destroyed later are filtered by
            // IsPresent, but children added later are never picked up.
            if (areaCache.TryGetValue(fragment, out Area[] cached))
            {
                return cached;
            }

            List<Area> areas = new List<Area>(32);
            foreach (Transform child in fragment.transform)
            {
                if (child.name.StartsWith(MuddyScrapPileHighlight.PluginName, System.StringComparison.Ordinal))
                {
                    continue;
                }

                MeshFilter filter = child.GetComponent<MeshFilter>();
                if (filter == null)
                {
                    continue;
                }

                areas.Add(new Area { Node = child, Filter = filter });
            }

            Area[] result = areas.ToArray();
            areaCache[fragment] = result;
            return result;
        }

        /// <summary>Drops cache entries of fragments no longer tracked once the cache grows large.</summary>
        private void PurgeAreaCache(HashSet<GameObject> tracked)
        {
            // Below 128 entries, stale fragments stay cached.
            if (areaCache.Count < 128)
            {
                return;
            }

            // Keys are collected first because removing from a dictionary while enumerating it
            // throws.
            List<GameObject> stale = null;
            foreach (KeyValuePair<GameObject, Area[]> pair in areaCache)
            {
                if (pair.Key == null || !tracked.Contains(pair.Key))
                {
                    stale = stale ?? new List<GameObject>();
                    stale.Add(pair.Key);
                }
            }

            if (stale == null)
            {
                return;
            }

            foreach (GameObject key in stale)
            {
                areaCache.Remove(key);
                // Clearing the log flag lets a fragment that is tracked again log its diagnostics
                // again.
                loggedVisibility.Remove(key);
            }
        }

        /// <summary>Scales a view plane offset to the screen border, never past the corners.</summary>
        private static Vector2 ClampToBorder(Vector2 offset, float margin)
        {
            // A near-zero offset would normalize to zero and leave the arrow at the center, so a
            // fixed direction is used instead.
            if (offset.sqrMagnitude < 0.01f)
            {
                offset = Vector2.up;
            }

            Vector2 step = offset.normalized;
            float halfWidth = Screen.width * 0.5f - margin;
            float halfHeight = Screen.height * 0.5f - margin;

            // The smaller of the two scales decides which border is reached first. For a 1920x1080
            // screen and a 30 margin, the half extents are 930 and 510. An offset of (100, 100)
            // normalizes to (0.707, 0.707), the scales are 1315 and 721, and the result is (510,
            // 510): the bottom border is hit first.
            float scale = float.MaxValue;
            // The zero checks avoid a division by zero. After the guard above, at least one
            // component is nonzero, so the scale never stays at float.MaxValue.
            if (step.x != 0f)
            {
                scale = Mathf.Min(scale, halfWidth / Mathf.Abs(step.x));
            }

            if (step.y != 0f)
            {
                scale = Mathf.Min(scale, halfHeight / Mathf.Abs(step.y));
            }

            return step * scale;
        }

        private static void DrawDot(Vector2 point, float size, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(point.x - size * 0.5f, point.y - size * 0.5f, size, size),
                Texture2D.whiteTexture);
            GUI.color = previous;
        }

        private void DrawText(Vector2 point, float size, string text, Color color)
        {
            if (!config.MarkerDistance.Value)
            {
                return;
            }

            Rect label = new Rect(point.x + size, point.y - size, 100f, size * 2f);
            Color previous = GUI.color;
            // The black copy is drawn first, one pixel down and right, so the colored text lands
            // on top as a shadow.
            GUI.color = new Color(0f, 0f, 0f, 0.85f);
            GUI.Label(new Rect(label.x + 1f, label.y + 1f, label.width, label.height), text, distanceStyle);
            GUI.color = color;
            GUI.Label(label, text, distanceStyle);
            // GUI.color is restored so later OnGUI drawing is not tinted.
            GUI.color = previous;
        }

        /// <summary>
        /// Points along the view plane offset, degrees clockwise from up.
        /// </summary>
        private void DrawArrow(Vector2 point, Vector2 direction, Color color)
        {
            // GUI y grows downward, so Atan2 already turns clockwise; +90 makes up 0 degrees.
            float degrees = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + 90f;

            Color previous = GUI.color;
            Matrix4x4 matrix = GUI.matrix;
            GUI.color = color;
            GUIUtility.RotateAroundPivot(degrees, point);
            GUI.Label(new Rect(point.x - 12f, point.y - 12f, 24f, 24f), "▲", arrowStyle);
            // The matrix is restored, or every later GUI call would be drawn rotated.
            GUI.matrix = matrix;
            GUI.color = previous;
        }

        private void EnsureStyles()
        {
            // Both styles are created together, so checking one of them is enough.
            if (distanceStyle != null)
            {
                return;
            }

            distanceStyle = new GUIStyle
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleLeft
            };
            distanceStyle.normal.textColor = Color.white;

            arrowStyle = new GUIStyle
            {
                fontSize = 18,
                alignment = TextAnchor.MiddleCenter
            };
            arrowStyle.normal.textColor = Color.white;
        }
    }
}
