/*
 * Scans a sphere around the local player for mud pile roots and their fracture pieces, and builds
 * the set of GameObjects to highlight. Tick limits how often scans run, and either clears all
 * state through Reset when there is no local player or runs Rescan. Rescan gathers nearby
 * colliders, picks pile roots and MineRock5 rocks by name, ancestry, display name and distance to
 * a pile, then swaps the result into Chunks. Paired collections are swapped rather than
 * reallocated each scan, so the previous scan's rocks and pile positions stay available for
 * exactly one more scan. When debug logging is on, it also logs hierarchy dumps, a name census and
 * a search for objects named like "frac".
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace MuddyScrapPileHighlight
{
    internal class PileTracker
    {
        /// <summary>
        /// Marks a pile root. It is matched ordinally, so case-sensitively, against candidate, rock
        /// and census names.
        /// </summary>
        private const string PilePrefix = "mudpile";
        /// <summary>
        /// Metres, used twice: it widens the physics sphere beyond MaxDistance, and it is the
        /// radius within which a rock that just appeared counts as spawned from a pile. With
        /// MaxDistance 30 the sphere radius is 33 and the match test compares squared distance to
        /// 9.
        /// </summary>
        private const float SpawnTolerance = 3f;

        /// <summary>
        /// Exact names, or name prefixes, of fracture pieces; IsTarget decides which longer names
        /// match.
        /// </summary>
        private static readonly string[] TargetNames = new string[] { "mudpile_frac", "mudpile2_frac" };

        private readonly ModConfig config;
        private readonly ManualLogSource log;

        /// <summary>
        /// Tick does nothing before this time; Reset sets it to 0 so the next Tick scans at once.
        /// </summary>
        private float nextScanTime;
        /// <summary>
        /// This flag and the four below each stop a one-time message or dump from repeating until
        /// Reset.
        /// </summary>
        private bool announcedFirstFind;
        private bool hierarchyDumped;
        private bool loggedMissingChunks;
        private bool censusDone;
        private bool fracHunted;

        /// <summary>
        /// The published highlight set. Each scan swaps it with scanBuffer, so a reference kept by
        /// a caller across a scan ends up pointing at a set that gets cleared and refilled as the
        /// working buffer.
        /// </summary>
        private HashSet<GameObject> chunks = new HashSet<GameObject>();
        private HashSet<GameObject> scanBuffer = new HashSet<GameObject>();
        private readonly List<GameObject> scanList = new List<GameObject>();
        /// <summary>
        /// Stops the same root from being counted twice within one scan; cleared at the start of
        /// each Rescan.
        /// </summary>
        private readonly HashSet<GameObject> seenCandidates = new HashSet<GameObject>();
        /// <summary>
        /// At most 256 colliders are looked at per scan; OverlapSphereNonAlloc drops any beyond the
        /// buffer size.
        /// </summary>
        private readonly Collider[] nearbyColliders = new Collider[256];
        private readonly List<Transform> subtreeScratch = new List<Transform>();
        private readonly List<GameObject> rootsScratch = new List<GameObject>();
        private readonly List<GameObject> mineRockList = new List<GameObject>();
        private readonly Dictionary<string, int> nameCounts = new Dictionary<string, int>();
        /// <summary>
        /// Rocks that were in range last scan; a rock not in this set counts as having appeared in
        /// the current scan, including one that simply moved back into range.
        /// </summary>
        private HashSet<GameObject> previousMineRocks = new HashSet<GameObject>();
        private HashSet<GameObject> newMineRocks = new HashSet<GameObject>();
        /// <summary>
        /// Rocks that once passed IsFragment. They are accepted in later scans without re-running
        /// the checks, until they are destroyed and purged.
        /// </summary>
        private HashSet<GameObject> knownFragments = new HashSet<GameObject>();
        private readonly List<GameObject> staleScratch = new List<GameObject>();
        /// <summary>
        /// Pile root positions from the previous scan. pilePositionsBuffer is filled with this
        /// scan's positions before the rocks are checked, so NearLastPile sees both.
        /// </summary>
        private List<Vector3> pilePositions = new List<Vector3>();
        private List<Vector3> pilePositionsBuffer = new List<Vector3>();
        /// <summary>
        /// Debug-only map from pile root to a string of its subtree node names, used to notice
        /// hierarchy changes.
        /// </summary>
        private Dictionary<GameObject, string> pileSignatures = new Dictionary<GameObject, string>();
        private readonly StringBuilder signatureScratch = new StringBuilder();

        internal PileTracker(ModConfig config, ManualLogSource log)
        {
            this.config = config;
            this.log = log;
        }

        internal HashSet<GameObject> Chunks
        {
            get { return chunks; }
        }

        /// <summary>
        /// Returns true only when a scan ran and the highlight set changed, or when Reset dropped a
        /// non-empty set. For example, with ScanInterval 0.05 at time 10, the 0.2 floor puts the
        /// next scan at 10.2.
        /// </summary>
        internal bool Tick(float now)
        {
            if (now < nextScanTime) return false;
            nextScanTime = now + Mathf.Max(0.2f, config.ScanInterval.Value);

            Player player = Player.m_localPlayer;
            if (player == null) return Reset();
            return Rescan(player);
        }

        /// <summary>
        /// Returns whether there were chunks, so the caller knows existing highlights must be
        /// removed. scanList, mineRockList and rootsScratch are not cleared here because Rescan
        /// clears them before use.
        /// </summary>
        internal bool Reset()
        {
            bool hadChunks = chunks.Count > 0;
            chunks.Clear();
            scanBuffer.Clear();
            nextScanTime = 0f;
            announcedFirstFind = false;
            hierarchyDumped = false;
            loggedMissingChunks = false;
            censusDone = false;
            fracHunted = false;
            pileSignatures.Clear();
            previousMineRocks.Clear();
            newMineRocks.Clear();
            knownFragments.Clear();
            staleScratch.Clear();
            pilePositions.Clear();
            pilePositionsBuffer.Clear();
            return hadChunks;
        }

        /// <summary>
        /// Collects candidates, picks targets from pile subtrees and from rocks, falls back to
        /// whole piles if allowed, then publishes the result and returns whether it differs from
        /// the last one.
        /// </summary>
        private bool Rescan(Player player)
        {
            Vector3 origin = player.transform.position;
            float maxSqr = config.MaxDistance.Value * config.MaxDistance.Value;

            scanList.Clear();
            seenCandidates.Clear();
            mineRockList.Clear();
            CollectNearby(origin, maxSqr);

            scanBuffer.Clear();
            rootsScratch.Clear();
            GameObject firstRoot = null;
            int rootsInRange = 0;

            // Destroyed keys are removed before WatchSubtree adds or compares more signatures.
            if (config.DebugLog.Value) PurgeSignatures();

            foreach (GameObject candidate in scanList)
            {
                // The null test also skips destroyed objects. Rocks whose names lack the prefix
                // are skipped here and are handled later in the rock loop.
                if (candidate == null || !candidate.name.StartsWith(PilePrefix, StringComparison.Ordinal)) continue;
                // CollectNearby searched a larger sphere, so the real range is applied here to
                // each root's own position.
                if ((candidate.transform.position - origin).sqrMagnitude > maxSqr) continue;
                if (!seenCandidates.Add(candidate)) continue;

                rootsInRange++;
                if (firstRoot == null) firstRoot = candidate;
                rootsScratch.Add(candidate);
                // Recorded before the rock loop so that rocks spawned during this scan can be
                // matched to this pile.
                pilePositionsBuffer.Add(candidate.transform.position);

                // The list includes the root itself and inactive children.
                candidate.GetComponentsInChildren<Transform>(true, subtreeScratch);
                if (config.DebugLog.Value) WatchSubtree(candidate, subtreeScratch);
                foreach (Transform node in subtreeScratch)
                {
                    if (IsTarget(node.name)) scanBuffer.Add(node.gameObject);
                }
                subtreeScratch.Clear();
            }

            newMineRocks.Clear();
            // Drops destroyed rocks so the Contains test below only sees live objects.
            PurgeStale(knownFragments);
            foreach (GameObject mineRock in mineRockList)
            {
                if (mineRock == null) continue;
                if ((mineRock.transform.position - origin).sqrMagnitude > maxSqr) continue;

                bool appeared = !previousMineRocks.Contains(mineRock);
                newMineRocks.Add(mineRock);
                if (appeared && config.DebugLog.Value)
                {
                    log.LogInfo(string.Format("New MineRock5 in range: {0} at {1} ", mineRock.name, mineRock.transform.position)
                        + "(" + DescribeLineage(mineRock.transform) + ") - " + DescribeComponents(mineRock.transform)
                        + " - m_name='" + mineRock.GetComponent<MineRock5>()?.m_name + "'");
                    DumpHierarchy(mineRock);
                }
                // Once a rock is known, IsFragment is not run for it again, so a rock that later
                // fails the appeared-only checks stays highlighted.
                if (knownFragments.Contains(mineRock) || IsFragment(mineRock, appeared))
                {
                    knownFragments.Add(mineRock);
                    scanBuffer.Add(mineRock);
                }
            }

            // previousMineRocks now holds this scan's in-range rocks; the old set is cleared and
            // reused as the next working set.
            HashSet<GameObject> swapRocks = previousMineRocks;
            previousMineRocks = newMineRocks;
            newMineRocks = swapRocks;
            newMineRocks.Clear();

            // Same swap for positions: this scan's pile positions become the last ones and the
            // buffer is emptied for the next scan.
            List<Vector3> swapPositions = pilePositions;
            pilePositions = pilePositionsBuffer;
            pilePositionsBuffer = swapPositions;
            pilePositionsBuffer.Clear();

            // Reported before the fallback below, which would count whole piles as chunks.
            ReportDiagnostics(firstRoot, rootsInRange, scanBuffer.Count);

            // Fall back to highlighting whole piles when no chunk was found.
            if (scanBuffer.Count == 0 && !config.OnlyChunks.Value)
            {
                // Only active roots are added, and only when neither pile subtrees nor rocks gave
                // any target.
                foreach (GameObject root in rootsScratch)
                {
                    if (root.activeInHierarchy) scanBuffer.Add(root);
                }
            }
            rootsScratch.Clear();

            // Compares membership only, so a reordered but identical set counts as unchanged.
            bool changed = !scanBuffer.SetEquals(chunks);
            if (changed && config.DebugLog.Value) LogScan(scanBuffer, rootsInRange);

            HashSet<GameObject> swapChunks = chunks;
            chunks = scanBuffer;
            scanBuffer = swapChunks;
            scanBuffer.Clear();

            // Announced once per Reset, the first time any object is tracked.
            if (!announcedFirstFind && chunks.Count > 0)
            {
                announcedFirstFind = true;
                log.LogInfo(string.Format("Tracking {0} Muddy Scrap Pile(s) within ", chunks.Count)
                    + string.Format("{0:0} m", config.MaxDistance.Value));
            }
            return changed;
        }

        /// <summary>
        /// Accepts an exact name or any longer name that starts with a target. For example
        /// "mudpile_frac (3)" matches, "mudpile_fra" does not, and "mudpile2_frac" matches only
        /// through its own entry.
        /// </summary>
        private static bool IsTarget(string name)
        {
            foreach (string target in TargetNames)
            {
                if (name.Equals(target, StringComparison.Ordinal)) return true;
                if (name.Length > target.Length && name.StartsWith(target, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// The signature is the subtree's names in traversal order, joined with '|'. The first
        /// sighting only stores it; a later difference stores the new one and dumps the hierarchy.
        /// Component or active-state changes don't alter the signature.
        /// </summary>
        private void WatchSubtree(GameObject root, List<Transform> subtree)
        {
            signatureScratch.Length = 0;
            foreach (Transform node in subtree)
            {
                signatureScratch.Append(node.name).Append('|');
            }
            string signature = signatureScratch.ToString();

            string previous;
            if (!pileSignatures.TryGetValue(root, out previous))
            {
                pileSignatures[root] = signature;
                return;
            }
            if (previous == signature) return;

            pileSignatures[root] = signature;
            log.LogInfo("Hierarchy of " + root.name + " changed:");
            DumpHierarchy(root);
        }

        /// <summary>
        /// The first pass checks whether any key was destroyed so that a new dictionary is built
        /// only when needed. Entries can't be removed while the dictionary is being enumerated.
        /// </summary>
        private void PurgeSignatures()
        {
            bool hasDestroyed = false;
            foreach (KeyValuePair<GameObject, string> entry in pileSignatures)
            {
                if (entry.Key == null)
                {
                    hasDestroyed = true;
                    break;
                }
            }
            if (!hasDestroyed) return;

            Dictionary<GameObject, string> kept = new Dictionary<GameObject, string>();
            foreach (KeyValuePair<GameObject, string> entry in pileSignatures)
            {
                if (entry.Key != null) kept[entry.Key] = entry.Value;
            }
            pileSignatures = kept;
        }

        /// <summary>
        /// Tries the rock's own name, then up to eight ancestors, then the pile prefix, then
        /// fracture descendants (only for a rock that just appeared), then its display name, and
        /// last its distance to a pile. For example, a newly appeared rock 2 m from a recorded pile
        /// passes because 4 ≤ 9.
        /// </summary>
        private bool IsFragment(GameObject mineRock, bool appeared)
        {
            if (IsTarget(mineRock.name)) return true;

            int depth = 0;
            for (Transform parent = mineRock.transform.parent; parent != null && depth < 8; depth++, parent = parent.parent)
            {
                if (IsTarget(parent.name)) return true;
            }

            if (mineRock.name.StartsWith(PilePrefix, StringComparison.Ordinal)) return true;
            if (appeared && HasFracDescendant(mineRock.transform)) return true;
            if (IsMuddyMineRock(mineRock)) return true;
            return appeared && NearLastPile(mineRock.transform.position);
        }

        /// <summary>
        /// True when the MineRock5 display name contains "mud" or "boue" in any case; no component
        /// or an empty name gives false.
        /// </summary>
        private static bool IsMuddyMineRock(GameObject mineRock)
        {
            string displayName = mineRock.GetComponent<MineRock5>()?.m_name;
            if (string.IsNullOrEmpty(displayName)) return false;
            return displayName.IndexOf("mud", StringComparison.OrdinalIgnoreCase) >= 0
                || displayName.IndexOf("boue", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Stops after 96 nodes other than the root, but the full array of subtree Transforms is
        /// still built first.
        /// </summary>
        private bool HasFracDescendant(Transform root)
        {
            int visited = 0;
            foreach (Transform node in root.GetComponentsInChildren<Transform>(true))
            {
                if (node == root) continue;
                if (IsTarget(node.name)) return true;
                if (++visited >= 96) break;
            }
            return false;
        }

        /// <summary>
        /// Checks last scan's pile positions and those already recorded in this scan.
        /// </summary>
        private bool NearLastPile(Vector3 position)
        {
            float toleranceSqr = SpawnTolerance * SpawnTolerance;
            foreach (Vector3 pile in pilePositions)
            {
                if ((position - pile).sqrMagnitude <= toleranceSqr) return true;
            }
            foreach (Vector3 pile in pilePositionsBuffer)
            {
                if ((position - pile).sqrMagnitude <= toleranceSqr) return true;
            }
            return false;
        }

        /// <summary>
        /// Destroyed items are collected first because a HashSet can't be modified while it is
        /// being enumerated.
        /// </summary>
        private void PurgeStale(HashSet<GameObject> set)
        {
            staleScratch.Clear();
            foreach (GameObject item in set)
            {
                if (item == null) staleScratch.Add(item);
            }
            foreach (GameObject item in staleScratch)
            {
                set.Remove(item);
            }
        }

        /// <summary>
        /// Lists at most five ancestors, nearest first.
        /// </summary>
        private static string DescribeLineage(Transform node)
        {
            List<string> names = new List<string>();
            for (Transform parent = node.parent; parent != null && names.Count < 5; parent = parent.parent)
            {
                names.Add(parent.name);
            }
            if (names.Count != 0) return string.Join(" > ", names);
            return "no parent";
        }

        /// <summary>
        /// The sphere radius is MaxDistance plus SpawnTolerance. The mask -1 covers all layers and
        /// trigger colliders are included. Each collider is mapped to its nearest MineRock5
        /// ancestor, inactive ones included, and deduplicated with a linear List.Contains.
        /// Destructibles are gathered only when OnlyChunks is off.
        /// </summary>
        private void CollectNearby(Vector3 origin, float maxSqr)
        {
            float radius = Mathf.Sqrt(maxSqr) + SpawnTolerance;
            int count = Physics.OverlapSphereNonAlloc(origin, radius, nearbyColliders, -1, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                Collider collider = nearbyColliders[i];
                if (collider == null) continue;

                MineRock5 mineRock = collider.GetComponentInParent<MineRock5>(true);
                if (mineRock != null)
                {
                    GameObject rockObject = mineRock.gameObject;
                    if (!mineRockList.Contains(rockObject))
                    {
                        mineRockList.Add(rockObject);
                        if (!scanList.Contains(rockObject)) scanList.Add(rockObject);
                    }
                }

                if (!config.OnlyChunks.Value)
                {
                    Destructible destructible = collider.GetComponentInParent<Destructible>(true);
                    if (destructible != null && !scanList.Contains(destructible.gameObject))
                        scanList.Add(destructible.gameObject);
                }
            }
        }

        /// <summary>
        /// The first time a root is seen, and only if debug is on or no target was found, it dumps
        /// the root, runs a census and, with debug on, the frac search; the warning is logged once
        /// per Reset. chunks still holds the previous scan's set here, so the second branch fires
        /// when targets exist now but none were published before, and forces a new census.
        /// </summary>
        private void ReportDiagnostics(GameObject firstRoot, int roots, int targets)
        {
            if (firstRoot == null) return;

            if (!hierarchyDumped && (config.DebugLog.Value || targets == 0))
            {
                hierarchyDumped = true;
                if (targets == 0 && roots > 0 && !loggedMissingChunks)
                {
                    loggedMissingChunks = true;
                    log.LogWarning(string.Format("Found {0} Muddy Scrap Pile(s) in range but no fracturable ", roots)
                        + "chunk (MineRock5) among them - dumping the hierarchy of " + firstRoot.name + ":");
                }
                DumpHierarchy(firstRoot);
                Census(false);
                if (config.DebugLog.Value) HuntFracs();
                return;
            }

            if (config.DebugLog.Value && chunks.Count == 0 && targets > 0)
            {
                DumpHierarchy(firstRoot);
                Census(true);
                HuntFracs();
            }
        }

        /// <summary>
        /// force bypasses the once-per-Reset flag. Counts every loaded Transform, inactive ones
        /// included, whose name starts with the prefix, and lists at most 30 target matches.
        /// </summary>
        private void Census(bool force)
        {
            if (censusDone && !force) return;
            censusDone = true;

            Transform[] all = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            nameCounts.Clear();
            List<string> targetLines = new List<string>();
            int total = 0;
            foreach (Transform node in all)
            {
                if (!node.name.StartsWith(PilePrefix, StringComparison.Ordinal)) continue;

                total++;
                int count;
                nameCounts.TryGetValue(node.name, out count);
                nameCounts[node.name] = count + 1;
                if (IsTarget(node.name) && targetLines.Count < 30)
                {
                    targetLines.Add(string.Format("  {0} parent={1} at {2} ", node.name, node.parent?.name, node.position)
                        + "(" + (node.gameObject.activeInHierarchy ? "active" : "inactive") + ")");
                }
            }

            if (total == 0)
            {
                log.LogInfo("Census: no object named mudpile* in the loaded scenes");
                return;
            }

            List<string> summary = new List<string>(nameCounts.Count);
            foreach (KeyValuePair<string, int> entry in nameCounts)
            {
                summary.Add(string.Format("{0} x{1}", entry.Key, entry.Value));
            }
            log.LogInfo(string.Format("Census: {0} object(s) named mudpile* in the loaded scenes - ", total) + string.Join(", ", summary));
            foreach (string line in targetLines)
            {
                log.LogInfo(line);
            }
            if (targetLines.Count == 0)
            {
                log.LogInfo("Census: no '" + string.Join("' or '", TargetNames) + "' object anywhere in the loaded scenes");
            }
        }

        /// <summary>
        /// Runs once per Reset. Logs every loaded Transform whose name contains "frac" in any case,
        /// with no cap on how many lines are written.
        /// </summary>
        private void HuntFracs()
        {
            if (fracHunted) return;
            fracHunted = true;

            Transform[] all = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            int found = 0;
            foreach (Transform node in all)
            {
                if (node.name.IndexOf("frac", StringComparison.OrdinalIgnoreCase) < 0) continue;

                found++;
                log.LogInfo(string.Format("Frac hunt: {0} at {1} parent={2} ", node.name, node.position, node.parent?.name)
                    + "(" + (node.gameObject.activeInHierarchy ? "active" : "inactive") + ") " + DescribeComponents(node));
            }
            if (found == 0)
            {
                log.LogInfo("Frac hunt: no object with 'frac' in its name in the loaded scenes");
            }
        }

        /// <summary>
        /// Indents two spaces per level below the root, found by walking up the parents; "+" marks
        /// active objects and "-" inactive ones.
        /// </summary>
        private void DumpHierarchy(GameObject root)
        {
            log.LogInfo(string.Format("Hierarchy of {0} at {1}:", root.name, root.transform.position));
            foreach (Transform node in root.GetComponentsInChildren<Transform>(true))
            {
                int depth = 0;
                for (Transform current = node; current != null && current != root.transform; current = current.parent)
                {
                    depth++;
                }
                string state = node.gameObject.activeInHierarchy ? "+" : "-";
                log.LogInfo("  " + new string(' ', depth * 2) + "[" + state + "] " + node.name + " (" + DescribeComponents(node) + ")");
            }
        }

        /// <summary>
        /// A null entry is shown as a missing script. After twelve names it appends "..." and
        /// stops.
        /// </summary>
        private static string DescribeComponents(Transform node)
        {
            Component[] components = node.GetComponents<Component>();
            List<string> names = new List<string>(components.Length);
            foreach (Component component in components)
            {
                if (names.Count >= 12)
                {
                    names.Add("...");
                    break;
                }
                names.Add(component == null ? "<missing script>" : component.GetType().Name);
            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// Tallies names, counting destroyed entries as "&lt;destroyed&gt;". Distances are measured
        /// from the world origin when there is no local player.
        /// </summary>
        private void LogScan(HashSet<GameObject> current, int rootsInRange)
        {
            nameCounts.Clear();
            foreach (GameObject item in current)
            {
                string name = item == null ? "<destroyed>" : item.name;
                int count;
                nameCounts.TryGetValue(name, out count);
                nameCounts[name] = count + 1;
            }

            List<string> summary = new List<string>(nameCounts.Count);
            foreach (KeyValuePair<string, int> entry in nameCounts)
            {
                summary.Add(string.Format("{0} x{1}", entry.Key, entry.Value));
            }

            Player player = Player.m_localPlayer;
            Vector3 playerPosition = player != null ? player.transform.position : Vector3.zero;
            foreach (GameObject item in current)
            {
                if (item == null) continue;
                log.LogInfo(string.Format("  {0} at {1} ", item.name, item.transform.position)
                    + string.Format("({0:0.0} m, ", Vector3.Distance(playerPosition, item.transform.position))
                    + (item.activeInHierarchy ? "active" : "inactive") + ")");
            }

            log.LogInfo(string.Format("Scan: {0} object(s) highlighted from {1} pile(s) - ", current.Count, rootsInRange)
                + string.Join(", ", summary));
        }
    }
}
