/*
 * Lets the player take the park's rest spots and run a few poses of their own. Raycast finds what
 * the camera aims at near the player: a stock SimpleInteraction slot, or a sofa whose seats
 * BuildFurn measures from its meshes. SitDown then swaps the animator's controller, saves the
 * player's transform, movement and camera, marks the seat and hands every frame to HoldPose.
 * HoldPose steps through phase 1 (the enter clip), phase 2 (the held pose) and phase 3 (the exit
 * clip) until StandUp restores everything and frees the seat. LearnFromGuests records each kind's
 * clip and offset from seated guests, and body offsets at clip starts and ends are stored once per
 * clip so that one clip hands over to the next without a jump. DiveStart/DiveTick/DiveEnd fly the
 * player off a diving board, and the C menu picks sitting styles, free poses, meditation and
 * standing up; all of this shares one set of static fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.InputSystem;
using Il2CppType = Il2CppInterop.Runtime.Il2CppType;

namespace WaterparkSeats
{
    /// <summary>
    /// Relax!: lets the player use the waterpark's resting and bathing spots the way guests do:
    /// benches, loungers, hot tubs, saunas, showers, the staff rests, the diving board and plain
    /// sofas. The player's animator plays the guests' own clips; the pose each spot uses is
    /// learned from guests sitting there. Pressing C opens a radial menu for sitting styles,
    /// free poses, meditation and standing up.
    /// </summary>
    internal static partial class Relax
    {
        /// <summary>
        /// Save creates this folder before it writes, and Load reads the file only if it exists.
        /// </summary>
        private static string LearnedFile => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "WaterparkSeats", "learned.txt");
        /// <summary>
        /// When true, prompts and menu labels use the Russian texts instead of the English ones.
        /// </summary>
        private static bool _ru;

        /// <summary>
        /// One sort of spot, matched by KindOf against the exact IL2CPP type name of a
        /// SimpleInteraction.
        /// </summary>
        private sealed class Kind
        {
            public string Type;
            public string PromptRu;
            public string PromptEn;
            public string DefaultClip;
            /// <summary>
            /// Sitting styles. When set, SitDown picks one at random and it takes the place of the
            /// learned or default clip.
            /// </summary>
            public string[] Styles;
            /// <summary>
            /// A lower value wins in Raycast when slots of several kinds are in reach, and slots of
            /// equal priority are then compared by distance. Every entry of Kinds keeps the default
            /// 0.
            /// </summary>
            public int Priority;
            /// <summary>
            /// SitDown and StandUp both force the player's wetness to 1 for these kinds.
            /// </summary>
            public bool Wet;
            public bool Sit;
            public string EnterClip;
            public string ExitClip;
            /// <summary>
            /// Puts the player back where they stood before sitting, even after the exit clip has
            /// finished.
            /// </summary>
            public bool BackToStart;
            /// <summary>
            /// In Raycast, slots of a dive kind are accepted at any distance from the hit point,
            /// and LearnFromGuests never learns from them.
            /// </summary>
            public bool Dive;
        }

        /// <summary>
        /// A pose learned for one Kind.Type. Pos and Rot are the guest's root relative to the
        /// spot's visual rotation, so one entry fits every spot of that kind whatever way it faces.
        /// </summary>
        private sealed class Learned
        {
            public string Clip;
            public Vector3 Pos;
            public Quaternion Rot = Quaternion.identity;
            /// <summary>
            /// Learning for a kind goes on until this reaches 20. Entries read from the file start
            /// at 1, so guests still refine them.
            /// </summary>
            public int Samples;
        }

        /// <summary>
        /// One entry of the C menu. Run gets the player after the menu has closed, and Current
        /// tints the sitting style that is playing now.
        /// </summary>
        private sealed class MenuItem
        {
            public string Ru;
            public string En;
            public bool Current;
            public Action<PlayerCharacter> Run;
        }

        /// <summary>
        /// The enter and exit clips shared by every sitting kind.
        /// </summary>
        private const string SitEnter = "Customer_Sit_Chair_Enter_Front";
        private const string SitExit = "Customer_Sit_Chair_Exit_Front";

        /// <summary>
        /// Both entries also appear in SitChoices, so the menu can mark the random pick as current
        /// by its clip name.
        /// </summary>
        private static readonly string[] SitStyles = { "Customer_Sit_Chair_Idle_LeanBack", "Customer_Sit_Chair_Idle_CrossLegs" };

        /// <summary>
        /// Each Type appears once, so KindOf always takes the only match. Kinds with an EnterClip
        /// go through phase 1 and kinds with an ExitClip through phase 3; the others start straight
        /// in the pose and stand up at once.
        /// </summary>
        private static readonly Kind[] Kinds =
        {
            new Kind { Type = "BenchInteraction", PromptRu = "Сесть", PromptEn = "Sit", DefaultClip = "Customer_Sit_Chair_Idle",
                Styles = SitStyles, Sit = true, EnterClip = SitEnter, ExitClip = SitExit },
            new Kind { Type = "BenchIdleInteraction", PromptRu = "Сесть", PromptEn = "Sit", DefaultClip = "Customer_Sit_Chair_Idle",
                Styles = SitStyles, Sit = true, EnterClip = SitEnter, ExitClip = SitExit },
            new Kind { Type = "LoungerInteraction", PromptRu = "Лечь", PromptEn = "Lie down", DefaultClip = "interactions_laydown",
                ExitClip = "interactions_laydown_exit" },
            new Kind { Type = "HotTubInteraction", PromptRu = "Сесть в джакузи", PromptEn = "Get in", DefaultClip = "Customer_Sit_Chair_Idle",
                Sit = true, EnterClip = SitEnter, ExitClip = SitExit, BackToStart = true },
            new Kind { Type = "SaunaInteraction", PromptRu = "Сесть", PromptEn = "Sit", DefaultClip = "Customer_Sit_Chair_Idle",
                Sit = true, EnterClip = SitEnter, ExitClip = SitExit },
            new Kind { Type = "ShowerInteraction", PromptRu = "Принять душ", PromptEn = "Take a shower", DefaultClip = "Showering", Wet = true },
            new Kind { Type = "StaffRestInteraction", PromptRu = "Сесть", PromptEn = "Sit", DefaultClip = "Customer_Sit_Chair_Idle",
                Styles = SitStyles, Sit = true, EnterClip = SitEnter, ExitClip = SitExit },
            new Kind { Type = "DivingInteraction", PromptRu = "Прыгнуть", PromptEn = "Dive", DefaultClip = "dive1_start", Dive = true },
        };

        /// <summary>
        /// Keyed by Kind.Type. Filled by Load and LearnFromGuests and written out by Save.
        /// </summary>
        private static readonly Dictionary<string, Learned> LearnedByType = new Dictionary<string, Learned>();
        /// <summary>
        /// Clip name to clip, collected from guest animator controllers. The first clip seen under
        /// a name wins until it is destroyed.
        /// </summary>
        private static readonly Dictionary<string, AnimationClip> Clips = new Dictionary<string, AnimationClip>();
        private static float _nextCache;
        /// <summary>
        /// Rebuilt by RefreshSpots. It holds only interactions that KindOf accepts, and it is the
        /// list CandidatesByBounds and LearnFromGuests walk.
        /// </summary>
        private static readonly List<SimpleInteraction> Spots = new List<SimpleInteraction>();
        private static float _nextLearn;
        private static bool _loaded;

        // aiming and prompts
        private static SimpleInteraction _aimSi;
        private static OutlineController _aimOutline;
        /// <summary>
        /// -1 while nothing is aimed at. Otherwise it is the slot index, or for a sofa the index
        /// into Furn.Local.
        /// </summary>
        private static int _aimSeat = -1;
        /// <summary>
        /// Tracks whether a non-empty prompt is up, so ClearAim sends an empty one only when there
        /// is text to remove.
        /// </summary>
        private static bool _promptShown;
        private static bool _lastInteract;
        private static float _cooldownUntil;

        // ---------- finding the spot ----------

        private sealed class Furn
        {
            public Transform Root;
            public Vector3[] Local;    // seat positions, in the furniture's own space
            /// <summary>
            /// One flag per entry of Local. Only SitDown sets it, and ReleaseSpot clears it.
            /// </summary>
            public bool[] Taken;
            public Vector3 Front;      // the direction a seated body faces, local
            public OutlineController Outline;
            /// <summary>
            /// With Free set, SpotPose uses WorldPos and WorldFwd and ignores Root and Local.
            /// </summary>
            public bool Free;          // a pose on the spot the player is standing on
            public Vector3 WorldPos;
            public Vector3 WorldFwd;
        }

        /// <summary>
        /// Metres of sofa length per seat. BuildFurn divides the long side by it and rounds.
        /// </summary>
        private const float SeatWidth = 0.8f;
        /// <summary>
        /// A seat point is placed at the mesh's bottom when the measured seat height equals this
        /// value. For other heights it is shifted by the difference: a 0.6 m seat puts the point
        /// 0.15 m higher.
        /// </summary>
        private const float BenchSeatHeight = 0.45f;
        /// <summary>
        /// Seats are set this many metres in from the front edge, toward the backrest.
        /// </summary>
        private const float SeatInFromFront = 0.25f;

        /// <summary>
        /// Every sofa found by name uses this one kind, so a learned "Furniture" entry applies to
        /// all of them alike.
        /// </summary>
        private static readonly Kind FurnKind = new Kind
        {
            Type = "Furniture", PromptRu = "Сесть", PromptEn = "Sit", DefaultClip = "Customer_Sit_Chair_Idle",
            Styles = SitStyles, Sit = true, EnterClip = SitEnter, ExitClip = SitExit
        };

        // furniture without any interaction of its own: recognised by name and measured from its meshes
        private static readonly Dictionary<nint, Furn> FurnByCollider = new Dictionary<nint, Furn>();
        /// <summary>
        /// Keyed by the sofa's root, so colliders of the same sofa share one Furn and one Taken
        /// array.
        /// </summary>
        private static readonly Dictionary<nint, Furn> FurnByRoot = new Dictionary<nint, Furn>();
        /// <summary>
        /// Cleared as a whole once it holds more than 500 entries.
        /// </summary>
        private static readonly Dictionary<nint, bool> OnFurnCache = new Dictionary<nint, bool>();
        private static Furn _aimFurn;
        /// <summary>
        /// Set by Raycast only when no stock spot was found and a sofa seat is free.
        /// </summary>
        private static Furn _rayFurn;
        private static int _rayFurnSeat = -1;

        /// <summary>
        /// A case-insensitive substring test; null or empty names never match.
        /// </summary>
        private static bool FurnName(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            n = n.ToLowerInvariant();
            return n.Contains("sofa") || n.Contains("couch");
        }

        // the furniture a ray hit, or null when it's some other mesh (result cached per collider)
        private static Furn FurnFor(Collider col, PlayerCharacter player)
        {
            // The walk goes up at most five levels and stops at a huge transform. From the first
            // sofa-named level it climbs to the topmost sofa-named ancestor. A null result (not a
            // sofa, or a sofa with an interaction of its own) is cached too, so each collider is
            // checked only once.
            if (FurnByCollider.TryGetValue(col.Pointer, out var cached)) return cached;
            Furn found = null;
            try
            {
                Transform t = col.transform;
                for (int up = 0; up < 5 && t != null && !IsHuge(t); up++, t = t.parent)
                {
                    if (!FurnName(t.name)) continue;
                    // A mesh part may be a piece of a sofa rather than the sofa: climb while the parent is still furniture.
                    while (!IsHuge(t) && t.parent != null && !IsHuge(t.parent) && FurnName(t.parent.name)) t = t.parent;
                    // Any SimpleInteraction under the sofa, inactive ones included, leaves it to
                    // the stock spot code, and found stays null.
                    if (t.GetComponentInChildren<SimpleInteraction>(true) != null) break;   // stock furniture
                    if (FurnByRoot.TryGetValue(t.Pointer, out found)) break;                // another ray already asked
                    found = BuildFurn(t, player.transform.position);
                    FurnByRoot[t.Pointer] = found;
                    break;
                }
            }
            catch (Exception e)
            {
                WarnOnce("furn", e);
                found = null;
            }
            // The cache is dropped as a whole past 2000 colliders, so a rebuild costs only new
            // measurements of furniture not in FurnByRoot.
            if (FurnByCollider.Count > 2000) FurnByCollider.Clear();
            FurnByCollider[col.Pointer] = found;
            return found;
        }

        // The free seat nearest to where the ray hit.
        private static int NearestFreeFurnSeat(Furn f, Vector3 p)
        {
            // Returns -1 when every seat is taken, and Raycast then leaves _rayFurn empty.
            int best = -1;
            float bestD = float.MaxValue;
            for (int i = 0; i < f.Local.Length; i++)
            {
                if (f.Taken[i]) continue;
                Vector3 w = f.Root.TransformPoint(f.Local[i]);
                w.y = p.y;   // floor distance, not how high the seat is
                float d = (w - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Switching to another sofa clears the previous aim first, so only one outline is ever
        /// highlighted. The seat and prompt are refreshed on every call.
        /// </summary>
        private static void AimFurn(PlayerCharacter player, Furn f, int seat)
        {
            if (!ReferenceEquals(_aimFurn, f))
            {
                ClearAim(player);
                _aimFurn = f;
                _aimOutline = f.Outline;
                if (_aimOutline != null) { try { _aimOutline.SetHighlight(true); } catch (Exception e) { WarnOnce("outline", e); } }
            }
            _aimSeat = seat;
            ShowPrompt(player, _ru ? FurnKind.PromptRu : FurnKind.PromptEn);
        }

        // Seats of a sofa with no interaction on it, read off its meshes: the long side is split
        // into seats, and the taller end across the depth is taken for the backrest.
        private static Furn BuildFurn(Transform root, Vector3 viewer)
        {
            // The mesh's own bounds are carried into the root's space through each mesh's
            // transform. Child offsets, rotations and scales are therefore counted, and the box
            // stays aligned with the root's axes.
            bool any = false;
            Vector3 mn = default, mx = default;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(false))
            {
                if (mf == null) continue;
                Mesh m = mf.sharedMesh;
                if (m == null) continue;
                Bounds b = m.bounds;   // mesh extents, not the renderers'
                // The three low bits of c pick min or max per axis, covering all eight corners.
                // For example, c = 5 (bits 1 and 4 set) gives max.x, min.y, max.z.
                for (int c = 0; c < 8; c++)
                {
                    var p = new Vector3((c & 1) == 0 ? b.min.x : b.max.x,
                        (c & 2) == 0 ? b.min.y : b.max.y,
                        (c & 4) == 0 ? b.min.z : b.max.z);
                    // Local to world through the mesh's transform, then world to the root's local
                    // space.
                    Vector3 local = root.InverseTransformPoint(mf.transform.TransformPoint(p));
                    if (!any) { mn = mx = local; any = true; continue; }
                    mn = Vector3.Min(mn, local);
                    mx = Vector3.Max(mx, local);
                }
            }
            if (!any)
            {
                Plugin.L.LogInfo($"Seats: furniture '{root.name}' has no mesh, no seats");
                return null;
            }

            // World size of its own X, Z and Y edges.
            Vector3 spanX = root.TransformVector(new Vector3(mx.x - mn.x, 0f, 0f));
            Vector3 spanZ = root.TransformVector(new Vector3(0f, 0f, mx.z - mn.z));
            Vector3 spanY = root.TransformVector(new Vector3(0f, mx.y - mn.y, 0f));
            // World lengths of the box's local edges, so the root's scale is included.
            float wx = spanX.magnitude, wz = spanZ.magnitude, sy = spanY.magnitude;
            // The longer horizontal edge is the length that seats are spread along; the shorter
            // one is the depth.
            bool longX = wx >= wz;
            float length = longX ? wx : wz, depth = longX ? wz : wx;
            // Converts metres into the root's local units. For a local depth of 2 units that spans
            // 1 m, this is 2, so 0.25 m in from the front becomes 0.5 units.
            float meshPerDepth = (longX ? mx.z - mn.z : mx.x - mn.x) / Mathf.Max(depth, 0.01f);   // mesh units per metre across the depth
            float meshPerHeight = (mx.y - mn.y) / Mathf.Max(sy, 0.01f);                           // and per metre of height

            // How high the furniture reaches at a point across its depth, measured by a ray cast
            // down from above it; -1 when nothing of it is there.
            Vector3 center = (mn + mx) * 0.5f;
            // The world height of the box's bottom centre. Every height Height returns is measured
            // from here.
            float floorY = root.TransformPoint(new Vector3(center.x, mn.y, center.z)).y;
            // Casts a ray down from 0.5 m above the top, sy + 1 long so it reaches 0.5 m below the
            // floor. Only hits on the sofa's own colliders count, and the highest one is kept.
            float Height(float frac)
            {
                Vector3 local = center;
                if (longX) local.z = Mathf.Lerp(mn.z, mx.z, frac); else local.x = Mathf.Lerp(mn.x, mx.x, frac);
                Vector3 w = root.TransformPoint(local);
                w.y = floorY + sy + 0.5f;
                float best = -1f;
                foreach (var h in Physics.RaycastAll(w, Vector3.down, sy + 1f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null || !h.collider.transform.IsChildOf(root)) continue;
                    best = Mathf.Max(best, h.point.y - floorY);
                }
                return best;
            }
            // Samples at 20% and 80% across the depth, one near each long edge.
            float low = Height(0.20f), high = Height(0.80f);
            // Both samples must hit and differ by more than 0.15 m before the taller side is taken
            // as the backrest.
            bool decided = low > 0f && high > 0f && Mathf.Abs(low - high) > 0.15f;
            int sgn; float seat; string how;
            // sgn = 1 means the backrest lies on the min side and seats face the max side. The
            // seat height is the lower sample plus 0.15 m, clamped to 0.4–0.7 m; heights 0.5 and
            // 0.9 give 0.65.
            if (decided) { sgn = low > high ? 1 : -1; seat = Mathf.Clamp(Mathf.Min(low, high) + 0.15f, 0.4f, 0.7f); how = "backrest from shape"; }
            else
            {
                // Nothing to tell the ends apart by: the front is the side the player stands on.
                Vector3 vl = root.InverseTransformPoint(viewer);
                // The sign of the viewer's offset across the depth picks the front, and the seat
                // height falls back to BenchSeatHeight.
                float vd = longX ? vl.z - center.z : vl.x - center.x;
                sgn = vd >= 0f ? 1 : -1; seat = BenchSeatHeight; how = "front = side the player stood on";
            }
            // For example, 2.1 m / 0.8 = 2.625, which rounds to 3 seats; 5 m would give 6 and is
            // capped at 4.
            int n = Mathf.Clamp(Mathf.RoundToInt(length / SeatWidth), 1, 4);
            // Starts at the edge on the front side (max for sgn 1, min for sgn -1) and steps 0.25
            // m back toward the backrest, converted to local units.
            float back = (sgn > 0 ? (longX ? mx.z : mx.x) : (longX ? mn.z : mn.x)) - sgn * SeatInFromFront * meshPerDepth;
            // Shifts the seat point from the mesh bottom by the measured seat height minus
            // BenchSeatHeight, in local height units.
            float yTop = mn.y + (seat - BenchSeatHeight) * meshPerHeight;
            var f = new Furn { Root = root, Local = new Vector3[n], Taken = new bool[n] };
            for (int s = 0; s < n; s++)
            {
                // Seat centres lie at (s + 0.5) / n along the length; with n = 3 they are at 1/6,
                // 1/2 and 5/6.
                float along = Mathf.Lerp(longX ? mn.x : mn.z, longX ? mx.x : mx.z, (s + 0.5f) / n);
                f.Local[s] = longX ? new Vector3(along, yTop, back) : new Vector3(back, yTop, along);
            }
            // The facing direction in local space, along whichever axis is the depth.
            f.Front = longX ? new Vector3(0, 0, sgn) : new Vector3(sgn, 0, 0);
            try
            {
                // Inactive children are searched first, then the parents. A failure here leaves
                // Outline null, and aiming then simply shows no highlight.
                f.Outline = root.GetComponentInChildren<OutlineController>(true);
                if (f.Outline == null) f.Outline = root.GetComponentInParent<OutlineController>();
            }
            catch { }
            Plugin.L.LogInfo($"Seats: furniture '{root.name}': {n} seats, size {length:0.00}x{depth:0.00}x{sy:0.00} m, top heights {low:0.00}/{high:0.00}, seat {seat:0.00} m ({how}), outline={f.Outline != null}");
            return f;
        }

        /// <summary>
        /// More than 12 children marks a container, such as a whole area of the park. Upward
        /// searches stop there so they never pick up everything beneath it.
        /// </summary>
        private static bool IsHuge(Transform t) => t.childCount > 12;   // the park root, not a bench

        // Whether a transform belongs to a sofa with no stock interaction of its own (cached).
        private static bool OnFurniture(Transform t)
        {
            // True when t or an ancestor below the first huge transform has a sofa name, and t has
            // no SimpleInteraction in its children or its parents. Exceptions count as false, and
            // every answer is cached by pointer.
            if (t == null) return false;
            if (OnFurnCache.TryGetValue(t.Pointer, out var cached)) return cached;
            bool yes = false;
            try
            {
                for (Transform u = t; u != null && !IsHuge(u) && !yes; u = u.parent)
                    yes = FurnName(u.name);
                if (yes)
                    yes = t.GetComponentInChildren<SimpleInteraction>(true) == null
                          && t.GetComponentInParent<SimpleInteraction>() == null;
            }
            catch { yes = false; }
            if (OnFurnCache.Count > 500) OnFurnCache.Clear();
            OnFurnCache[t.Pointer] = yes;
            return yes;
        }
        /// <summary>
        /// Keys already logged. WarnOnce and the held-item log add to it, so each message appears
        /// once per session.
        /// </summary>
        private static readonly HashSet<string> SeenPrompts = new HashSet<string>();
        private static readonly HashSet<string> Warned = new HashSet<string>();
        /// <summary>
        /// KindOf's cache, keyed by native pointer. NoKind stands for "no kind" so that negative
        /// answers are cached as well.
        /// </summary>
        private static readonly Dictionary<nint, Kind> KindCache = new Dictionary<nint, Kind>();
        private static readonly Kind NoKind = new Kind();

        // ---------- what a spot is, and which kind ----------

        private static bool NeedLearning()
        {
            // True while any entry of Kinds has no learned pose or fewer than 20 samples.
            foreach (var k in Kinds)
                if (!LearnedByType.TryGetValue(k.Type, out var l) || l.Samples < 20) return true;
            return false;
        }

        /// <summary>
        /// The old list is dropped each time, so destroyed spots leave it on the next refresh.
        /// </summary>
        private static void RefreshSpots()
        {
            // Only interactions that KindOf accepts are kept, which also leaves out those on
            // guests and characters.
            Spots.Clear();
            foreach (var o in UnityEngine.Object.FindObjectsByType(Il2CppType.Of<SimpleInteraction>(), FindObjectsSortMode.None))
            {
                var si = o.TryCast<SimpleInteraction>();
                if (si != null && KindOf(si) != null) Spots.Add(si);
            }
        }

        /// <summary>
        /// Reads the m_CachedPtr member by reflection, first as a property and then as a field.
        /// GetCachedPtr is used only when neither member exists.
        /// </summary>
        private static nint NativePtr(UnityEngine.Object o)
        {
            // Asked reflectively, so this doesn't depend on the Il2CppInterop version.
            var p = typeof(UnityEngine.Object).GetProperty("m_CachedPtr",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (p != null) return (nint)p.GetValue(o);
            var f = typeof(UnityEngine.Object).GetField("m_CachedPtr",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (f != null) return (nint)f.GetValue(o);
            return o.GetCachedPtr();
        }

        // The spot's kind by its interaction type; spots that belong to a character are left out.
        private static Kind KindOf(SimpleInteraction si)
        {
            nint key = si.Pointer;
            // A hit on NoKind turns back into null for the caller.
            if (KindCache.TryGetValue(key, out var cached)) return cached == NoKind ? null : cached;
            string type;
            // A failed type lookup returns null without caching, so the same spot is tried again
            // next time.
            try { var t = si.GetIl2CppType(); type = t == null ? null : t.Name; } catch { return null; }
            Kind found = null;
            foreach (var k in Kinds) if (k.Type == type) { found = k; break; }
            if (found != null)
            {
                try
                {
                    // An interaction that sits under an AI brain or a character belongs to that
                    // character, not to the park.
                    if (si.GetComponentInParent<CayplayAI.AIBrain>() != null
                        || si.GetComponentInParent<CharacterBase>() != null) found = null;
                }
                catch { }
            }
            // Both outcomes are stored, so each interaction is resolved only once.
            KindCache[key] = found ?? NoKind;
            return found;
        }

        // somebody else sitting down in the meantime must not slip a second body in
        private static bool SeatStillFree(SimpleInteraction si, int seat)
        {
            // False for a null spot, a negative or out-of-range seat, a null slot, and on any
            // exception. True only when the slot is available and no NPC is on it.
            try
            {
                if (si == null || seat < 0) return false;
                var l = si.Interactors;
                if (l == null || seat >= l.Count) return false;
                var info = l[seat];
                return info != null && info.IsAvailable && info.CurrentNPC == null;
            }
            catch { return false; }
        }

        // ---------- aiming at a spot ----------

        private static void ClearAim(PlayerCharacter player)
        {
            // Drops the highlight and every aim field. An empty prompt is sent only if one is
            // showing.
            if (_aimOutline != null) { try { _aimOutline.SetHighlight(false); } catch { } }
            _aimOutline = null;
            _aimSi = null;
            _aimFurn = null;
            _aimSeat = -1;
            if (_promptShown)
            {
                ShowPrompt(player, "");
                _promptShown = false;
            }
        }

        /// <summary>
        /// Passes the text to the game's interaction-updated event; an empty string clears the
        /// prompt. When the event is missing, _promptShown keeps its old value.
        /// </summary>
        private static void ShowPrompt(PlayerCharacter player, string text)
        {
            try
            {
                var ev = player.InteractionSystem != null ? player.InteractionSystem.OnInteractionUpdatedEvent : null;
                if (ev == null) return;
                ev.Invoke(text);
                _promptShown = !string.IsNullOrEmpty(text);
            }
            catch (Exception e) { WarnOnce("prompt", e); }
        }

        /// <summary>
        /// Looks on the spot itself, then in its parents, then in its children including inactive
        /// ones.
        /// </summary>
        private static OutlineController FindOutline(SimpleInteraction si)
        {
            try
            {
                var oc = si.GetComponent<OutlineController>();
                if (oc == null) oc = si.GetComponentInParent<OutlineController>();
                if (oc == null) oc = si.GetComponentInChildren<OutlineController>(true);
                return oc;
            }
            catch { return null; }
        }

        /// <summary>
        /// Allocated once with 16 entries. RaycastNonAlloc fills at most that many hits, and any
        /// further hits are dropped.
        /// </summary>
        private static Il2CppStructArray<RaycastHit> _hits;
        /// <summary>
        /// When this time passes, CandidatesByBounds clears BoundsCache so that moved or rebuilt
        /// spots are measured again.
        /// </summary>
        private static float _boundsUntil;

        // Candidates per collider are found once and kept.
        private static readonly Dictionary<nint, SimpleInteraction[]> ColliderCache = new Dictionary<nint, SimpleInteraction[]>();
        /// <summary>
        /// Each animator controller's clip list is scanned once.
        /// </summary>
        private static readonly HashSet<nint> ControllersSeen = new HashSet<nint>();

        private static void AddClips(RuntimeAnimatorController rc)
        {
            // A controller already in the set returns right away, because HashSet.Add returns
            // false for it.
            if (rc == null || !ControllersSeen.Add(rc.Pointer)) return;
            foreach (var c in rc.animationClips)
                if (c != null && !(Clips.TryGetValue(c.name, out var had) && had != null)) Clips[c.name] = c;
        }

        private static int _raySeat = -1;

        // The spots' bounds from their renderers, kept per object for a while.
        private static readonly Dictionary<nint, Bounds> BoundsCache = new Dictionary<nint, Bounds>();
        private static readonly List<SimpleInteraction> _byBounds = new List<SimpleInteraction>();
        private static SimpleInteraction _rayResult;
        /// <summary>
        /// The fallback when the hit collider has no spot of its own. It returns every known spot
        /// whose renderer bounds contain the hit point, using bounds cached for 30 seconds.
        /// </summary>
        private static SimpleInteraction[] CandidatesByBounds(Vector3 p)
        {
            float now = Time.unscaledTime;
            if (now >= _boundsUntil) { BoundsCache.Clear(); _boundsUntil = now + 30f; }
            _byBounds.Clear();
            foreach (var other in Spots)
            {
                if (other == null) continue;
                if (!BoundsCache.TryGetValue(other.Pointer, out var b))
                {
                    b = ObjectBounds(other);
                    BoundsCache[other.Pointer] = b;
                }
                // Zero-size bounds come from spots with no usable renderer, and they never match.
                if (b.size == Vector3.zero || !b.Contains(p)) continue;
                // Points within 5 cm of the bounds' bottom are taken as floor under the spot, not
                // as the spot.
                if (p.y <= b.min.y + 0.05f) continue;
                _byBounds.Add(other);
            }
            return _byBounds.Count == 0 ? Array.Empty<SimpleInteraction>() : _byBounds.ToArray();
        }

        private static int _frame;
        private static nint _lastGameTargetPtr;
        private static nint _playerPtr;
        /// <summary>
        /// The last item checked and its answer. Repeated calls with the same item skip the hands
        /// lookup and the log.
        /// </summary>
        private static nint _lastItemPtr;
        private static bool _lastItemHolding;
        // Whether the player holds an item other than the bare hands.
        private static bool IsHoldingItem(PlayerCharacter player)
        {
            try
            {
                var inv = player.InventorySystem;
                if (inv == null) return false;
                // Carrying a character always counts as holding something.
                if (inv.IsHoldingCharacter) return true;
                var logic = inv.CurrentItemLogic;
                if (logic == null) return false;
                // The hands count as an item too: holding means the current item isn't the hands.
                if (logic.Pointer == _lastItemPtr) return _lastItemHolding;
                BaseItem hand = null;
                try { hand = inv.HandsReference; } catch { }
                // When HandsReference can't be read, slot 0 is taken as the hands. The variable is
                // true when the current item is the hands, and the result is its negation.
                bool holds = hand != null ? logic.Pointer == hand.Pointer : inv.CurrentIndex == 0;
                _lastItemPtr = logic.Pointer;
                _lastItemHolding = !holds;
                string name = logic.GetIl2CppType().Name;
                // Logs once per item type, through the shared Warned set.
                if (Warned.Add("item:" + name))
                    Plugin.L.LogInfo($"Seats: player holds {name} ('{logic.gameObject.name}') slot {inv.CurrentIndex} -> {(holds ? "empty hand" : "item, relax prompt off")}");
                return !holds;
            }
            catch { return false; }
        }

        private static bool IsRagdolled(PlayerCharacter player)
        {
            // Tests the ragdoll bit of the movement lock flags, so other lock reasons alongside it
            // don't matter. Any failure counts as not ragdolled.
            try { return ((int)player.PlayerMovementController.PlayerMovementLockReason & (int)MovementLockReason.Ragdoll) != 0; }
            catch { return false; }
        }

        // The spot the camera's centre ray points at, near the player: a stock interaction
        // with a free seat, or else a sofa's seat left in _rayFurn/_rayFurnSeat.
        private static SimpleInteraction Raycast(PlayerCharacter player, out int seat)
        {
            // Both out values are reset first, so a caller never sees a sofa seat left over from
            // an earlier frame.
            seat = -1;
            _rayFurn = null; _rayFurnSeat = -1;
            Camera cam = Camera.main;
            if (cam == null) return null;
            Transform self = player.transform;
            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            // The range is measured from the camera, so it reaches about 3 m past the player
            // whatever the camera distance.
            float range = 3f + Vector3.Distance(cam.transform.position, self.position);
            if (_hits == null) _hits = new Il2CppStructArray<RaycastHit>(16);
            // The hits come back in no set order, so the loop below keeps the closest one.
            int n = Physics.RaycastNonAlloc(ray, _hits, range, ~0, QueryTriggerInteraction.Ignore);
            Collider best = null;
            float bestDist = float.MaxValue;
            Vector3 bestPoint = default;
            for (int i = 0; i < n; i++)
            {
                var h = _hits[i];
                Collider c = h.collider;
                // Hits no closer than the best so far are skipped, and colliders on the player's
                // own body are skipped below.
                if (c == null || h.distance >= bestDist) continue;
                if (c.transform.IsChildOf(self)) continue;
                best = c; bestDist = h.distance; bestPoint = h.point;
            }
            if (best == null) return null;
            // Only what is near the player; the ray's distance runs from the camera.
            const float RayNearMe = 3.2f;
            // The hit point must lie within 3.2 m of the player's root, whatever the distance
            // along the ray.
            if ((bestPoint - self.position).sqrMagnitude > RayNearMe * RayNearMe) return null;

            var raySpots = CandidatesFor(best);
            // When the collider and its parents give no spot, the renderer bounds of known spots
            // are tried next.
            if (raySpots.Length == 0) raySpots = CandidatesByBounds(bestPoint);
            if (raySpots.Length == 0)
            {
                // No stock spot: maybe a sofa.
                Furn f = FurnFor(best, player);
                if (f != null)
                {
                    int m = NearestFreeFurnSeat(f, bestPoint);
                    if (m >= 0) { _rayFurn = f; _rayFurnSeat = m; }
                }
                return null;
            }
            SimpleInteraction raySi = null;
            int raySeat = -1;
            float rayBest = float.MaxValue;
            const float SpotSnap = 2.5f;
            // Starts above every priority, so the first slot found always wins its first
            // comparison.
            int rayPriority = int.MaxValue;
            foreach (var other in raySpots)
            {
                if (other == null || !other.isActiveAndEnabled) continue;
                Kind k = KindOf(other);
                if (k == null) continue;
                var ls = other.Interactors;
                if (ls == null) continue;
                for (int i = 0; i < ls.Count; i++)
                {
                    var info = ls[i];
                    if (info == null || info.InteractionPosition == null) continue;   // a slot without a position is nowhere to sit
                    if (!info.IsAvailable || info.CurrentNPC != null) continue;       // somebody's already there
                    float d = Vector3.Distance(info.InteractionPosition.position, bestPoint);
                    // A slot more than 2.5 m from the hit point is too far to be the one aimed at.
                    // Dive kinds skip this test.
                    if (d > SpotSnap && !k.Dive) continue;
                    // A lower priority wins outright; at equal priority the nearer slot wins. For
                    // example, free slots 0.6 m and 1.1 m away on one bench give the 0.6 m one.
                    if (k.Priority > rayPriority || k.Priority == rayPriority && d >= rayBest) continue;
                    raySi = other; raySeat = i; rayBest = d; rayPriority = k.Priority;
                }
            }
            seat = raySeat;
            return raySi;
        }

        // The spots belonging to a hit collider: its own interaction, or those of up to three parents.
        private static SimpleInteraction[] CandidatesFor(Collider col)
        {
            // The result is cached per collider, including empty arrays, so a miss costs nothing
            // the next time.
            if (ColliderCache.TryGetValue(col.Pointer, out var cached)) return cached;
            var list = new List<SimpleInteraction>();
            // GetComponentInParent also checks the collider's own object.
            var own = col.GetComponentInParent<SimpleInteraction>();
            if (own != null && KindOf(own) != null) list.Add(own);
            Transform t = col.transform;
            // Climbs one parent at a time, at most three, stopping at the first level that yields
            // a spot or at a huge transform. Each level collects the active interactions in the
            // parent's whole subtree.
            for (int up = 0; up < 3 && list.Count == 0 && t.parent != null; up++)
            {
                t = t.parent;
                if (IsHuge(t)) break;
                var scripts = t.GetComponentsInChildren<SimpleInteraction>(false);
                for (int i = 0; i < scripts.Length; i++)
                {
                    var si = scripts[i];
                    if (si != null && KindOf(si) != null) list.Add(si);
                }
            }
            cached = list.ToArray();
            // Cleared as a whole past 2000 colliders, just like FurnByCollider.
            if (ColliderCache.Count > 2000) ColliderCache.Clear();
            ColliderCache[col.Pointer] = cached;
            return cached;
        }

        /// <summary>
        /// The spot's extent in the world. Its root is the outline's object when that object is not
        /// huge; otherwise it is the spot climbed up to three levels below any huge parent.
        /// </summary>
        private static Bounds ObjectBounds(SimpleInteraction si)
        {
            try
            {
                Transform root = null;
                var oc = FindOutline(si);
                if (oc != null) root = oc.transform;
                // An outline on a huge object would give bounds far larger than the spot, so the
                // climb from the spot is used instead.
                if (root == null || IsHuge(root))
                {
                    root = si.transform;
                    for (int up = 0; up < 3 && root.parent != null && !IsHuge(root.parent); up++)
                        root = root.parent;
                }
                bool any = false;
                Bounds b = default;
                foreach (var r in root.GetComponentsInChildren<Renderer>(false))
                {
                    if (r == null) continue;
                    var rb = r.bounds;
                    // renderers the size of the whole pool say nothing about the spot
                    var sz = rb.size;
                    // Renderers whose bounds diagonal exceeds 15 m are left out.
                    if (sz.magnitude > 15f) continue;
                    if (!any) { b = rb; any = true; }
                    else b.Encapsulate(rb);
                }
                // With no renderer left, this returns default bounds of zero size, which
                // CandidatesByBounds skips.
                return any ? b : default;
            }
            catch { return default; }
        }

        // ---------- animation control ----------

        private static RuntimeAnimatorController _origCtrl;
        /// <summary>
        /// The override controller built over the player's controller. ChangeClip replaces the idle
        /// clip in it.
        /// </summary>
        private static AnimatorOverrideController _aoc;
        private static nint _aocBasePtr;
        private static AnimationClip _idleClip;
        /// <summary>
        /// True while the override controller is on the animator. PoseOff does its work only then,
        /// and ChangeClip refuses to work without it.
        /// </summary>
        private static bool _ctrlSwapped;
        /// <summary>
        /// Layer weights from before the swap; PoseOff puts them back.
        /// </summary>
        private static float[] _layerW;
        private const string IdleClipName = "StandIdle";
        private const int IdleStateFullHash = 1543167905;
        /// <summary>
        /// ChangeClip restarts this state at time 0 after each override.
        /// </summary>
        private static int _idleState = IdleStateFullHash;
        private static int _ovrMode;
        /// <summary>
        /// The animator's normal speed. FixSpeed's correction is multiplied onto it, and PoseOff
        /// restores it.
        /// </summary>
        private static float _animSpeed0 = 1f;
        private static float _clipLen;
        private static float _measureStart;
        private static float _measureT0;
        private static float _measureNt0;
        /// <summary>
        /// 0: waiting to take the first reading; 1: first reading taken; 2: done, no more
        /// measuring.
        /// </summary>
        private static int _measureStage;
        private static int _measureHash;
        private static string _clipName;
        /// <summary>
        /// The speed correction found by FixSpeed, 0 until the first measurement. After that it is
        /// at least 0.1, so StartSpeed applies it to every later clip without measuring again.
        /// </summary>
        private static float _stateFix;

        /// <summary>
        /// Locomotion parameter hashes. HoldIdleParams writes them every frame.
        /// </summary>
        private static readonly int HSpeed = Animator.StringToHash("Speed");
        private static readonly int HMotion = Animator.StringToHash("MotionSpeed");
        private static readonly int HGrounded = Animator.StringToHash("Grounded");
        private static readonly int HFreeFall = Animator.StringToHash("FreeFall");
        private static readonly int HJump = Animator.StringToHash("Jump");
        private static readonly int HInWater = Animator.StringToHash("InWater");
        private static readonly int HSliding = Animator.StringToHash("IsSliding");
        private static readonly int HCrouch = Animator.StringToHash("IsCrouching");

        private static void StartSpeed(Animator anim, AnimationClip clip)
        {
            _clipLen = clip.length;
            _clipName = clip.name;
            // Once a correction exists, it is applied directly and measuring is marked done.
            if (_stateFix > 0f)
            {
                anim.speed = _animSpeed0 * _stateFix;
                _measureStage = 2;
                return;
            }
            anim.speed = _animSpeed0;
            _measureStage = 0;
            // The first reading waits 0.15 s so the restarted state has begun to play.
            _measureStart = Time.time + 0.15f;
        }

        // Puts another clip into the idle state's slot and restarts it.
        private static bool ChangeClip(Animator anim, AnimationClip clip)
        {
            if (anim == null || clip == null || _aoc == null || _idleClip == null || !_ctrlSwapped) return false;
            if (!SetOverride(_aoc, _idleClip, clip)) return false;
            // Restarts the idle state at time 0, so the new clip plays from its start.
            try { anim.Play(_idleState, 0, 0f); }
            catch (Exception e) { WarnOnce("play-idle", e); }
            StartSpeed(anim, clip);
            // StepPhase and HoldPose time their waits from this moment.
            _phaseStart = Time.time;
            return true;
        }

        // Measures how fast the clip really plays and corrects the animator's speed once.
        private static void FixSpeed(Animator anim)
        {
            // Nothing is done once measuring is finished, or for clips of 0.05 s or less.
            if (_measureStage == 2 || _clipLen <= 0.05f) return;
            float t = Time.time;
            if (t < _measureStart || anim.IsInTransition(0)) return;
            var info = anim.GetCurrentAnimatorStateInfo(0);
            if (_measureStage == 0)
            {
                // Stage 0 records the time, the normalized time and the state it was read in.
                _measureStage = 1; _measureT0 = t; _measureNt0 = info.normalizedTime; _measureHash = info.fullPathHash;
                return;
            }
            // A different state means the first reading no longer applies, so measuring starts
            // again.
            if (info.fullPathHash != _measureHash) { _measureStage = 0; return; }
            float dt = t - _measureT0;
            if (dt < 0.5f) return;
            _measureStage = 2;
            // Normalized time gained per second. The expected rate is 1 / clip length; a 2 s clip
            // should gain 0.5 per second.
            float played = (info.normalizedTime - _measureNt0) / dt;
            float expected = 1f / _clipLen;
            if (played <= 0.0001f)
            {
                Plugin.L.LogWarning($"Seats: '{_clipName}' does not advance (state speed {info.speed:0.00}x{info.speedMultiplier:0.00})");
                return;
            }
            // For example, the 2 s clip gaining only 0.25 per second gives 0.5 / 0.25 = 2, which
            // doubles the animator's speed. The result is clamped to 0.1–20.
            float wanted = Mathf.Clamp(expected / played, 0.1f, 20f);
            Plugin.L.LogInfo($"Seats: '{_clipName}' played at x{played / expected:0.00} of its speed (state {info.length:0.00}s, speed {info.speed:0.00}x{info.speedMultiplier:0.00}, animator {anim.speed:0.00}); correcting x{wanted:0.00}");
            // Within 5% of 1, the correction counts as none. Either way, it stays for every later
            // clip.
            _stateFix = Mathf.Abs(wanted - 1f) > 0.05f ? wanted : 1f;
            anim.speed = _animSpeed0 * _stateFix;
        }

        // Keeps the locomotion parameters at standing still, so the idle state stays in place.
        private static void HoldIdleParams(Animator anim)
        {
            // Zero speed, grounded and no jump, fall, water, slide or crouch, so the controller's
            // transitions stay in the idle state.
            anim.SetFloat(HSpeed, 0f);
            anim.SetFloat(HMotion, 1f);
            anim.SetBool(HGrounded, true);
            anim.SetBool(HFreeFall, false);
            anim.SetBool(HJump, false);
            anim.SetBool(HInWater, false);
            anim.SetBool(HSliding, false);
            anim.SetFloat(HCrouch, 0f);
        }

        // Every layer above the base one stays at zero weight.
        private static void MuteUpperLayers(Animator anim)
        {
            // Layer 0 is left untouched.
            for (int i = 1; i < anim.layerCount; i++)
                if (anim.GetLayerWeight(i) != 0f) anim.SetLayerWeight(i, 0f);
        }

        /// <summary>
        /// Undoes the controller swap: the animator speed, the original controller and the saved
        /// layer weights.
        /// </summary>
        private static void PoseOff(Animator anim)
        {
            if (!_ctrlSwapped) return;
            // The flag is cleared before the null checks, so a second call does nothing even if
            // the first found no animator.
            _ctrlSwapped = false;
            if (anim == null || _origCtrl == null) return;
            try { anim.speed = _animSpeed0; } catch { }
            anim.runtimeAnimatorController = _origCtrl;
            // Restores only as many layers as both the saved array and the animator have.
            if (_layerW != null)
                for (int i = 0; i < _layerW.Length && i < anim.layerCount; i++)
                    anim.SetLayerWeight(i, _layerW[i]);
        }

        // Where a seat is in the world: the interaction position, or the furniture seat.
        private static bool SpotPose(SimpleInteraction si, int seat, Furn f, out Vector3 pos, out Quaternion rot)
        {
            // Returns false when the seat's object is inactive, the seat index is out of range, or
            // anything throws. HoldPose then skips placing the body that frame, and SitDown
            // aborts.
            pos = default; rot = Quaternion.identity;
            try
            {
                if (f != null)
                {
                    // A free pose uses its stored point and horizontal facing, and falls back to
                    // world forward when that facing is zero.
                    if (f.Free) { pos = f.WorldPos; rot = Quaternion.LookRotation(f.WorldFwd.sqrMagnitude > 1e-6f ? f.WorldFwd.normalized : Vector3.forward, Vector3.up); return true; }
                    if (f.Root == null || !f.Root.gameObject.activeInHierarchy || seat < 0 || seat >= f.Local.Length) return false;
                    pos = f.Root.TransformPoint(f.Local[seat]);
                    // The local Front is turned into world space and flattened, so a tilted sofa
                    // still gives an upright body.
                    Vector3 dir = f.Root.TransformDirection(f.Front); dir.y = 0f;
                    rot = Quaternion.LookRotation(dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward, Vector3.up);
                    return true;
                }
                if (si == null || !si.gameObject.activeInHierarchy) return false;
                var l = si.Interactors;
                if (l == null || seat < 0 || seat >= l.Count) return false;
                var t = l[seat].InteractionPosition;
                if (t == null) return false;
                pos = t.position;
                // Uses the interaction position's visual rotation from MirrorUtility, the same
                // frame LearnFromGuests measured offsets in.
                rot = VisualRot(t);
                return true;
            }
            catch { return false; }
        }

        // ---------- sitting down and standing up ----------

        private static bool _active;
        /// <summary>
        /// The spot being used: a stock interaction with its slot, or a Furn with its seat index.
        /// </summary>
        private static SimpleInteraction _si;
        private static int _seat;
        private static Kind _kind;
        private static Furn _furn;
        /// <summary>
        /// The player's root before sitting. StandUp teleports back here unless the exit clip
        /// finished on a kind without BackToStart.
        /// </summary>
        private static Vector3 _preRootPos;
        private static Quaternion _preRootRot;
        /// <summary>
        /// The learned offset of the body from the seat, in the seat's frame; zero when the clip in
        /// use isn't the learned one.
        /// </summary>
        private static Vector3 _poseOffset;
        private static Quaternion _poseRot = Quaternion.identity;
        /// <summary>
        /// The animator object's local transform and root-motion flag. StandUp and DiveEnd put them
        /// back.
        /// </summary>
        private static Vector3 _animLocalPos;
        private static Quaternion _animLocalRot;
        private static bool _animRootMotion;
        /// <summary>
        /// True only if this code switched the slot from available to taken, so ReleaseSpot never
        /// frees a slot it didn't take.
        /// </summary>
        private static bool _markedTaken;
        private static CameraSystem.ECameraMode _prevCam;
        /// <summary>
        /// Set when the camera mode has been saved, so it is restored only then.
        /// </summary>
        private static bool _camSaved;

        /// <summary>
        /// Seats the player in order: resolve the seat's pose, choose the clip, swap the
        /// controller, record state, mark the seat, teleport the root and set up the camera. An
        /// exception after the swap runs StandUp to undo what was done.
        /// </summary>
        private static void SitDown(PlayerCharacter player, Kind kind, SimpleInteraction si, int seat, Furn furn)
        {
            if (kind == null) return;
            InteractionInfo info = si != null ? si.Interactors[seat] : null;
            if (!SpotPose(si, seat, furn, out var pos, out var rot)) return;
            var anim = player.Animator;
            if (anim == null) { Plugin.L.LogWarning("Seats: player has no animator"); return; }

            // the learned clip, or the kind's default; sitting kinds pick one of their styles
            Learned la = LearnedByType.TryGetValue(kind.Type, out var ln) ? ln : null;
            // The learned clip is preferred over the kind's default.
            string want = la?.Clip ?? kind.DefaultClip;
            // Kinds with styles always draw a random style, even over a learned clip.
            if (kind.Styles != null && kind.Styles.Length > 0) want = kind.Styles[UnityEngine.Random.Range(0, kind.Styles.Length)];
            AnimationClip clip = FindClip(want);
            // If the style's clip isn't loaded, the learned or default clip is tried, then the
            // default alone. For example, a bench whose random style is missing falls back to the
            // learned clip, and then to the upright sitting clip.
            if (clip == null) clip = FindClip(la?.Clip ?? kind.DefaultClip) ?? FindClip(kind.DefaultClip);
            if (clip == null) { Plugin.L.LogWarning($"Seats: clip '{want}' not found (no guest animator loaded yet?)"); return; }
            // The learned offset is used only with the clip it was learned with.
            bool learnedPose = la != null && la.Clip == clip.name;   // the pose was learned with this clip
            AnimationClip enter = kind.EnterClip != null ? FindClip(kind.EnterClip) : null;

            var pt = anim.transform;
            _animLocalPos = pt.localPosition; _animLocalRot = pt.localRotation; _animRootMotion = anim.applyRootMotion;
            // The approach in HoldPose eases from this spot.
            _fromPos = pt.position; _fromRot = pt.rotation;   // the approach starts from where the body is
            // If the controller can't be swapped, nothing has been changed yet, so returning here
            // is enough.
            if (!PoseOn(anim, enter ?? clip)) { return; }
            _mainClip = clip;
            // Phase 1 plays the enter clip first. Without one, the pose starts at once in phase 2.
            _phase = enter != null ? 1 : 2;
            _sitTime = Time.time;
            _exitDone = false;
            anim.applyRootMotion = false;

            var self = player.transform;
            _preRootPos = self.position; _preRootRot = self.rotation;
            _si = si; _furn = furn; _seat = seat; _kind = kind;
            _active = true;
            _poseOffset = learnedPose ? la.Pos : Vector3.zero;
            _poseRot = learnedPose ? la.Rot : Quaternion.identity;

            try
            {
                // The root's height above the ground is kept, so the root lands the same height
                // above the seat point.
                float above = RootAboveGround(player);
                _rootAbove = above;
                // A stock slot is marked unavailable so that guests skip it. A sofa only uses its
                // own Taken flags.
                if (info != null) { _markedTaken = info.IsAvailable; info.IsAvailable = false; }
                else furn.Taken[seat] = true;
                var pmc = player.PlayerMovementController;
                if (pmc != null)
                {
                    // Movement stops, but the camera stays free to look around.
                    pmc.CanMove = false; pmc.LockCameraControl = false;
                    pmc.Teleport(pos + Vector3.up * above, Quaternion.Euler(0, rot.eulerAngles.y, 0));
                }
                var cam = player.CameraSystem;
                if (cam != null)
                {
                    _prevCam = cam.CurrentCameraMode;
                    _camSaved = true;
                    // Switches to third person, pushing the previous mode on the stack, unless it
                    // is already third person.
                    if (_prevCam != CameraSystem.ECameraMode.THIRD_PERSON)
                        cam.SwitchCameraMode(CameraSystem.ECameraMode.THIRD_PERSON, applySmoothing: false, saveToStack: true, autoPop: false);
                }
                try { player.SetTorsoLookAtSuppressed(true); }
                catch (Exception e) { WarnOnce("torso", e); }
                // The target is the seat pose with the learned offset applied in the seat's frame.
                _tPos = pos + rot * _poseOffset;
                _tRot = rot * _poseRot;
                // A start time far in the past means no correction blend is running.
                _corrT0 = -10f;
                // Where the body sits at a clip's start and end is learned once per clip.
                _needStart = null; _endClip = enter; _alignPending = false;
                if (enter != null)
                {
                    // When the offsets are known, the enter clip is placed so its last frame lines
                    // up with the main clip's first. The start reading is taken only if it is
                    // still missing.
                    PlaceEnter(enter, clip);
                    if (!BodyGet(enter, true, out _)) _needStart = enter;
                }
                else
                {
                    _vPos = _tPos; _vRot = _tRot;
                    if (!BodyGet(clip, true, out _)) _needStart = clip;
                }
                // Runs one frame of placement at once, so the body is on the seat before the next
                // update.
                HoldPose(player);
                // Wet kinds soak the player on the way in as well as on the way out.
                if (kind.Wet) SetWet(player, 1f);
                string dest = furn != null ? (furn.Free ? "in place" : furn.Root.name) : si.gameObject.name;
                Plugin.L.LogInfo($"Seats: {kind.Type} '{dest}' seat {seat}, clip '{clip.name}'{(enter != null ? " after '" + enter.name + "'" : "")}, offset {_poseOffset} (learned={(learnedPose ? la.Samples : 0)})");
            }
            catch (Exception e)
            {
                Plugin.L.LogError($"Seats: sit down failed, undoing: {e}");
                StandUp(player);
            }
        }

        // Places the animated body on the seat every frame, easing in from where it was.
        private static void HoldPose(PlayerCharacter player)
        {
            // Runs every frame while seated. It recomputes the target (the seat may move), takes
            // body readings, blends corrections and the approach, places the animator, keeps the
            // idle parameters and movement lock, and advances the phase.
            var anim = player.Animator;
            if (anim == null) return;
            // A seat that has gone inactive or out of range leaves the body where it was this
            // frame, but a playing enter or exit clip still ends, so standing up can finish.
            if (!SpotPose(_si, _seat, _furn, out var pos, out var rot)) { StepPhase(player, anim); return; }
            _tPos = pos + rot * _poseOffset;
            _tRot = rot * _poseRot;
            // In the pose, with no alignment pending, the body follows the target directly.
            if (_phase == 2 && !_alignPending) { _vPos = _tPos; _vRot = _tRot; }
            // Body readings start 0.06 s after a clip change, so the new clip has already posed
            // the body.
            if (Time.time - _phaseStart > 0.06f)
            {
                try
                {
                    var rel = BodyRel(anim);
                    if (_needStart != null)
                    {
                        // The first reading of a clip's start is stored for good; later frames
                        // only refresh _lastRel.
                        BodySave(_needStart.name, true, rel);
                        _needStart = null;
                        // Entering the pose with an unknown start: once it is read, a correction
                        // eases from where the enter clip left the body.
                        if (_phase == 2 && _alignPending) AlignInto(_lastRel, rel);
                        else if (_phase == 3)
                        {
                            // An exit clip with an unknown start: once read, it is placed so the
                            // body starts where the seated body was. Its yaw is the target yaw,
                            // plus the seated body's yaw, minus the exit start's yaw.
                            _vRot = YawRot(_tRot.eulerAngles.y + _seatRel.yaw - rel.yaw);
                            _vPos = _tPos + _tRot * _seatRel.pos - _vRot * rel.pos;
                        }
                        _alignPending = false;
                    }
                    // The latest reading. StepPhase uses it as the body's offset at a clip's end.
                    _lastRel = rel;
                }
                catch (Exception e) { WarnOnce("body-rel", e); }
            }
            Vector3 p = _vPos;
            Quaternion q = _vRot;
            // Blends from the correction start toward the current placement over CorrectTime,
            // using the smoothstep c²(3 − 2c); halfway gives 0.5 and a quarter of the way gives
            // 0.156.
            float c = (Time.time - _corrT0) / CorrectTime;
            if (c < 1f)
            {
                c = c * c * (3f - 2f * c);
                p = Vector3.Lerp(_corrFromPos, p, c);
                q = Quaternion.Slerp(_corrFromRot, q, c);
            }
            // The approach from the body's pre-sit transform runs for the first 0.35 s after
            // sitting down and is applied on top of any correction.
            float a = Mathf.Clamp01((Time.time - _sitTime) / ApproachTime);
            if (a < 1f)
            {
                a = a * a * (3f - 2f * a);
                p = Vector3.Lerp(_fromPos, p, a);
                q = Quaternion.Slerp(_fromRot, q, a);
            }
            // Only the animator's object is moved; the player's root stays where SitDown
            // teleported it.
            anim.transform.SetPositionAndRotation(p, q);
            MuteUpperLayers(anim);
            HoldIdleParams(anim);
            try { FixSpeed(anim); }
            catch (Exception e) { _measureStage = 2; WarnOnce("fix-speed", e); }
            var pmc = player.PlayerMovementController;
            // Something else may re-enable movement while seated, so it is switched off again
            // every frame.
            if (pmc != null && pmc.CanMove) pmc.CanMove = false;
            StepPhase(player, anim);
        }

        /// <summary>
        /// True when the pose began before its clip's start offset was known. The correction then
        /// waits for that reading.
        /// </summary>
        private static bool _alignPending;
        private static int _phase;                // 0: standing, 1: sitting down, 2: in the pose, 3: standing up
        private static float _phaseStart;
        /// <summary>
        /// The time SitDown started; the approach blend runs from it.
        /// </summary>
        private static float _sitTime;
        /// <summary>
        /// The root's height above the ground at sit-down or dive start. StandUp and the dive code
        /// add it back.
        /// </summary>
        private static float _rootAbove;
        /// <summary>
        /// The pose clip. Phase 1 switches to it, and ChangeSitStyle replaces it.
        /// </summary>
        private static AnimationClip _mainClip;
        private static AnimationClip _needStart;  // learn where the body is at this clip's start
        private static AnimationClip _endClip;    // and where it is at this clip's end
        /// <summary>
        /// The loop played in flight after the dive's start clip, or null to keep the start clip.
        /// </summary>
        private static AnimationClip _diveLoop;
        private static Quaternion _vRot = Quaternion.identity;
        private static Quaternion _tRot = Quaternion.identity;
        private static Quaternion _corrFromRot = Quaternion.identity;
        /// <summary>
        /// A value long past makes the correction factor at least 1, so no blend runs.
        /// </summary>
        private static float _corrT0 = -10f;
        private static Vector3 _fromPos;
        private static Quaternion _fromRot;
        private static bool _exitDone;             // the stand-up clip played to its end
        /// <summary>
        /// The root's start on the board and its landing point, both lifted by _rootAbove.
        /// </summary>
        private static Vector3 _diveFrom, _diveTo;
        private static Quaternion _diveRot;
        /// <summary>
        /// StandUp ignores this; DiveEnd is the only thing that resets it.
        /// </summary>
        private static int _dive;                 // 0 none, 1 diving-start, 2 flight
        private static float _diveT0;

        /// <summary>
        /// Seconds of easing from the pre-sit transform onto the seat.
        /// </summary>
        private const float ApproachTime = 0.35f;
        /// <summary>
        /// Seconds of easing between the placements of one clip and the next.
        /// </summary>
        private const float CorrectTime = 0.4f;
        private static Vector3 _vPos;              // where the animated body is placed
        private static Vector3 _tPos;              // where the seat's pose puts it
        private static Vector3 _corrFromPos;       // where a correction starts from
        private static (Vector3 pos, float yaw) _lastRel = (Vector3.zero, 0f);
        /// <summary>
        /// The body reading at the moment stand-up began. The exit clip is placed from it.
        /// </summary>
        private static (Vector3 pos, float yaw) _seatRel = (Vector3.zero, 0f);

        /// <summary>
        /// Body offsets at the start and end of each clip, by name. They stay null until BodyLoad
        /// first runs.
        /// </summary>
        private static Dictionary<string, (Vector3 pos, float yaw)> _bodyStart, _bodyEnd;
        /// <summary>
        /// One tab-separated line per reading: clip name, start or end, x, z and yaw.
        /// </summary>
        private static string BodyFile => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "welvotra.waterparkseats.body.txt");
        /// <summary>
        /// LearnFromGuests saves at most once every 30 seconds, and only when _dirty is set.
        /// </summary>
        private static float _nextSave;
        private static bool _dirty;
        // The body's offset and facing relative to the animator's transform, on the ground plane.
        private static (Vector3 pos, float yaw) BodyRel(UnityEngine.Animator anim)
        {
            // Works in the animator object's frame, so the reading doesn't depend on where the
            // body was placed.
            var root = anim.transform;
            Vector3 p = Quaternion.Inverse(root.rotation) * (anim.bodyPosition - root.position);
            // Height is dropped; only the offset on the ground plane is kept.
            p.y = 0f;
            Vector3 f = Quaternion.Inverse(root.rotation) * (anim.bodyRotation * Vector3.forward);
            // Yaw is 0 when the body faces the animator's forward and grows toward its +x side.
            return (p, Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg);
        }
        /// <summary>
        /// A rotation about the vertical axis only.
        /// </summary>
        private static Quaternion YawRot(float y) => Quaternion.Euler(0, y, 0);
        private static void BodyLoad()
        {
            // Runs once. Later calls return as soon as the dictionaries exist.
            if (_bodyStart != null) return;
            _bodyStart = new Dictionary<string, (Vector3, float)>(); _bodyEnd = new Dictionary<string, (Vector3, float)>();
            try
            {
                if (!System.IO.File.Exists(BodyFile)) return;
                var ic = System.Globalization.CultureInfo.InvariantCulture;
                foreach (var line in System.IO.File.ReadAllLines(BodyFile))
                {
                    var f = line.Split('\t');
                    if (f.Length != 5) continue;
                    // A later line for the same clip and end replaces an earlier one. A line that
                    // fails to parse stops the rest of the file, but the entries already read are
                    // kept.
                    var v = (new Vector3(float.Parse(f[2], ic), 0f, float.Parse(f[3], ic)), float.Parse(f[4], ic));
                    (f[1] == "start" ? _bodyStart : _bodyEnd)[f[0]] = v;
                }
            }
            catch (Exception e) { WarnOnce("body-load", e); }
        }
        /// <summary>
        /// Records a clip's start or end offset in memory and appends it to the file.
        /// </summary>
        private static void BodySave(string clip, bool start, (Vector3 pos, float yaw) r)
        {
            BodyLoad();
            var d = start ? _bodyStart : _bodyEnd;
            // The first reading of a clip is kept for good, so a poor reading stays until the file
            // is edited.
            if (d.ContainsKey(clip)) return;
            d[clip] = r;
            Plugin.L.LogInfo($"Seats: body at the {(start ? "start" : "end")} of '{clip}': offset ({r.pos.x:0.00}, {r.pos.z:0.00}) m, facing {r.yaw:0}°");
            try
            {
                var ic = System.Globalization.CultureInfo.InvariantCulture;
                // Appends rather than rewrites, using invariant formatting so decimal points read
                // back the same on any locale.
                System.IO.File.AppendAllText(BodyFile,
                    string.Format(ic, "{0}\t{1}\t{2:0.###}\t{3:0.###}\t{4:0.#}\n", clip, start ? "start" : "end", r.pos.x, r.pos.z, r.yaw));
            }
            catch (Exception e) { WarnOnce("body-save", e); }
        }
        /// <summary>
        /// Returns false for a null clip or an offset not yet read.
        /// </summary>
        private static bool BodyGet(AnimationClip clip, bool start, out (Vector3 pos, float yaw) r)
        {
            BodyLoad(); r = default;
            return clip != null && (start ? _bodyStart : _bodyEnd).TryGetValue(clip.name, out r);
        }
        /// <summary>
        /// Places the enter clip so that its last frame puts the body where the main clip's first
        /// frame will, with the main clip on target. With either offset unknown, the enter clip
        /// sits on the target.
        /// </summary>
        private static void PlaceEnter(AnimationClip enter, AnimationClip main)
        {
            _vPos = _tPos; _vRot = _tRot;
            if (!BodyGet(enter, false, out var en) || !BodyGet(main, true, out var st)) return;
            // For example, a target yaw of 90, a main start yaw of 10 and an enter end yaw of 40
            // place the enter clip at yaw 60.
            _vRot = YawRot(_tRot.eulerAngles.y + st.yaw - en.yaw);
            // Puts the body at the main clip's start point and then takes off the enter clip's end
            // offset in its own rotation.
            _vPos = _tPos + _tRot * st.pos - _vRot * en.pos;
        }
        /// <summary>
        /// Finds the placement that keeps the body where the previous clip ended, given the next
        /// clip's start offset. It becomes the start of a correction, which HoldPose eases toward
        /// the target over CorrectTime.
        /// </summary>
        private static void AlignInto((Vector3 pos, float yaw) prevEnd, (Vector3 pos, float yaw) nextStart)
        {
            // The body's world point at the end of the previous clip.
            Vector3 atRef = _vPos + _vRot * prevEnd.pos;
            // Turned so the next clip's start facing matches the previous clip's end facing.
            var rot = YawRot(_vRot.eulerAngles.y + prevEnd.yaw - nextStart.yaw);
            _corrFromRot = rot;
            _corrFromPos = atRef - rot * nextStart.pos;
            _corrT0 = Time.time;
        }

        // When the sitting-down or standing-up clip has ended: switch to the pose, or stand up.
        private static void StepPhase(PlayerCharacter player, Animator anim)
        {
            if (_phase != 1 && _phase != 3) return;
            // Waits 0.15 s after the clip change, and never during a crossfade, so the normalized
            // time comes from the new clip.
            if (Time.time - _phaseStart < 0.15f || anim.IsInTransition(0)) return;
            float nt;
            try { nt = anim.GetCurrentAnimatorStateInfo(0).normalizedTime; } catch { nt = 1f; }
            // a deadline in case the clip's end is never reached
            bool timedOut = Time.time - _phaseStart > _clipLen * 12f + 1f;
            // Ends at 99% of the clip, or after 12 clip lengths plus 1 s; a 2 s clip times out
            // after 25 s.
            if (nt < 0.99f && !timedOut) return;
            // The last body reading becomes the clip's end offset, if none has been stored.
            if (_endClip != null) BodySave(_endClip.name, false, _lastRel);
            // Enter clip done: switch to the pose. With the pose's start known, a correction eases
            // from where the enter clip left the body, with the target restored afterwards.
            // Otherwise the frozen placement is kept, and HoldPose aligns once the start is read.
            // Exit clip done: move the placement to where the body ended and stand up.
            if (_phase == 1) { var pr = _lastRel; var frozenP = _vPos; var frozenQ = _vRot; _phase = 2; _vPos = _tPos; _vRot = _tRot; if (!ChangeClip(anim, _mainClip)) Plugin.L.LogWarning("Seats: could not switch from sitting down to the pose"); if (BodyGet(_mainClip, true, out var ns)) {var s0=(_vPos,_vRot); _vPos=frozenP; _vRot=frozenQ; AlignInto(pr, ns); _vPos=s0.Item1; _vRot=s0.Item2;} else {_needStart = _mainClip; _alignPending = true; _vPos = frozenP; _vRot = frozenQ; _corrT0 = -10f; _lastRel = pr;} _endClip = null; }
            else { var pr = _lastRel; _vPos += _vRot * pr.pos; _vRot = YawRot(_vRot.eulerAngles.y + pr.yaw); _exitDone = true; StandUp(player); }   // standing up: the player goes on from where the clip left the body
        }

        // Plays the kind's stand-up clip if it has one; otherwise stands up at once.
        private static void BeginStandUp(PlayerCharacter player, bool now)
        {
            AnimationClip exit = null;
            // An exit clip is used only for a non-immediate stand-up from the held pose, on a kind
            // that has one.
            if (!now && _phase == 2 && _kind != null && _kind.ExitClip != null) exit = FindClip(_kind.ExitClip);
            if (exit != null && ChangeClip(player.Animator, exit))
            {
                _phase = 3;
                _corrT0 = -10f;
                _endClip = exit;
                // The seated body's offset at this moment. HoldPose uses it too when the exit
                // start has to be read first.
                _seatRel = _lastRel;
                // Places the exit clip so its first frame puts the body where it sits now. Its yaw
                // is the target yaw, plus the seated yaw, minus the exit clip's start yaw.
                if (BodyGet(exit, true, out var st)) { _vRot = YawRot(_tRot.eulerAngles.y + _seatRel.yaw - st.yaw); _vPos = _tPos + _tRot * _seatRel.pos - _vRot * st.pos; }
                else _needStart = exit;
                return;
            }
            StandUp(player);
        }

        /// <summary>
        /// Undoes SitDown in order: restore the controller, restore the animator's local transform,
        /// free the seat, teleport the root, give back control, torso look-at and camera, then
        /// clear the state. Each step catches its own failure so the later ones still run.
        /// </summary>
        private static void StandUp(PlayerCharacter player)
        {
            // Does nothing unless a sit is active, so a second call is harmless.
            if (!_active) return;
            var kind = _kind;
            Animator anim = player.Animator;
            // The exit clip no longer plays once the controller is restored; StepPhase has already
            // moved _vPos to where it ended.
            try { PoseOff(anim); }
            catch (Exception e) { WarnOnce("pose-off", e); }
            try
            {
                if (anim != null)
                {
                    anim.applyRootMotion = _animRootMotion;
                    anim.transform.localPosition = _animLocalPos;
                    anim.transform.localRotation = _animLocalRot;
                }
            }
            catch (Exception e) { WarnOnce("anim-restore", e); }
            // Must run before the fields are cleared below, since it reads _si, _seat and _furn.
            ReleaseSpot();

            var pmc = player.PlayerMovementController;
            if (pmc != null)
            {
                Vector3 pos = _preRootPos;
                Quaternion rot = _preRootRot;
                // After a finished exit clip, the root goes where the clip left the body, lifted
                // by the saved ground gap and turned only about the vertical.
                if (_exitDone && kind != null && !kind.BackToStart)
                { pos = _vPos + Vector3.up * _rootAbove; rot = Quaternion.Euler(0, _vRot.eulerAngles.y, 0); }
                try { pmc.Teleport(pos, rot); } catch (Exception e) { WarnOnce("teleport-back", e); }
                // If UpdateControlState fails, movement is switched back on directly.
                try { pmc.UpdateControlState(); }
                catch { try { pmc.CanMove = true; } catch { } }
            }
            try { player.SetTorsoLookAtSuppressed(false); } catch { }
            var cam = player.CameraSystem;
            if (cam != null && _camSaved && _prevCam != CameraSystem.ECameraMode.THIRD_PERSON)
            {
                try { cam.SwitchCameraMode(_prevCam, applySmoothing: false, saveToStack: true, autoPop: false); }
                catch (Exception e) { WarnOnce("camera-back", e); }
            }
            // The same wetness value is set on leaving as on entering.
            if (kind != null && kind.Wet) SetWet(player, 1f);
            // Resets the phase to standing and clears the sit state, so the next sit starts fresh.
            _active = false; _si = null; _furn = null; _kind = null; _camSaved = false; _phase = 0; _exitDone = false;
            Plugin.L.LogInfo("Seats: stood up");
        }

        // ---------- reset ----------

        // Gives the seat back, unless a guest has taken it meanwhile.
        private static void ReleaseSpot()
        {
            // A stock slot becomes available again only if this code took it and no NPC has
            // claimed it meanwhile.
            try { if (_markedTaken && _si != null) { var l = _si.Interactors[_seat]; if (l != null && l.CurrentNPC == null) l.IsAvailable = true; } }
            catch { }
            // A sofa seat flag is cleared whenever its index is in range.
            try { if (_furn != null && _seat >= 0 && _seat < _furn.Taken.Length) _furn.Taken[_seat] = false; }
            catch { }
            _markedTaken = false;
        }

        /// <summary>
        /// Drops all meditation, menu, dive, controller and sit state, and frees the seat. It does
        /// not touch the animator, movement or camera.
        /// </summary>
        private static void ForceReset()
        {
            _med = false; _menuOpen = false; _medPairs.Clear(); _dive = 0;
            _ctrlSwapped = false; _aoc = null; _aocBasePtr = IntPtr.Zero; _origCtrl = null;
            ReleaseSpot();
            _active = false; _si = null; _furn = null; _kind = null; _camSaved = false; _phase = 0; _exitDone = false;
        }

        // ---------- helpers ----------

        private static Quaternion VisualRot(Transform t)
        {
            // The visual rotation from MirrorUtility; if that throws, the transform's plain
            // rotation is used.
            try { return MirrorUtility.GetVisualRotation(t); }
            catch (Exception e) { WarnOnce("mirror", e); return t.rotation; }
        }

        // How high the player's root is above the ground below it.
        private static float RootAboveGround(PlayerCharacter player)
        {
            // Casts down 4 m from 0.5 m above the root and keeps the nearest surface that is not
            // part of the player.
            try
            {
                var t = player.transform;
                float best = float.MaxValue;
                foreach (var h in Physics.RaycastAll(t.position + Vector3.up * 0.5f, Vector3.down, 4f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null || h.collider.transform.IsChildOf(t)) continue;
                    best = Mathf.Min(best, t.position.y - h.point.y);
                }
                // Only gaps between -0.2 m and 1.5 m are accepted. A root 0.1 m above the floor
                // returns 0.1.
                if (best < float.MaxValue && best > -0.2f && best < 1.5f) return best;
            }
            catch { }
            // The fallback gap when nothing usable was hit, or an exception occurred.
            return 0.4f;
        }

        private static void SetWet(PlayerCharacter player, float value)
        {
            try
            {
                // Searches the player's children, inactive ones included.
                var wet = player.GetComponentInChildren<PlayerWetnessSystem>(true);
                if (wet != null) wet.ForceSetWetness(value);
            }
            catch (Exception e) { WarnOnce("wet", e); }
        }

        // A clip by name, from the guests' animators.
        private static AnimationClip FindClip(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Checks the cache first; an entry whose clip has been destroyed compares as null and
            // leads to a new search.
            if (Clips.TryGetValue(name, out var clip) && clip != null) return clip;
            // Scans the guests' controllers one at a time until the name turns up. With no guests
            // loaded, it returns null.
            foreach (var o in UnityEngine.Object.FindObjectsByType(Il2CppType.Of<CayplayAI.AIBrain>(), FindObjectsSortMode.None))
            {
                var brain = o.TryCast<CayplayAI.AIBrain>();
                AddClips(brain != null && brain.Animator != null ? brain.Animator.runtimeAnimatorController : null);
                if (Clips.TryGetValue(name, out clip) && clip != null) return clip;
            }
            return null;
        }

        // ---------- learning poses from guests ----------

        // Records the clip and the offset from the spot of guests resting on each kind of spot.
        private static void LearnFromGuests()
        {
            foreach (var si in Spots)
                if (si != null)
                {
                    var k = KindOf(si);
                    // Spots with no kind, and dive spots, never teach anything.
                    if (k == null || k.Dive) continue;
                    // Kinds with 20 samples are skipped entirely.
                    if (!LearnedByType.TryGetValue(k.Type, out var seen) || seen.Samples < 20)
                    {
                        var ls = si.Interactors;
                        if (ls == null) continue;
                        for (int i = 0; i < ls.Count; i++)
                        {
                            var iv = ls[i];
                            var ch = iv?.CurrentNPC; var spot = iv?.InteractionPosition;
                            if (ch == null || spot == null) continue;
                            var anim = ch.Animator;
                            if (anim == null || !anim.isActiveAndEnabled) continue;
                            // Guests farther than 1 m from the spot are still walking there. For
                            // example, 0.8 m passes (0.64 < 1), while 1.1 m is skipped.
                            if ((ch.transform.position - spot.position).sqrMagnitude > 1.0f) continue;   // not at the spot yet
                            float speed = 0f;
                            try { speed = anim.GetFloat("Speed"); } catch { }
                            // A moving guest is skipped; failing to read Speed counts as standing
                            // still.
                            if (speed > 0.05f) continue;
                            var cur = anim.GetCurrentAnimatorStateInfo(0);
                            if (anim.IsInTransition(0)) continue;   // crossfade samples are blends of two clips
                            // Non-looping states count only once they have played to their end and
                            // hold there.
                            if (!cur.loop && cur.normalizedTime < 1f) continue;   // movement one-shots
                            // the clip with the strongest blend weight
                            string name = null; float w = 0f;
                            foreach (var ci in anim.GetCurrentAnimatorClipInfo(0))
                                if (ci.clip != null && ci.weight > w) { w = ci.weight; name = ci.clip.name; }
                            // The dominant clip must carry at least 90% of the blend weight.
                            if (name == null || w < 0.9f) continue;
                            // Walking, turning and standing clips show no resting pose.
                            if (IsLocomotion(name)) continue;
                            AddClips(anim.runtimeAnimatorController);
                            // Offsets are stored in the spot's visual frame, the same frame
                            // SpotPose uses when applying them.
                            var invRot = Quaternion.Inverse(VisualRot(spot));
                            var root = anim.transform;
                            Vector3 rel = invRot * (root.position - spot.position);
                            Quaternion rq = invRot * root.rotation;
                            if (!LearnedByType.TryGetValue(k.Type, out var la))
                                LearnedByType[k.Type] = la = new Learned();
                            // A new entry takes the first clip seen. A different clip replaces it
                            // only while fewer than 3 samples exist; after that, other clips just
                            // add to the sample count.
                            if (la.Clip == null || (la.Clip != name && la.Samples < 3))
                            {
                                Plugin.L.LogInfo($"Seats: learned from guest '{ch.gameObject.name}' on {k.Type}: clip '{name}', offset {rel}");
                                la.Clip = name; la.Pos = rel; la.Rot = rq; _dirty = true;
                            }
                            else if (la.Clip == name)   // refine it with later guests
                            {
                                // Readings within 2 cm (0.0004 is 0.02 squared) are left alone;
                                // others pull the stored pose 30% of the way toward the new
                                // reading.
                                if ((la.Pos - rel).sqrMagnitude > 0.0004f)
                                { la.Pos = Vector3.Lerp(la.Pos, rel, 0.3f); la.Rot = Quaternion.Slerp(la.Rot, rq, 0.3f); _dirty = true; }
                            }
                            // Every accepted guest counts, whether or not it changed the pose.
                            la.Samples++;
                        }
                    }
                }
            // Saves at most once every 30 seconds, and only after a change.
            if (_dirty && Time.unscaledTime >= _nextSave)
            {
                _dirty = false;
                _nextSave = Time.unscaledTime + 30f;
                Save();
            }
        }

        /// <summary>
        /// A case-insensitive substring test, plus an exact match for the standing idle clip.
        /// </summary>
        private static bool IsLocomotion(string clip)
        {
            string l = clip.ToLowerInvariant();
            return l.Contains("walk") || l.Contains("run") || l.Contains("jog") || l == "standidle" || l.Contains("turn") || l.Contains("idle_n");
        }

        /// <summary>
        /// Each line is type|clip|x,y,z|x,y,z,w; lines starting with '#' are skipped.
        /// </summary>
        private static void Load()
        {
            try
            {
                if (!System.IO.File.Exists(LearnedFile)) return;
                foreach (var line in System.IO.File.ReadAllLines(LearnedFile))
                {
                    var f = line.Split('|');
                    // Lines with fewer than four fields are skipped. A number that fails to parse
                    // stops the rest of the file, keeping the entries already read.
                    if (f.Length < 4 || line.StartsWith("#")) continue;
                    var p = f[2].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    var r = f[3].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    // A later line for the same type replaces an earlier one.
                    LearnedByType[f[0]] = new Learned { Clip = f[1], Pos = new Vector3(p[0], p[1], p[2]), Rot = new Quaternion(r[0], r[1], r[2], r[3]), Samples = 1 };
                }
                Plugin.L.LogInfo($"Seats: loaded {LearnedByType.Count} learned poses");
            }
            catch (Exception e) { Plugin.L.LogWarning($"Seats: learned.txt unreadable: {e.Message}"); }
        }

        /// <summary>
        /// Rewrites the whole file from LearnedByType, with a header line that Load skips.
        /// </summary>
        private static void Save()
        {
            try
            {
                // Creates the config subfolder if needed before writing.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LearnedFile));
                var ic = CultureInfo.InvariantCulture;
                var lines = new List<string> { "# type|clip|pos x,y,z|rot x,y,z,w  (guest pose relative to the interaction spot; learned automatically)" };
                foreach (var kv in LearnedByType)
                {
                    var l = kv.Value;
                    lines.Add($"{kv.Key}|{l.Clip}|{l.Pos.x.ToString("0.####", ic)},{l.Pos.y.ToString("0.####", ic)},{l.Pos.z.ToString("0.####", ic)}"
                              + $"|{l.Rot.x.ToString("0.#####", ic)},{l.Rot.y.ToString("0.#####", ic)},{l.Rot.z.ToString("0.#####", ic)},{l.Rot.w.ToString("0.#####", ic)}");
                }
                System.IO.File.WriteAllLines(LearnedFile, lines);
            }
            catch (Exception e) { WarnOnce("save", e); }
        }

        /// <summary>
        /// Logs only the first failure for each key, so an error that repeats every frame doesn't
        /// flood the log.
        /// </summary>
        private static void WarnOnce(string key, Exception e)
        {
            if (Warned.Add(key)) Plugin.L.LogWarning($"Seats ({key}): {e.Message}");
        }

        // ---------- a dive into the water ----------

        // Start clip and its loop, picked at random.
        private static readonly (string start, string loop)[] DiveStyles =
        {
            ("dive1_start", "dive1_loop"),
            ("Root_male|rig_dive2_start", "rig_dive2_loop"),
            ("rig_dive3_start", "rig_dive3_loop"),
            ("Root_male|rig_dive4_start", "rig_dive4_loop"),
            ("ShortDive", null),
        };

        // Puts the player on the board's dive position and starts the dive clip.
        private static bool DiveStart(PlayerCharacter player, SimpleInteraction si)
        {
            // Gets the diving component of the interaction; a different interaction type gives
            // null and no dive spots.
            var dive = si.TryCast<DivingInteraction>();
            Transform spot = null;
            try
            {
                var sps = dive != null ? dive.DivingSpots : null;
                // Uses the first dive spot that has a position.
                if (sps != null) foreach (var dp in sps) if (dp != null && dp.DivePosition != null) { spot = dp.DivePosition; break; }   // the first spot with a position
            }
            catch (Exception e) { WarnOnce("dive-spots", e); }
            if (spot == null) { Plugin.L.LogWarning($"Seats: diving board '{si.gameObject.name}' has no dive position"); return false; }

            AnimationClip clip = null, loopClip = null;
            // Up to 8 random picks of a style whose start clip is loaded. A style with no loop, or
            // whose loop isn't loaded, keeps playing its start clip in flight.
            for (int attempt = 0; attempt < 8 && clip == null; attempt++)
            {
                var (s, l) = DiveStyles[UnityEngine.Random.Range(0, DiveStyles.Length)];
                clip = FindClip(s);
                loopClip = l != null ? FindClip(l) : null;
            }
            if (clip == null) { Plugin.L.LogWarning("Seats: no dive clip found (no guest animator loaded yet?)"); return false; }

            var anim = player.Animator;
            if (anim == null) return false;
            var tr = anim.transform;
            // Saves the animator object's transform so that DiveEnd can restore it.
            _animLocalPos = tr.localPosition; _animLocalRot = tr.localRotation; _animRootMotion = anim.applyRootMotion;
            if (!PoseOn(anim, clip)) return false;
            anim.applyRootMotion = false;

            var pt = player.transform;
            _preRootPos = pt.position; _preRootRot = pt.rotation;
            // the jump goes the way the dive position faces
            Vector3 fwd = VisualRot(spot) * Vector3.forward;
            // The facing is flattened; a vertical or zero direction falls back to the player's
            // forward.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-6f) fwd = pt.forward;
            fwd.Normalize();
            _diveRot = Quaternion.LookRotation(fwd, Vector3.up);
            _rootAbove = RootAboveGround(player);
            // The root stands on the dive position, kept the same height above it as above the
            // ground now.
            _diveFrom = spot.position + Vector3.up * _rootAbove;
            // The landing comes from DiveLanding, lifted by the same ground gap.
            _diveTo = DiveLanding(spot.position, fwd) + Vector3.up * _rootAbove;
            _diveLoop = loopClip;

            try
            {
                var pmc = player.PlayerMovementController;
                if (pmc != null)
                {
                    pmc.CanMove = false; pmc.LockCameraControl = false;
                    pmc.Teleport(_diveFrom, _diveRot);
                }
                var cam = player.CameraSystem;
                if (cam != null)
                {
                    _prevCam = cam.CurrentCameraMode;
                    _camSaved = true;
                    if (_prevCam != CameraSystem.ECameraMode.THIRD_PERSON)
                        cam.SwitchCameraMode(CameraSystem.ECameraMode.THIRD_PERSON, applySmoothing: false, saveToStack: true, autoPop: false);
                }
                try { player.SetTorsoLookAtSuppressed(true); }
                catch (Exception e) { WarnOnce("torso", e); }
            }
            catch (Exception e)
            {
                Plugin.L.LogError($"Seats: dive start failed: {e}");
                // _dive is set first, because DiveEnd does nothing at 0. It undoes the controller
                // swap and sends the player back to where they stood.
                _dive = 1; DiveEnd(player, true);
                return false;
            }
            // _phaseStart starts the board stage and its deadline in DiveTick.
            _dive = 1; _phaseStart = Time.time;
            Plugin.L.LogInfo($"Seats: dive from '{si.gameObject.name}' with '{clip.name}'{(loopClip != null ? " + '" + loopClip.name + "'" : "")}, landing {_diveTo}");
            return true;
        }

        // Where the dive ends: a metre above the lowest surface found below a point ahead of the board.
        private static Vector3 DiveLanding(Vector3 from, Vector3 fwd)
        {
            // The point 3.5 m ahead of the dive position along the facing.
            Vector3 ahead = from + fwd * DiveAhead;
            float lowest = float.MaxValue;
            Vector3 hit = default;
            // Casts down 20 m from 0.5 m above the point ahead and keeps the lowest hit.
            foreach (var h in Physics.RaycastAll(ahead + Vector3.up * 0.5f, Vector3.down, 20f, -1, QueryTriggerInteraction.Ignore))
            {
                if (h.point.y < lowest) { lowest = h.point.y; hit = h.point; }
            }
            // With no hit, the landing is 3 m below the point ahead.
            if (!(lowest < float.MaxValue)) return ahead + Vector3.down * 3f;
            return hit + Vector3.up * 1f;
        }

        /// <summary>
        /// Seconds of flight from the board to the landing.
        /// </summary>
        private const float DiveFlight = 0.9f;
        /// <summary>
        /// The height added at the middle of the flight, in metres.
        /// </summary>
        private const float DiveApex = 0.9f;
        private const float DiveAhead = 3.5f;

        /// <summary>
        /// Runs every frame of a dive. Stage 1 holds the body on the board while the start clip
        /// plays; stage 2 moves the root along an arc and ends the dive on arrival.
        /// </summary>
        private static void DiveTick(PlayerCharacter player)
        {
            var anim = player.Animator;
            if (anim == null) { DiveEnd(player, true); return; }
            MuteUpperLayers(anim);
            HoldIdleParams(anim);
            try { FixSpeed(anim); }
            catch (Exception e) { _measureStage = 2; WarnOnce("fix-speed", e); }
            var pmc = player.PlayerMovementController;
            if (pmc != null && pmc.CanMove) pmc.CanMove = false;

            if (_dive == 1)   // the start clip plays on the board
            {
                // The animator object sits the ground gap below the root, so the feet stay on the
                // board.
                anim.transform.SetPositionAndRotation(_diveFrom - Vector3.up * _rootAbove, _diveRot);
                float nt;
                try { nt = anim.GetCurrentAnimatorStateInfo(0).normalizedTime; } catch { nt = 1f; }
                // The start clip ends at 90% of its time, or after 12 clip lengths plus 1 s, never
                // during a crossfade and never in the first 0.15 s.
                if (Time.time - _phaseStart > 0.15f && !anim.IsInTransition(0)
                    && (nt >= 0.9f || Time.time - _phaseStart > _clipLen * 12f + 1f))   // whole-clip deadline
                {
                    // Without a loop clip, the start clip goes on playing through the flight.
                    if (_diveLoop != null) ChangeClip(anim, _diveLoop);
                    _dive = 2; _diveT0 = Time.time;
                }
                return;
            }
            // the flight: an arc from the board to the landing point
            float p = Mathf.Clamp01((Time.time - _diveT0) / DiveFlight);
            // A straight line plus a parabola 4p(1 − p) times the apex height. At p = 0.5 it is
            // 0.9 m above the midpoint, and at both ends it adds nothing.
            Vector3 pos = Vector3.Lerp(_diveFrom, _diveTo, p) + Vector3.up * (DiveApex * 4f * p * (1f - p));
            try { if (pmc != null) pmc.Teleport(pos, _diveRot); }
            catch (Exception e) { WarnOnce("dive-move", e); }
            // The root and the animator object move together, so the body follows the arc.
            anim.transform.SetPositionAndRotation(pos - Vector3.up * _rootAbove, _diveRot);
            if (p >= 1f) DiveEnd(player, false);
        }

        /// <summary>
        /// Ends or cancels a dive: restore the controller and animator transform, optionally return
        /// to the board's start, and give back control, torso look-at and camera.
        /// </summary>
        private static void DiveEnd(PlayerCharacter player, bool backToStart)
        {
            // Does nothing unless a dive is running, so a repeated call is harmless.
            if (_dive == 0) return;
            _dive = 0;
            var anim = player.Animator;
            try { PoseOff(anim); }
            catch (Exception e) { WarnOnce("pose-off", e); }
            try
            {
                if (anim != null)
                {
                    anim.applyRootMotion = _animRootMotion;
                    anim.transform.localPosition = _animLocalPos;
                    anim.transform.localRotation = _animLocalRot;
                }
            }
            catch (Exception e) { WarnOnce("anim-restore", e); }
            var pmc = player.PlayerMovementController;
            if (pmc != null)
            {
                // Only a cancelled dive returns the player to where they stood; a finished one
                // leaves them at the landing point.
                if (backToStart) { try { pmc.Teleport(_preRootPos, _preRootRot); } catch { } }
                try { pmc.UpdateControlState(); }
                catch { try { pmc.CanMove = true; } catch { } }
            }
            try { player.SetTorsoLookAtSuppressed(false); } catch { }
            var cam = player.CameraSystem;
            if (cam != null && _camSaved && _prevCam != CameraSystem.ECameraMode.THIRD_PERSON)
            {
                try { cam.SwitchCameraMode(_prevCam, applySmoothing: false, saveToStack: true, autoPop: false); }
                catch (Exception e) { WarnOnce("camera-back", e); }
            }
            _camSaved = false;
            Plugin.L.LogInfo(backToStart ? "Seats: dive cancelled" : "Seats: dive done, in the water");
        }

        // ---------- C: the radial menu ----------

        private static bool _menuOpen;
        /// <summary>
        /// Mouse movement summed since the menu opened, capped at 200 pixels.
        /// </summary>
        private static Vector2 _menuVec;
        /// <summary>
        /// The camera lock state from before the menu opened; CloseMenu restores it.
        /// </summary>
        private static bool _menuCamWasLocked;
        private static GUIStyle _boxStyle;
        private static GUIStyle _hintStyle;
        /// <summary>
        /// PickGameFont runs only once, and a null result leaves the default skin font.
        /// </summary>
        private static Font _gameFont;
        private static bool _fontLooked;

        private static readonly List<MenuItem> _menu = new List<MenuItem>();
        /// <summary>
        /// The sector under the mouse, or -1 while the mouse is still near the centre.
        /// </summary>
        private static int _menuSel = -1;

        /// <summary>
        /// The sitting styles offered in the menu, as clip name, Russian label and English label.
        /// </summary>
        private static readonly (string clip, string ru, string en)[] SitChoices =
        {
            ("Customer_Sit_Chair_Idle", "Ровно", "Upright"),
            ("Customer_Sit_Chair_Idle_LeanBack", "Откинуться", "Lean back"),
            ("Customer_Sit_Chair_Idle_CrossLegs", "Нога на ногу", "Legs crossed"),
        };

        // The sector a mouse direction points at, clockwise from the top.
        private static int Sector(Vector2 v, int n)
        {
            // Measures clockwise from straight up: x is the sine side and y the cosine side.
            float ang = Mathf.Atan2(v.x, v.y) * Mathf.Rad2Deg;
            if (ang < 0f) ang += 360f;
            // Rounding centres each sector on its item. With 4 items, a direction of (1, 0.2) is
            // about 79°, 79 / 90 rounds to 1, and the item on the right is chosen.
            return Mathf.RoundToInt(ang / (360f / n)) % n;
        }

        /// <summary>
        /// Builds one of three menus. While meditating, only standing up. While sitting, the styles
        /// (once the pose is held) and standing up. Otherwise, meditation and the free poses.
        /// Camera control is locked while the menu is open.
        /// </summary>
        private static void OpenMenu(PlayerCharacter player)
        {
            _menu.Clear();
            if (_med) _menu.Add(new MenuItem { Ru = "Встать", En = "Stand up", Run = MeditateStop });
            else if (_active)
            {
                // Styles are offered only on sitting kinds and only in the held pose, never while
                // sitting down or standing up.
                if (_kind != null && _kind.Sit && _phase == 2)
                    foreach (var (clip, ru, en) in SitChoices)
                        _menu.Add(new MenuItem { Ru = ru, En = en, Current = _clipName == clip, Run = p => ChangeSitStyle(p, clip) });
                // Checked again when picked, since the state may have changed while the menu was
                // open.
                _menu.Add(new MenuItem { Ru = "Встать", En = "Stand up", Run = p => { if (_active && _phase != 3) BeginStandUp(p, false); } });
            }
            else
            {
                // Meditation is always the first item, so it sits at the top of the circle.
                _menu.Add(new MenuItem { Ru = "Медитация", En = "Meditate", Run = MeditateStart });
                foreach (var (enter, loop, exit, poseRu, poseEn) in FreePoses)
                {
                    // The pose tuple is copied into a local variable so that each lambda holds its
                    // own pose's clips.
                    var pose = (enter, loop, exit, poseRu, poseEn);
                    _menu.Add(new MenuItem { Ru = poseRu, En = poseEn, Run = p => PoseInPlace(p, pose.enter, pose.loop, pose.exit) });
                }
            }
            // An empty menu never opens.
            if (_menu.Count == 0) return;
            _menuOpen = true; _menuVec = Vector2.zero; _menuSel = -1;
            // Locks camera control so that mouse movement steers the selection instead of the
            // view.
            try { var pmc = player.PlayerMovementController; if (pmc != null) { _menuCamWasLocked = pmc.LockCameraControl; pmc.LockCameraControl = true; } }
            catch (Exception e) { WarnOnce("menu-cam", e); }
        }

        /// <summary>
        /// Restores camera control to what it was before opening; closing twice does nothing.
        /// </summary>
        private static void CloseMenu(PlayerCharacter player)
        {
            if (!_menuOpen) return;
            _menuOpen = false; _menuSel = -1;
            try { var pmc = player.PlayerMovementController; if (pmc != null) pmc.LockCameraControl = _menuCamWasLocked; }
            catch { }
        }

        /// <summary>
        /// Runs every frame. While closed, it watches for C; while open, it tracks the mouse,
        /// cancels on Esc or right click, and runs the selected item when C is released.
        /// </summary>
        private static void MenuTick(PlayerCharacter player)
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            if (!_menuOpen)
            {
                // Opens only on the frame C goes down.
                if (!kb.cKey.wasPressedThisFrame) return;
                // An unlocked cursor means a menu or UI has the mouse, so the radial menu stays
                // closed.
                if (Cursor.lockState != CursorLockMode.Locked) return;            // not in the game view
                // Holding an item blocks only the standing menu; while seated or meditating the
                // menu always opens.
                if (!_active && !_med && IsHoldingItem(player)) return;
                OpenMenu(player);
                return;
            }
            var mouse = Mouse.current;
            if (mouse != null)
            {
                _menuVec += mouse.delta.ReadValue();
                // Capped so the selection can be turned to another sector without undoing a long
                // overshoot.
                if (_menuVec.magnitude > 200f) _menuVec = _menuVec.normalized * 200f;
            }
            // Beyond 35 pixels from the centre, a sector is selected; inside it, releasing C
            // selects nothing.
            _menuSel = _menuVec.magnitude > 35f && _menu.Count > 0 ? Sector(_menuVec, _menu.Count) : -1;
            // Esc or right click closes without running anything.
            if (kb.escapeKey.wasPressedThisFrame || mouse != null && mouse.rightButton.wasPressedThisFrame)
            { CloseMenu(player); return; }
            // releasing C picks the selected item
            if (!kb.cKey.isPressed)
            {
                int sel = _menuSel;
                // Copied before closing, since the item's action may open something that changes
                // the menu.
                var items = _menu.ToArray();
                CloseMenu(player);
                if (sel >= 0 && sel < items.Length)
                    try { items[sel].Run(player); }
                    catch (Exception e) { Plugin.L.LogError($"Seats: menu action failed: {e}"); }
            }
        }

        /// <summary>
        /// Switches the held pose to another sitting clip in place, without standing up.
        /// </summary>
        private static void ChangeSitStyle(PlayerCharacter player, string clipName)
        {
            // Works only in the held pose, never while sitting down or standing up.
            if (!_active || _phase != 2) return;
            var clip = FindClip(clipName);
            if (clip == null) { Plugin.L.LogWarning($"Seats: clip '{clipName}' not found"); return; }
            _mainClip = clip;
            // Offsets are reset first and restored below only if the new clip is the learned one.
            _poseOffset = Vector3.zero; _poseRot = Quaternion.identity;
            _vPos = _tPos; _vRot = _tRot; _corrT0 = -10f;
            // An unknown start offset makes HoldPose read it first, then ease from there; a known
            // one eases at once from where the current clip holds the body.
            if (!BodyGet(clip, true, out var st)) { _needStart = clip; _alignPending = true; _vPos = _tPos; _vRot = _tRot; }
            else AlignInto(_lastRel, st);
            if (_kind != null && LearnedByType.TryGetValue(_kind.Type, out var la) && la.Clip == clip.name)
            { _poseOffset = la.Pos; _poseRot = la.Rot; }   // the learned offset belongs to the learned clip
            if (ChangeClip(player.Animator, clip))
                Plugin.L.LogInfo($"Seats: sitting style -> '{clip.name}'");
        }

        // ---------- free poses: lean against a wall or the railing ----------

        private static readonly (string enter, string loop, string exit, string ru, string en)[] FreePoses =
        {
            ("Leaning_BackToWall_Start", "Leaning_BackToWall_Loop", "Leaning_BackToWall_End", "Прислониться к стене", "Lean on a wall"),
            ("Leaning_Railing_BothArms_Start", "Leaning_Railing_BothArms_Loop", "Leaning_Railing_BothArms_End", "Облокотиться", "Lean on a railing"),
        };

        // A pose on the spot the player stands on, facing the way they face.
        private static void PoseInPlace(PlayerCharacter player, string enter, string loop, string exit)
        {
            // Builds a one-seat free Furn where the player stands, facing their flattened forward
            // direction, and a throwaway Kind with the pose's clips. Both go through the same
            // SitDown path as a seat.
            if (_active || _med) return;
            var t = player.transform;
            Vector3 fwd = t.forward;
            fwd.y = 0f;
            float above = RootAboveGround(player);
            // The point is lowered by the ground gap so that SitDown's lift puts the root back
            // where it was.
            var f = new Furn { Free = true, WorldPos = t.position - Vector3.up * above, WorldFwd = fwd, Local = new Vector3[1], Taken = new bool[1] };
            // Not in Kinds, so it is never learned from guests, and without styles the loop clip
            // is always the pose.
            var k = new Kind { Type = "Pose", PromptRu = "", PromptEn = "", DefaultClip = loop, EnterClip = enter, ExitClip = exit };
            // With no interaction, SitDown marks the Furn's own Taken flag.
            SitDown(player, k, null, 0, f);
        }

        // ---------- drawing the menu ----------

        public static void DrawMenu()
        {
            if (!_menuOpen || _menu.Count == 0) return;
            // Sizes are given for 1080 pixels of screen height and scaled from there; at 1440 the
            // scale is 1.333.
            float scale = Screen.height / 1080f;
            // The styles are built once, on the first draw, since GUI.skin is only available
            // during OnGUI.
            if (_boxStyle == null)
            {
                if (!_fontLooked) { _fontLooked = true; _gameFont = PickGameFont(); }
                _boxStyle = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontStyle = FontStyle.Bold };
                _hintStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                if (_gameFont != null) { _boxStyle.font = _gameFont; _hintStyle.font = _gameFont; }
            }
            _boxStyle.fontSize = Mathf.RoundToInt(26f * scale);
            _hintStyle.fontSize = Mathf.RoundToInt(20f * scale);
            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.5f;
            // Items sit on a circle of 230 scaled pixels around the screen centre.
            float radius = 230f * scale;
            float w = 250f * scale;
            float h = 72f * scale;
            int n = _menu.Count;
            Color old = GUI.color;
            for (int i = 0; i < n; i++)
            {
                // Item 0 is at the top and the rest follow clockwise. Screen y grows downward,
                // hence the minus on the cosine; this is the order Sector uses.
                float ang = i * Mathf.PI * 2f / n;
                float x = cx + Mathf.Sin(ang) * radius;
                float y = cy - Mathf.Cos(ang) * radius;
                bool sel = i == _menuSel;
                float grow = sel ? 1.12f : 1f;
                var rect = new Rect(x - w * grow * 0.5f, y - h * grow * 0.5f, w * grow, h * grow);
                // Gold for the selected item, light blue for the current sitting style, and
                // near-opaque white otherwise.
                GUI.color = sel ? new Color(1f, 0.82f, 0.15f, 1f) : _menu[i].Current ? new Color(0.55f, 0.85f, 1f, 1f) : new Color(1f, 1f, 1f, 0.92f);
                GUI.Box(rect, _ru ? _menu[i].Ru : _menu[i].En, _boxStyle);
                if (sel) GUI.Box(rect, _ru ? _menu[i].Ru : _menu[i].En, _boxStyle);
            }
            GUI.color = Color.white;
            // The hint sits at the centre of the ring.
            GUI.Label(new Rect(cx - 220f * scale, cy - 30f * scale, 440f * scale, 60f * scale), _ru ? "Отпустите C, чтобы выбрать" : "Release C to choose", _hintStyle);
            GUI.color = old;
        }

        // The first loaded font that isn't one of Unity's built-in ones.
        private static Font PickGameFont()
        {
            try
            {
                Font found = null;
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Font>()))
                {
                    var f = o.TryCast<Font>();
                    if (f == null) continue;
                    string name = f.name ?? "";
                    // Skips unnamed fonts and names containing "Arial" or "LegacyRuntime"; the
                    // first other font found is used.
                    if (name.Length != 0 && !name.Contains("Arial") && !name.Contains("LegacyRuntime")) { found = f; break; }
                }
                Plugin.L.LogInfo($"Seats: menu font = {(found != null ? found.name : "default")}");
                return found;
            }
            catch (Exception e) { WarnOnce("font", e); return null; }
        }

        // ---------- meditation ----------

        private static bool _med;
        /// <summary>
        /// Set when meditation saved the camera mode; MeditateStop restores it only then.
        /// </summary>
        private static bool _medCamSaved;
        private static bool _medDiag;
        private static CameraSystem.ECameraMode _medPrevCam;
        /// <summary>
        /// The animator found by FindYogi.
        /// </summary>
        private static Animator _yogi;
        private static Transform _medYogiHip;
        private static Transform _medPlayerHip;
        /// <summary>
        /// Transform pairs for meditation, matched by bone name. ForceReset empties the list.
        /// </summary>
        private static readonly List<(Transform yogi, Transform player)> _medPairs = new List<(Transform, Transform)>();

        // The animator running the meditation controller.
        private static Animator FindYogi()
        {
            // Returns the first animator whose controller is named "AC_Yogi", or null when there
            // is none.
            foreach (var o in UnityEngine.Object.FindObjectsByType(Il2CppType.Of<Animator>(), FindObjectsSortMode.None))
            {
                var a = o.TryCast<Animator>();
                if (a == null) continue;
                var c = a.runtimeAnimatorController;
                if (c == null || c.name != "AC_Yogi") continue;
                return a;
            }
            return null;
        }

        // A bone's name for matching between rigs: lower case, without a namespace prefix before
        // the last ':', without common rig prefixes, letters and digits only.
        private static string BoneKey(string n)
        {
            // Empty or null names give an empty key.
            if (string.IsNullOrEmpty(n)) return "";
            n = n.ToLowerInvariant();
            int c = n.LastIndexOf(':');
            if (c >= 0) n = n.Substring(c + 1);
            // Only the first matching prefix is removed. For example, "Rig:Bip01 Spine1" becomes
            // "bip01 spine1", then "spine1".
            foreach (var pre in new[] { "cc_base_", "bip01_", "bip01 ", "bip001 ", "def-", "def_" })
                if (n.StartsWith(pre)) { n = n.Substring(pre.Length); break; }
            var b = new System.Text.StringBuilder(n.Length);
            // Keeps only letters and digits, so "l_thigh" and "L Thigh" both give "lthigh".
            foreach (var ch in n) if (char.IsLetterOrDigit(ch)) b.Append(ch);
            return b.ToString();
        }

        /// <summary>
        /// Ends meditation: gives back movement, torso look-at and the saved camera mode.
        /// </summary>
        private static void MeditateStop(PlayerCharacter player)
        {
            // Does nothing unless meditating, so repeated calls are harmless.
            if (!_med) return;
            _med = false;
            var pmc = player.PlayerMovementController;
            if (pmc != null) { try { pmc.UpdateControlState(); } catch { try { pmc.CanMove = true; } catch { } } }
            try { player.SetTorsoLookAtSuppressed(false); } catch { }
            var cam = player.CameraSystem;
            // Restores the camera mode only if it was saved and wasn't already third person.
            if (cam != null && _medCamSaved && _medPrevCam != CameraSystem.ECameraMode.THIRD_PERSON)
            { try { cam.SwitchCameraMode(_medPrevCam, applySmoothing: false, saveToStack: true, autoPop: false); } catch (Exception e) { WarnOnce("camera-back", e); } }
            _medCamSaved = false;
            Plugin.L.LogInfo("Seats: stopped meditating");
        }
    }
}
