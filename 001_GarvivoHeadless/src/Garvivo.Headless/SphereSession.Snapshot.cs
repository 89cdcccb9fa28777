using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Garvivo.Concepts;
using Garvivo.Processing;

namespace Garvivo.Headless
{
    internal sealed partial class SphereSession
    {
        /// <summary>
        /// Linearise gep's BFS output into a geometric path walk: pick the best start (a degree-1
        /// endpoint if there is one, else group seed order), then greedily extend along unused
        /// neighbours. The result places consecutive chain Thorts adjacent (gap apart), which
        /// gep's BFS order does not guarantee for mixed topologies.
        /// </summary>
        private static List<System.Guid> OrderPath(List<System.Guid> comp, Dictionary<System.Guid, HashSet<System.Guid>> adj, Dictionary<System.Guid, int> deg)
        {
            // An empty GUID from FirstOrDefault means no degree-1 node, so the walk starts from
            // comp's first entry. comp must be non-empty, and every id needs entries in deg and
            // adj, or the indexers throw.
            var start = comp.FirstOrDefault(g => deg[g] == 1);
            if (start == System.Guid.Empty) start = comp[0];
            var order = new List<System.Guid>();
            var seen = new HashSet<System.Guid>();
            var cur = start;
            // The greedy walk stops at the first dead end. Anything it never reached is appended
            // in comp order, so every id is still placed once.
            while (cur != System.Guid.Empty && !seen.Contains(cur))
            {
                order.Add(cur);
                seen.Add(cur);
                cur = adj[cur].FirstOrDefault(nb => !seen.Contains(nb));
            }
            foreach (var g in comp)
                if (!seen.Contains(g)) order.Add(g);
            return order;
        }

        /// <summary>
        /// Geometric linear layout for chains/cycles/low-branch. gep's BFS order isn't position
        /// order for mixed topologies (e.g. a path Y–W–Z–E with a detour E–U–X), so we walk the path
        /// from an endpoint, always taking the next unvisited graph-neighbour, then map the sequence
        /// onto a snake path: straight runs along x, ends turn 90°. Straight alignments may make
        /// same-y Thorts look adjacent even when only a few apart.
        /// </summary>
        private static void LayoutChain(List<System.Guid> comp, Dictionary<System.Guid, HashSet<System.Guid>> adj,
            Dictionary<System.Guid, int> deg, float gap, Dictionary<System.Guid, Vector2> pts)
        {
            var order = OrderPath(comp, adj, deg);
            int n = order.Count;
            // Thorts per row so no row is wider than a 90° quarter-circumference can span at the
            // chosen gap.
            int perRow = System.Math.Max(2, (int)System.Math.Floor((double)(1.57f / System.Math.Max(0.05f, gap))) + 1);
            if (n <= perRow)
            {
                for (int i = 0; i < n; i++)
                    pts[order[i]] = new Vector2((i - (n - 1) / 2f) * gap, 0f);
                return;
            }
            int rows = (int)System.Math.Ceiling((double)n / perRow);
            // Rows are rebalanced after the count is fixed: 9 Thorts at 4 per row become 3 rows of
            // 3, not 4+4+1.
            perRow = (int)System.Math.Ceiling(n / (double)rows);
            for (int i = 0; i < n; i++)
            {
                int row = i / perRow;
                int col = i % perRow;
                // Odd rows run backwards so the sequence snakes and consecutive Thorts stay one
                // gap apart at row ends.
                if (row % 2 == 1) col = perRow - 1 - col;
                pts[order[i]] = new Vector2((col - (perRow - 1) / 2f) * gap, (row - (rows - 1) / 2f) * gap);
            }
        }

        /// <summary>
        /// Radial star around the highest-degree hub: hub at the centre, the rest at radius gap,
        /// angularly spread evenly around it.
        /// </summary>
        private static void LayoutStar(List<System.Guid> comp, Dictionary<System.Guid, int> deg,
            float gap, Dictionary<System.Guid, Vector2> pts)
        {
            // On tied degrees the first such id in comp is the hub, since OrderByDescending keeps
            // input order.
            var hub = comp.OrderByDescending(g => deg[g]).First();
            pts[hub] = Vector2.Zero;
            var leaves = comp.Where(g => g != hub).ToList();
            for (int i = 0; i < leaves.Count; i++)
            {
                // Max(1, …) guards a single-id component with no leaves.
                double theta = 2 * System.Math.PI * i / System.Math.Max(1, leaves.Count);
                pts[leaves[i]] = new Vector2((float)(System.Math.Cos(theta) * gap),
                                             (float)(System.Math.Sin(theta) * gap));
            }
        }

        /// <summary>
        /// Geometric cycle layout (matches gep's cycle logic): walk the ring once to get radial
        /// order, then place Thorts evenly on a circle so adjacent ring Thorts sit 'gap' apart.
        /// </summary>
        private static void LayoutCycle(List<System.Guid> comp, Dictionary<System.Guid, HashSet<System.Guid>> adj,
            float gap, Dictionary<System.Guid, Vector2> pts)
        {
            // Walk the ring to get a consistent cyclic ORDER, then place Thorts evenly on a circle
            // so adjacent ring Thorts are exactly 'gap' apart (straight chord == gap). A radius of
            // gap/(2·sin(π/n)) satisfies this for n ≥ 3; the radius never goes below gap.
            var order = new List<System.Guid>();
            var seen = new HashSet<System.Guid>();
            var cur = comp[0];
            var prev = System.Guid.Empty;
            while (cur != System.Guid.Empty && !seen.Contains(cur))
            {
                order.Add(cur);
                seen.Add(cur);
                // Excluding prev keeps the walk from stepping straight back along the edge it just
                // used.
                var next = adj[cur].FirstOrDefault(nb => nb != prev && !seen.Contains(nb));
                prev = cur;
                cur = next;
            }
            foreach (var g in comp)
                if (!seen.Contains(g)) order.Add(g);

            int n = order.Count;
            // For n = 12, sin(π/12) ≈ 0.259 gives r ≈ 1.93 × gap. Small rings are held at a radius
            // of gap.
            float r = System.Math.Max(gap, gap / (2f * (float)System.Math.Sin(System.Math.PI / System.Math.Max(3, n))));
            for (int i = 0; i < n; i++)
            {
                double theta = 2 * System.Math.PI * i / n;
                pts[order[i]] = new Vector2((float)(System.Math.Cos(theta) * r),
                                            (float)(System.Math.Sin(theta) * r));
            }
        }

        /// <summary>
        /// Radial tree layout: BFS from the highest-degree trunk, then place each subtree inside
        /// its own angular sector, children ring'd outward at 'gap' per ring.
        /// </summary>
        private static void LayoutTree(List<System.Guid> comp, Dictionary<System.Guid, HashSet<System.Guid>> adj,
            Dictionary<System.Guid, int> deg, float gap, Dictionary<System.Guid, Vector2> pts)
        {
            var trunk = comp.OrderByDescending(g => deg[g]).First();
            var parent = new Dictionary<System.Guid, System.Guid>();
            // Every comp id must be reachable from the trunk through adj. An unreached id has no
            // sector and the lookup below throws.
            var children = comp.ToDictionary(g => g, _ => new List<System.Guid>());
            var visited = new HashSet<System.Guid> { trunk };
            var q = new Queue<System.Guid>();
            q.Enqueue(trunk);
            var bfs = new List<System.Guid>();
            while (q.Count > 0)
            {
                var c = q.Dequeue();
                bfs.Add(c);
                foreach (var nb in adj[c])
                    if (!visited.Contains(nb)) { visited.Add(nb); parent[nb] = c; children[c].Add(nb); q.Enqueue(nb); }
            }
            // Leaf counts bottom-up, so each subtree owns a sector proportional to its size and
            // crowded sub-bushes spill into their own directions instead of stacking on one side.
            var leaf = comp.ToDictionary(g => g, _ => 1);
            // Reverse BFS order finishes every child before its parent, so the sums are complete.
            // A node without children counts as one leaf.
            for (int i = bfs.Count - 1; i >= 0; i--)
            {
                var c = bfs[i];
                if (children[c].Count > 0)
                    leaf[c] = children[c].Sum(ch => leaf[ch]);
            }
            var depth = new Dictionary<System.Guid, int> { [trunk] = 0 };
            foreach (var c in bfs)
                if (parent.TryGetValue(c, out var pr)) depth[c] = depth[pr] + 1;
            var aLo = new Dictionary<System.Guid, double> { [trunk] = 0 };
            var aHi = new Dictionary<System.Guid, double> { [trunk] = 2 * System.Math.PI };
            foreach (var c in bfs)
            {
                double span = aHi[c] - aLo[c];
                int total = System.Math.Max(1, leaf[c]);
                double cursor = aLo[c];
                foreach (var ch in children[c])
                {
                    // Example: trunk children A (2 leaves) and B (1 leaf) split the full circle
                    // 2/3 and 1/3.
                    double share = (double)leaf[ch] / total;
                    aLo[ch] = cursor;
                    aHi[ch] = cursor + span * share;
                    cursor = aHi[ch];
                }
            }
            foreach (var g in comp)
            {
                // Each id sits at the middle of its sector, depth × gap from the centre, so the
                // trunk stays at the origin.
                double theta = (aLo[g] + aHi[g]) / 2;
                float r = depth.TryGetValue(g, out var d) ? d * gap : 0f;
                pts[g] = new Vector2((float)(System.Math.Cos(theta) * r),
                                     (float)(System.Math.Sin(theta) * r));
            }
        }

        /// <summary>
        /// Radial spread for a circle-dominant residual, matching gep's adaptive-grid rule:
        /// adjacent Thorts sit 'gap' apart along the ring and the centre is mostly empty.
        /// </summary>
        private static void LayoutCircle(List<System.Guid> comp, float gap, Dictionary<System.Guid, Vector2> pts)
        {
            int n = comp.Count;
            // Same radius rule as LayoutCycle, but ids keep comp order with no ring walk.
            float r = System.Math.Max(gap, gap / (2f * (float)System.Math.Sin(System.Math.PI / System.Math.Max(3, n))));
            for (int i = 0; i < n; i++)
            {
                double theta = 2 * System.Math.PI * i / n;
                pts[comp[i]] = new Vector2((float)(System.Math.Cos(theta) * r),
                                           (float)(System.Math.Sin(theta) * r));
            }
        }

        /// <summary>
        /// Mirrors gep's CircularLayoutUtility.ArrangeOnGrid tiling: it tiles by the pixel gap
        /// between icons (hexLatticeOffset), order = degree-sorted BFS, PathSteps define adjacency.
        /// Our model takes hex-LATTICE indices (pixel = hi × gap) instead of pixels.
        /// </summary>
        private void OrderThortsInGroup(System.Guid groupId, System.Guid arrId)
        {
            // PathStep-driven BFS tiling — mirrors CircularLayoutUtility.ArrangeOnGrid.
            var group = CurrentArrangement.Groups.FirstOrDefault(x => x.Guid == groupId);
            if (group == null) return;
            var thorts = group.Thorts.ToList();
            int n = thorts.Count;
            if (n == 0) return;
            if (n == 1) { thorts[0].Meltetix.SetLocation(arrId, Vector2.Zero, false); return; }
            var ids = new HashSet<System.Guid>(thorts.Select(t => t.Guid));
            var tadj = thorts.ToDictionary(t => t.Guid, _ => new HashSet<System.Guid>());
            foreach (var ps in CurrentArrangement.PathSteps)
                if (ps.BeginGuid != ps.GotoGuid && ids.Contains(ps.BeginGuid) && ids.Contains(ps.GotoGuid))
                { tadj[ps.BeginGuid].Add(ps.GotoGuid); tadj[ps.GotoGuid].Add(ps.BeginGuid); }
            List<MeltetixArrangementData> netOrder;
            // With no in-group links the group's existing order is kept.
            if (!tadj.Values.Any(s => s.Count > 0)) netOrder = thorts;
            else
            {
                netOrder = new List<MeltetixArrangementData>();
                var visited = new HashSet<System.Guid>();
                // Each unvisited id in degree order seeds its own BFS, so disconnected parts all
                // appear. Neighbours queue in degree order too.
                foreach (var id in thorts.Select(t => t.Guid).OrderByDescending(i => tadj[i].Count))
                {
                    if (visited.Contains(id)) continue;
                    var q = new Queue<System.Guid>(); q.Enqueue(id); visited.Add(id);
                    while (q.Count > 0) { var c = q.Dequeue(); netOrder.Add(thorts.First(t => t.Guid == c));
                        foreach (var nb in tadj[c].OrderByDescending(x => tadj[x].Count))
                            if (!visited.Contains(nb)) { visited.Add(nb); q.Enqueue(nb); } }
                }
            }
            // Index i maps to hex cell i, so the best-connected Thort takes the centre cell.
            for (int i = 0; i < netOrder.Count; i++) netOrder[i].Meltetix.SetLocation(arrId, HexLatticeOffset(i), false);
        }

        /// <summary>Resolve a group guid (possibly null for storage thorts) to its MeltetixGroup.</summary>
        private MeltetixGroup ResolveGroup(System.Guid? groupId)
        {
            if (!groupId.HasValue) return null;
            return CurrentArrangement.Groups.FirstOrDefault(g => g.Guid == groupId.Value);
        }

        /// <summary>Location in the current arrangement, or null when absent.</summary>
        private object MeltetixLocation(Meltetix t)
        {
            try
            {
                if (t.ArrangementData == null) return null;
                // A null Meltetix location means it has no data for the current arrangement. Any
                // exception also gives null.
                if (!t.ArrangementData.TryGetValue(CurrentArrangementId, out var d) || d == null) return null;
                return new { x = d.Location.X, y = d.Location.Y };
            }
            catch { return null; }
        }

        /// <summary>
        /// Full world snapshot in the SAME DTO vocabulary sphere.js builds from the host enums, so
        /// the shared web renderer (contentScript.js -> page.js) can consume it unchanged. Mirrors
        /// host's CommandDispatcher.HandleWorldSnapshot + LimiterMain.CompressData 'sphere.world'.
        /// </summary>
        public object Snapshot()
        {
            // storage thorts have no location in ANY arrangement — host still renders them
            // (canvas code treats missing location as 'storage'), so keep them.
            var meltetixGroup = new Dictionary<System.Guid, System.Guid>();
            // Only the current arrangement's groups are indexed. A Meltetix outside them gets a
            // null groupId.
            foreach (var g in CurrentArrangement.Groups)
                foreach (var td in g.Thorts)
                    meltetixGroup[td.Guid] = g.Guid;

            // The first category set is treated as primary. The other sets' selections go out
            // under otherCategories, keyed by set GUID string.
            var catSet = (Thoughts.CategorySets != null && Thoughts.CategorySets.Count > 0) ? Thoughts.CategorySets[0] : null;
            var otherSets = (Thoughts.CategorySets ?? new List<CategorySet>()).Skip(1).Select(cs => cs.Guid).ToList();

            var thorts = Thoughts.Thorts.Select(t =>
                // BinaryField is the public-ish bridge onto internal Name/Notes/Guid(Serializable…).
                // Notes keyed by ARRANGEMENT (host keeps Notes per-arrangement: Notes[arrGuid]).
                (object)new
                {
                    // Notes are indexed first by the primary set's GUID, then by the arrangement.
                    // hasNotes only tests that the key exists, so a stored null note still counts.
                    id = t.Guid.ToString(),
                    text = t.Text,
                    link = t.Link,
                    pictureId = t.MeltetixPictureId,
                    notes = (object)((t.Notes != null && catSet != null && t.Notes.ContainsKey(catSet.Guid) &&
                                      CurrentArrangementId != System.Guid.Empty &&
                                      t.Notes[catSet.Guid].ContainsKey(CurrentArrangementId))
                                        ? t.Notes[catSet.Guid][CurrentArrangementId] : null),
                    categoryId = MeltetixCategoryId(t, catSet?.Guid),
                    otherCategories = otherSets.Count == 0 ? null : otherSets.ToDictionary(s => s.ToString(), s => MeltetixCategoryId(t, s)),
                    location = MeltetixLocation(t),
                    hasNotes = (t.Notes != null && catSet != null && t.Notes.ContainsKey(catSet.Guid) &&
                                CurrentArrangementId != System.Guid.Empty &&
                                t.Notes[catSet.Guid].ContainsKey(CurrentArrangementId)),
                    groupId = (meltetixGroup.TryGetValue(t.Guid, out var gid) ? (System.Guid?)gid : null)
                }).ToList();

            // category data (host: CategorySet -> guid/name/defaultGuid + [guid,name,hex,rgb]).
            var cat = catSet == null ? null : new
            {
                id = catSet.Guid.ToString(),
                defaultId = catSet.DefaultCategory.ToString(),
                categories = catSet.Categories.Select(c => new
                {
                    id = c.Guid.ToString(),
                    name = c.Name,
                    colorName = ColourName(c.Color.R, c.Color.G, c.Color.B),
                    rgb = new { r = (int)c.Color.R, g = (int)c.Color.G, b = (int)c.Color.B }
                }).ToList()
            };
            var sets = (Thoughts.CategorySets ?? new List<CategorySet>()).Select(cs => new
            {
                id = cs.Guid.ToString(),
                name = cs.Name,
                primary = cs == catSet,
                defaultId = cs.DefaultCategory.ToString(),
                categories = cs.Categories.Select(c => new
                {
                    id = c.Guid.ToString(),
                    name = c.Name,
                    colorName = ColourName(c.Color.R, c.Color.G, c.Color.B),
                    rgb = new { r = (int)c.Color.R, g = (int)c.Color.G, b = (int)c.Color.B }
                }).ToList()
            }).ToList();

            var groups = CurrentArrangement.Groups.Select(g => new
            {
                id = g.Guid.ToString(),
                name = g.Text,
                location = new { x = g.Location.X, y = g.Location.Y, z = g.Location.Z },
                categoryId = GroupCategoryId(g, catSet?.Guid),
                colour = g.Color,            // the group's (back) colour, from its category
                background = g.Color,
                meltetixIds = g.Thorts.Select(t => t.Guid.ToString()).ToList()
            }).ToList();

            // Anonymous types compare by value, so Distinct merges steps with the same endpoints
            // and relationship name. Reversed pairs stay separate.
            var paths = CurrentArrangement.PathSteps.Select(ps => new
            {
                from = ps.BeginGuid.ToString(),
                to = ps.GotoGuid.ToString(),
                relationship = Thoughts.PathTypes.FirstOrDefault(p => p.Guid == ps.PathTypeGuid)?.Name
            }).Distinct().ToList();

            var pathTypes = Thoughts.PathTypes.Select(p => new
            {
                id = p.Guid.ToString(), name = p.Name,
                rgb = new { r = (int)p.Color.R, g = (int)p.Color.G, b = (int)p.Color.B }
            }).ToList();

            var linkLocations = (Thoughts.LinkLocations ?? new List<LinkLocation>()).FindAll(o => !o.IsNetworkDirection).ConvertAll(o =>
            {
                var md = string.IsNullOrEmpty(o.Id) ? null : MetadataManager.Get(o.Id);
                return (object)new { id = o.Id, name = md?.Name, cloudSynced = md?.CloudSynced, hasMetadata = md != null };
            });

            var curArrId = CurrentArrangementId;
            // Arrangements missing from ArrangementOrder get index −1 and sort first.
            var arrangements = Thoughts.Arrangements.OrderBy(a => Thoughts.ArrangementOrder.IndexOf(a.Key)).Select(a => new
            {
                id = a.Key.ToString(),
                name = a.Value.Name,
                current = a.Key == curArrId,
                pins = (a.Value.Pins ?? new List<System.Guid>()).Select(p => new
                {
                    id = p.ToString(),
                    name = Thoughts.Thorts.Find(t => t.Guid == p) != null ? Thoughts.Thorts.Find(t => t.Guid == p).Text : null
                }).ToList()
            }).ToList();

            // GetTripsList matters on cloud refetch: trips sync only at login, and the user may have
            // edited them from another device, so the web must see trips changes on reloadMenus.
            var trips = new List<object>();
            // Any failure leaves whatever trips were gathered before it and does not stop the
            // snapshot.
            try
            {
                foreach (var t in MetadataManager.GetTripsList())
                {
                    // SerializableTrip.TripSteps has no Participants property (unlike the badge
                    // ListTrip) — compare each step's SphereId against this session's sphere.
                    bool inThisSphere = t.TripSteps.Count == 0;
                    if (!inThisSphere)
                        foreach (var step in t.TripSteps)
                            if (step.SphereId == _sphereId) { inThisSphere = true; break; }
                    if (!inThisSphere) continue;
                    trips.Add(new
                    {
                        id = t.Guid.ToString(), name = t.Name, isPublic = t.Public,
                        steps = t.TripSteps.ConvertAll(s => (object)new { name = s.Name, description = (s.Description ?? "").Length > 100 ? s.Description.Substring(0, 100) + "..." : s.Description })
                    });
                }
            }
            catch { }

            // share state (mirrors host LimiterMain.CompressData 'sphere.world' share block).
            object share = null;
            if (IsCloud)
            {
                var l = Loaded;
                long cloudId = 0;
                bool canEdit = false;
                bool shareAvailable = false;
                // A metadata lookup failure leaves the three defaults, so the sphere is reported
                // as not on the cloud.
                try
                {
                    var internalMd = MetadataManager.GetInternal(_sphereId);
                    if (internalMd != null) { shareAvailable = true; cloudId = internalMd.CloudId; canEdit = internalMd.CanEdit; }
                }
                catch { }

                // Delay-start / blocked-by snapshot lock state, read from the private cloud editing state.
                bool cesNull = true;
                object cDelayStart = null, cBlocked = null, cEditingId = null, cWant = null;
                // Reflection failures put the error text into cEditingId instead of throwing.
                // Fields not found stay null.
                try
                {
                    var cesField = typeof(LoadedSphere).GetField("_cloudEditingState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    var ces = cesField != null ? cesField.GetValue(l) : null;
                    cesNull = (ces == null);
                    if (ces != null)
                    {
                        var ct = ces.GetType();
                        // Tries a non-public field first, then a property of any visibility, and
                        // gives null when neither exists.
                        System.Func<string, object> rf = n =>
                        {
                            var f = ct.GetField(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            if (f != null) return f.GetValue(ces);
                            var p = ct.GetProperty(n, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            return p?.GetValue(ces);
                        };
                        cDelayStart = rf("_delayStart");
                        cBlocked = rf("Blocked");
                        cEditingId = rf("EditingId");
                        cWant = rf("_wantToBeMainEditor");
                    }
                }
                catch (System.Exception reflErr) { cEditingId = "reflect-err:" + reflErr.Message; }

                // Several values here may be error strings instead of their normal type, which is
                // why the helpers return object.
                share = new {
                    isShared = l.IsShared,            // a live shared SNAPSHOT exists
                    isMain = l.MainEditor,            // we hold it (normal edit mode for snapshots)
                    isCollaborationShare = l.CollaborationSphere,
                    users = l.Users?.Skip(2).Select(u => u.UserEmail).ToList(),  // who we are collaborating with right now (Users: default, us, others)
                    shareEditingMain = l.WantToBeMainEditor,   // bridge's desired main-editor role — NOT 'locked'
                    isStartingEditing = l.StartingEditing,     // true while start-sharing-for-edit is in flight
                    isOwnSnapshot = ReferenceEquals(l, _initialLoaded),  // false once start-sharing switched objects (host FindLoadedSphereByMetadata guard)
                    shareAvailable = shareAvailable,  // sphere is on the cloud at all (gates the toggle)
                    cloudId = cloudId,
                    canEdit = canEdit,                // editor vs viewer
                    tripsSync = SafeTripsSync(),
                    // Snapshot-lock telemetry (delay-start / blocked-by):
                    cesNull = cesNull,
                    cDelayStart = cDelayStart,
                    cBlocked = cBlocked,
                    cEditingId = cEditingId?.ToString(),
                    cWant = cWant,
                    localOnly = l.LocalOnly,
                    requestingShare = l.RequestingCollaboration,
                    hasOfflineContent = HasOfflineContentReflect(l),
                    sphereShareOverlay = SafeLinkAddOverlay(l)
                };
            }

            // share stays null for non-cloud sessions.
            return new
            {
                sphereId = _sphereId,
                arrangementId = CurrentArrangementId.ToString(),
                radius = CurrentArrangement.Radius,
                isMultiplayer = IsCloud && Loaded.IsShared,   // web uses for camera-follow decisions
                isReadOnly = IsReadOnly,   // everything still renders; the web shows a locked banner
                share = share,
                arrangements = arrangements,
                journeys = trips,
                categorySet = cat,
                categorySets = sets,
                pathTypes = pathTypes,
                linkLocations = linkLocations,
                thorts = thorts,
                groups = groups,
                paths = paths,
                pathCrossings = CrossingCount()
            };
        }

        /// <summary>Reads the non-public HasOfflineContent flag, or the error text when that fails.</summary>
        private static object HasOfflineContentReflect(LoadedSphere l)
        {
            try
            {
                // Null when the property does not exist. Any failure turns into an "err:" string.
                return typeof(LoadedSphere).GetProperty("HasOfflineContent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(l);
            }
            catch (System.Exception ex) { return "err:" + ex.Message; }
        }

        /// <summary>Whether the signed-in user may sync trips, or the error text when that fails.</summary>
        private static object SafeTripsSync()
        {
            try
            {
                // False when no user is signed in.
                return MetadataManager.UserInfo != null && MetadataManager.UserInfo.AllowedTripsSync;
            }
            catch (System.Exception ex) { return "err:" + ex.Message; }
        }

        /// <summary>Whether the sphere has a link-add overlay, or the error text when that fails.</summary>
        private static object SafeLinkAddOverlay(LoadedSphere l)
        {
            try
            {
                // Any exception, including missing metadata, becomes an "err:" string rather than
                // false.
                return MetadataManager.LinkAddOverlay.ContainsKey(l.Metadata.Id);
            }
            catch (System.Exception ex) { return "err:" + ex.Message; }
        }
    }
}
