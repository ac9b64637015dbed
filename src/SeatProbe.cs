/*
 * Builds a plain-text diagnostic report in a StringBuilder and writes it to a timestamped file and
 * to a fixed latest file. Dump runs a fixed order of Section blocks that share local variables
 * through closures. The player section sets the player animator, the scan fills the list of all
 * SimpleInteraction objects, and the guest search picks a reference guest. The summary fills the
 * sorted name sets that the later player-versus-guest checks read. Because Section catches each
 * block's exceptions, a failing block leaves its shared variables null or empty, and later blocks
 * then report "n/a", "no" or nothing instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace WaterparkSeats;

/// <summary>
/// Inventory of how the waterpark places its seats: which interaction type each seat uses, what the
/// animations are called, the seat anchors (position and rotation) relative to the interaction object,
/// the animators of the player, the aimed character and a guest with their clips / parameters / current state,
/// and the bench sitting-style parameter. Written to BepInEx/config/WaterparkSeats/seats-HHmmss.txt
/// (and to seats-latest.txt).
///
/// Focused on what actually plays on a guest who is sitting. At most 8 guests found through the
/// <c>InteractionInfo</c> slots of seat-like interactions are logged.
/// </summary>
static class SeatProbe
{
    /// <summary>
    /// Output folder under the BepInEx config path; the write step at the end creates it if it is
    /// missing.
    /// </summary>
    static string Dir => Path.Combine(Paths.ConfigPath, "WaterparkSeats");

    /// <summary>
    /// The why text only appears in the report's header line; it does not change what is probed.
    /// </summary>
    public static void Dump(string why)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== Waterpark Seats {Plugin.Version} probe ({why}) {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}");

        PlayerCharacter player = null;
        Animator pa = null;

        // Sets player and pa for later sections; if no local player is found, both stay null and
        // the comparison sections print "n/a".
        Section(sb, "player", () =>
        {
            player = FindLocalPlayer();
            if (player == null)
            {
                sb.AppendLine("no local player");
                return;
            }

            sb.AppendLine($"player go={player.gameObject.name} pos={V(player.transform.position)} IsOwner={player.IsOwner}");
            // Prefers the character's own Animator property and otherwise takes the first Animator
            // found in the children, inactive ones included (true).
            pa = player.Animator != null ? player.Animator : player.GetComponentInChildren<Animator>(true);

            int all = 0;
            foreach (var a in player.GetComponentsInChildren<Animator>(true))
            {
                all++;
                sb.AppendLine($"  animator in children: {TransformPath(a.transform)} enabled={a.enabled} ctrl={a.runtimeAnimatorController?.name ?? "null"}");
            }
            sb.AppendLine($"  ({all} animators; CharacterBase.Animator = {(player.Animator != null ? TransformPath(player.Animator.transform) : "null")})");

            // Kept in its own try so that a failure in these optional lookups still lets
            // DumpAnimator below run for the player.
            try
            {
                // IsInFreeCamera?.Value prints an empty value rather than throwing when the
                // property is null.
                sb.AppendLine($"  emote system: {(player.GetComponentInChildren<PlayerEmoteSystem>(true) != null ? "yes" : "no")}, RootMotionController: {(player.RootMotionController != null ? "yes" : "no")}, freecam={player.IsInFreeCamera?.Value}");
                var cam = player.CameraSystem;
                if (cam != null) sb.AppendLine($"  CameraSystem: {cam.GetIl2CppType().FullName} on {cam.gameObject.name}");
                var mov = player.PlayerMovementController;
                if (mov != null) sb.AppendLine($"  PlayerMovementController: {mov.GetIl2CppType().FullName} enabled={mov.enabled} IsInWater={mov.IsInWater} waterWalkSpeed={mov.WaterWalkSpeed}");
                var wet = player.GetComponentInChildren<PlayerWetnessSystem>(true);
                sb.AppendLine($"  PlayerWetnessSystem: {(wet != null ? "yes on '" + wet.gameObject.name + "' wetness=" + SafeStr(() => wet.currentWetness.ToString("0.00", Inv)) : "no")}");
                // Count returns -1 when the lookup throws, so -1 in the report means the lookup
                // failed rather than zero objects.
                sb.AppendLine($"  hot tub/sauna controls in scene: HotTubControlButton={Count<HotTubControlButton>()} HotTubOptionButton={Count<HotTubOptionButton>()} SaunaBucketInteractable={Count<SaunaBucketInteractable>()} SaunaStoveInteractable={Count<SaunaStoveInteractable>()}");
            }
            catch (System.Exception ex)
            {
                sb.AppendLine($"  (extra player info failed: {ex.Message})");
            }

            DumpAnimator(sb, pa, "PLAYER");
        });

        Section(sb, "aimed character", () =>
        {
            var cam = Camera.main;
            if (cam == null) { sb.AppendLine("no camera"); return; }
            // Casts a ray from the centre of the main camera's view (viewport 0.5, 0.5), up to 25
            // units, on all layers (~0), and includes trigger colliders; RaycastAll gives no
            // order, so hits are sorted by distance next.
            var hits = Physics.RaycastAll(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), 25f, ~0, QueryTriggerInteraction.Collide);
            var selfTr = player != null ? player.transform : null;
            Animator aimed = null;
            foreach (var h in hits.OrderBy(h => h.distance))
            {
                var c = h.collider;
                if (c == null) continue;
                // Skips the player's own colliders so the camera ray does not stop on the local
                // character.
                if (selfTr != null && c.transform.IsChildOf(selfTr)) continue;
                sb.AppendLine($"hit '{TransformPath(c.transform)}' dist={h.distance:0.00} trigger={c.isTrigger}");
                var chain = new List<string>();
                // Climbs from the hit collider to the root, collecting "object:Type" for every
                // MonoBehaviour; the 40 cap is checked per transform, so one transform with many
                // components can push the list a little past 40.
                for (var t = c.transform; t != null && chain.Count < 40; t = t.parent)
                    foreach (var mb in t.GetComponents<MonoBehaviour>())
                        if (mb != null) chain.Add(t.name + ":" + TypeName(mb));
                sb.AppendLine($"  components up the chain: {string.Join(", ", chain)}");
                // Looks first for an animator up the parent chain, then anywhere under the hit's
                // root object.
                aimed = c.GetComponentInParent<Animator>();
                if (aimed == null) aimed = c.transform.root.GetComponentInChildren<Animator>();
                if (aimed != null) break; // first hit with an animator somewhere up or down its root
            }
            if (aimed == null) { sb.AppendLine("no animator on the aimed object"); return; }
            DumpAnimator(sb, aimed, "AIMED");
        });

        var all = new List<SimpleInteraction>();
        // Fills all once; every later section reuses this list instead of searching the scene
        // again.
        Section(sb, "interactions scan", () =>
        {
            // FindObjectsByType takes an Il2Cpp type and returns base Unity objects, so each one
            // is cast with TryCast and failed casts are skipped.
            foreach (var o in UnityEngine.Object.FindObjectsByType(Il2CppType.Of<SimpleInteraction>(), FindObjectsSortMode.None))
            {
                var si = o.TryCast<SimpleInteraction>();
                if (si != null) all.Add(si);
            }
            sb.AppendLine($"{all.Count} SimpleInteraction objects");
        });

        CayplayAI.AIBrain guest = null;
        var seated = new List<(CayplayAI.AIBrain npc, SimpleInteraction si)>();

        // Walks the occupant slots of seat-like interactions and keeps up to 8 distinct guests,
        // each paired with the interaction it was found on.
        Section(sb, "guests on seats / hot tubs / saunas / showers now", () =>
        {
            foreach (var si in all)
            {
                if (!IsSeatLike(si)) continue;
                var infos = si.Interactors;
                if (infos == null) continue;
                for (int i = 0; i < infos.Count; i++)
                {
                    var info = infos[i];
                    if (info == null) continue;
                    var npc = info.CurrentNPC;
                    if (npc == null) continue;
                    // Once 8 guests are held, this ends the current slot loop, and every later
                    // interaction breaks at its first occupied slot, so the list never grows past
                    // 8.
                    if (seated.Count >= 8) break;
                    // One guest can show up in several slots or interactions; comparing native
                    // pointers rather than managed wrapper objects stops the same guest from being
                    // listed twice.
                    if (seated.Any(s => s.npc.Pointer == npc.Pointer)) continue;
                    seated.Add((npc, si));
                }
            }
            sb.AppendLine($"{seated.Count} guests found on seat-like interactions (max 8)");
            foreach (var item in seated)
            {
                var npc = item.npc;
                var si = item.si;
                sb.AppendLine($"- {npc.gameObject.name} state='{SafeStr(() => npc.currentStateName)}' on {TypeName(si)} '{si.gameObject.name}' anim(state='{si.AnimationState}' bool='{si.AnimationBool}' in='{si.AnimationTriggerIn}' out='{si.AnimationTriggerOut}')");
                DumpCurrent(sb, npc.Animator, "    ");
            }

            // The first seated guest becomes the reference guest for the comparison sections.
            guest = seated.Count > 0 ? seated[0].npc : null;
            if (guest == null)
            {
                // fall back: any guest with an active animator at all (for non-seat inventories)
                foreach (var o in UnityEngine.Object.FindObjectsByType(Il2CppType.Of<CayplayAI.AIBrain>(), FindObjectsSortMode.None))
                {
                    // Takes the first AIBrain whose animator is active and enabled;
                    // FindObjectsSortMode.None gives no set order, so which guest is chosen can
                    // vary between runs.
                    var b = o.TryCast<CayplayAI.AIBrain>();
                    if (b != null && b.Animator != null && b.Animator.isActiveAndEnabled)
                    {
                        guest = b;
                        break;
                    }
                }
            }
        });

        // Read after the search above has run, so ga is the chosen guest's animator, or null when
        // no guest was found.
        var ga = guest != null ? guest.Animator : null;
        Section(sb, "guest", () =>
        {
            if (guest == null) { sb.AppendLine("no guest found"); return; }
            sb.AppendLine($"guest go={guest.gameObject.name} pos={V(guest.transform.position)} state='{SafeStr(() => guest.currentStateName)}'");
            DumpAnimator(sb, ga, "GUEST");

            if (pa != null && ga != null)
            {
                var pc = pa.runtimeAnimatorController;
                var gc = ga.runtimeAnimatorController;
                // Comparing pointers tests for the very same controller object; comparing names
                // also catches separate controllers that share a name.
                sb.AppendLine($"same controller object as player: {pc != null && gc != null && pc.Pointer == gc.Pointer}; same name: {pc != null && gc != null && pc.name == gc.name}");
                sb.AppendLine($"same avatar object as player: {pa.avatar != null && ga.avatar != null && pa.avatar.Pointer == ga.avatar.Pointer}");
            }
        });

        // Ordinal sorted sets remove duplicates and give a stable order; the summary section fills
        // them and the player-animation check reads them.
        var states = new SortedSet<string>(StringComparer.Ordinal);
        var bools = new SortedSet<string>(StringComparer.Ordinal);
        var triggers = new SortedSet<string>(StringComparer.Ordinal);

        Section(sb, "interaction summary (all types)", () =>
        {
            // Groups the interactions by type name together with their four animation strings, so
            // each distinct setup becomes one line, sorted ordinally.
            foreach (var g in all
                .GroupBy(si => TypeName(si) + " | state='" + si.AnimationState +
                    "' bool='" + si.AnimationBool + "' in='" + si.AnimationTriggerIn + "' out='" + si.AnimationTriggerOut + "'")
                .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // CleanName removes "(Clone)", so that instantiated copies of one prefab collapse
                // into a single name before Distinct; at most 6 names are shown.
                var objects = g.Select(si => CleanName(si.gameObject.name)).Distinct().Take(6);
                // The count is right-aligned to width 4; the [SEAT] tag is decided from the first
                // member only, because IsSeatLike also looks at the object name, which is not part
                // of the key.
                sb.AppendLine($"{g.Count(),4}  {g.Key}{(IsSeatLike(g.First()) ? "  [SEAT]" : "")}");
                sb.AppendLine($"        objects: {string.Join(", ", objects)}");
            }

            foreach (var si in all)
            {
                // Empty state and bool names are skipped; the triggers use IsNullOrWhiteSpace, so
                // trigger names made only of spaces are skipped too.
                if (!string.IsNullOrEmpty(si.AnimationState)) states.Add(si.AnimationState);
                if (!string.IsNullOrEmpty(si.AnimationBool)) bools.Add(si.AnimationBool);
                if (!string.IsNullOrWhiteSpace(si.AnimationTriggerIn)) triggers.Add(si.AnimationTriggerIn);
                if (!string.IsNullOrWhiteSpace(si.AnimationTriggerOut)) triggers.Add(si.AnimationTriggerOut);
            }
        });

        Section(sb, "relax spots: seats, loungers, hot tubs, saunas, showers (details, nearest 15 per type)", () =>
        {
            // Without a player, distances are measured from the world origin.
            var selfPos = player != null ? player.transform.position : Vector3.zero;
            var classes = all.Where(IsSeatLike).ToList();

            foreach (var g in classes.GroupBy(si => TypeName(si)).OrderBy(x => x.Key, StringComparer.Ordinal))
                sb.AppendLine($"  {g.Key}: {g.Count()}");

            // The SortedDictionary keeps the types in ordinal order; squared distances give the
            // same nearest-first order as real distances without taking a square root.
            var byType = new SortedDictionary<string, List<(float d, SimpleInteraction si)>>(StringComparer.Ordinal);
            foreach (var si in classes)
            {
                var tn = TypeName(si);
                if (!byType.TryGetValue(tn, out var l)) byType[tn] = l = new List<(float, SimpleInteraction)>();
                l.Add(((si.transform.position - selfPos).sqrMagnitude, si));
            }
            var pick = new List<SimpleInteraction>();
            foreach (var l in byType.Values)
            {
                l.Sort((a, b) => a.d.CompareTo(b.d));
                // Keeps at most the 15 nearest per type; for example, 40 benches and 3 saunas give
                // 15 benches and 3 saunas.
                for (int k = 0; k < l.Count && k < 15; k++) pick.Add(l[k].si);
            }

            foreach (var si in pick)
            {
                var t = si.transform;
                sb.AppendLine($"{TypeName(si)} '{si.gameObject.name}' pos={V(t.position)} dist={Vector3.Distance(t.position, selfPos):0.0} active={si.isActiveAndEnabled}");
                sb.AppendLine($"    parent='{(t.parent != null ? TransformPath(t.parent, 3) : "-")}'");
                sb.AppendLine($"    anim state='{si.AnimationState}' bool='{si.AnimationBool}' in='{si.AnimationTriggerIn}' out='{si.AnimationTriggerOut}'");
                sb.AppendLine($"    type={SafeStr(() => si.InteractionType.ToString())} loc={SafeStr(() => si.InteractionLocation.ToString())} logic={SafeStr(() => si.InteractionLogic.ToString())} maxUsers={si.MaxSimultaneousUsers} users={si.NumCurrentUsers} visitor={si.CanBeUsedByVisitor} staff={si.CanBeUsedByStaff} rotateToSpot={si.ShouldRotateTowardsInteractionSpot} dur={SafeStr(() => si.DismissTime.ToString("0.0", Inv))}");
                var infos = si.Interactors;
                // n is 0 when there is no slot list, so the loop never indexes null; this is why
                // the null-forgiving infos! is safe to reach.
                int n = infos != null ? infos.Count : 0;
                for (int i = 0; i < n; i++)
                {
                    var info = infos![i];
                    if (info == null) { sb.AppendLine($"    seat[{i}] null"); continue; }
                    var ip = info.InteractionPosition;
                    var pos = ip != null ? $"pos={V(ip.position)} rot={V(ip.eulerAngles)} local={V(ip.localPosition)} name='{ip.name}'" : "no transform";
                    sb.AppendLine($"    seat[{i}] {pos} available={info.IsAvailable} npc={(info.CurrentNPC != null ? info.CurrentNPC.gameObject.name : "-")}");
                }
                var ex = si.ExitPoint;
                sb.AppendLine($"    exit={(ex != null ? "pos=" + V(ex.position) + " rot=" + V(ex.eulerAngles) : "none")}");
            }
        });

        Section(sb, "does the PLAYER animator have the guests' seat animations?", () =>
        {
            // For each state name, s tests the hash of the bare name and f tests the hash of
            // "LayerName.State"; for example, state "Sit" on layer "Base Layer" hashes "Base
            // Layer.Sit".
            sb.AppendLine("AnimationState (HasState per layer; s=short-name hash, f=layer-full-path hash):");
            foreach (var s in states) sb.AppendLine($"  '{s}': player {StateCheck(pa, s)} | guest {StateCheck(ga, s)}");
            sb.AppendLine("AnimationBool (parameter by name):");
            foreach (var s in bools) sb.AppendLine($"  '{s}': player {ParamCheck(pa, s)} | guest {ParamCheck(ga, s)}");
            sb.AppendLine("AnimationTriggerIn/Out (parameter by name):");
            foreach (var s in triggers) sb.AppendLine($"  '{s}': player {ParamCheck(pa, s)} | guest {ParamCheck(ga, s)}");
            // Reading the static hash sits in a try so that a failure prints the message here and
            // the rest of the section is kept.
            try
            {
                int h = BenchInteraction.BenchSittingStyle;
                // Finds the parameter by matching its nameHash to the bench's static hash, since
                // only the hash is known here.
                sb.AppendLine($"BenchInteraction.BenchSittingStyle hash={h}: player {ParamByHash(pa, h)} | guest {ParamByHash(ga, h)}");
            }
            catch (System.Exception ex)
            {
                sb.AppendLine($"BenchSittingStyle: {ex.Message}");
            }
        });

        Section(sb, "guest clip names as state names (state names are often the clip names)", () =>
        {
            // Tests whether each guest clip name also works as a state name in either animator;
            // only names containing seat words are listed one by one, while all names are counted.
            if (ga == null || ga.runtimeAnimatorController == null) { sb.AppendLine("no guest controller"); return; }
            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var c in ga.runtimeAnimatorController.animationClips)
                if (c != null) names.Add(c.name);
            int inG = 0, inP = 0;
            foreach (var n in names)
            {
                bool g = AnyState(ga, n), p = AnyState(pa, n);
                if (g) inG++;
                if (p) inP++;
                if (IsSeatWord(n)) sb.AppendLine($"  [seat-word] '{n}': player state={p} guest state={g}");
            }
            sb.AppendLine($"{names.Count} guest clips; a state with the same name exists in player={inP}, guest={inG}");
            if (pa != null && pa.runtimeAnimatorController != null)
            {
                // Compares clip names directly, which can match even when the player controller
                // has no state of that name.
                var pClips = new HashSet<string>(pa.runtimeAnimatorController.animationClips.Where(c => c != null).Select(c => c.name));
                var seatish = names.Where(IsSeatWord).ToList();
                // Shows how many seat-word guest clips also appear in the player controller's clip
                // list, as found/total.
                sb.AppendLine($"seat-word guest clips also among the player's clips: {seatish.Count(pClips.Contains)}/{seatish.Count}");
                foreach (var n in seatish) sb.AppendLine($"  '{n}': in player clips={pClips.Contains(n)}");
            }
        });

        try
        {
            Directory.CreateDirectory(Dir);
            // The HHmmss name holds only the time of day, so two dumps in the same second
            // overwrite each other; seats-latest.txt is overwritten every time.
            var path = Path.Combine(Dir, $"seats-{System.DateTime.Now:HHmmss}.txt");
            File.WriteAllText(path, sb.ToString());
            File.WriteAllText(Path.Combine(Dir, "seats-latest.txt"), sb.ToString());
            Plugin.L.LogInfo($"Seat probe written: {path}");
        }
        catch (System.Exception ex)
        {
            Plugin.L.LogError($"Seat probe write failed: {ex}");
        }
    }

    // ---------------------------------------------------------------- helpers

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the scene count of type T, or -1 if the lookup throws.
    /// </summary>
    static int Count<T>() where T : UnityEngine.Object
    {
        try { return UnityEngine.Object.FindObjectsByType(Il2CppType.Of<T>(), FindObjectsSortMode.None).Length; }
        catch { return -1; }
    }

    /// <summary>
    /// Uses PlayerCharacter.Local first; if that is null, takes the first PlayerCharacter whose
    /// IsOwner is true, and returns null if none is found.
    /// </summary>
    static PlayerCharacter FindLocalPlayer()
    {
        var p = PlayerCharacter.Local;
        if (p != null) return p;
        foreach (var o in UnityEngine.Object.FindObjectsByType(Il2CppType.Of<PlayerCharacter>(), FindObjectsSortMode.None))
        {
            var pc = o.TryCast<PlayerCharacter>();
            if (pc != null && pc.IsOwner) return pc;
        }
        return null;
    }

    /// <summary>
    /// Writes one animator's setup (controller, avatar, layers, current state, every parameter with
    /// its value, and distinct clips) under the label who; a null animator gives one "no animator"
    /// line.
    /// </summary>
    static void DumpAnimator(StringBuilder sb, Animator a, string who)
    {
        if (a == null) { sb.AppendLine($"{who}: no animator"); return; }

        sb.AppendLine($"{who} animator on '{TransformPath(a.transform)}' enabled={a.enabled} active={a.isActiveAndEnabled} initialized={a.isInitialized} applyRootMotion={a.applyRootMotion} culling={a.cullingMode} speed={a.speed}");

        var ctrl = a.runtimeAnimatorController;
        if (ctrl == null) sb.AppendLine("  controller: null");
        else
        {
            // TryCast gives null for a plain controller, so the override details are added only
            // for an AnimatorOverrideController.
            var over = ctrl.TryCast<AnimatorOverrideController>();
            sb.AppendLine($"  controller: '{ctrl.name}' type={ctrl.GetIl2CppType().FullName}{(over != null ? $" override of '{over.runtimeAnimatorController?.name ?? "null"}' overrides={over.overridesCount}" : "")}");
        }

        var av = a.avatar;
        sb.AppendLine($"  avatar: {(av != null ? $"'{av.name}' isHuman={av.isHuman} isValid={av.isValid}" : "null")} animator.isHuman={a.isHuman}");

        sb.AppendLine($"  layers: {a.layerCount}");
        for (int i = 0; i < a.layerCount; i++)
            sb.AppendLine($"    [{i}] '{a.GetLayerName(i)}' weight={a.GetLayerWeight(i):0.00}");

        DumpCurrent(sb, a, "  ");

        try
        {
            var ps = a.parameters;
            sb.AppendLine($"  parameters: {ps.Length}");
            foreach (var p in ps)
            {
                // Values are read by nameHash; triggers fall through to the default arm, so they
                // are listed with an empty value.
                string val = p.type switch
                {
                    AnimatorControllerParameterType.Bool => a.GetBool(p.nameHash).ToString(),
                    AnimatorControllerParameterType.Int => a.GetInteger(p.nameHash).ToString(Inv),
                    AnimatorControllerParameterType.Float => a.GetFloat(p.nameHash).ToString("0.###", Inv),
                    _ => "",
                };
                sb.AppendLine($"    {p.type,-7} {p.name} = {val}  (hash {p.nameHash})");
            }
        }
        catch (System.Exception ex) { sb.AppendLine($"  parameters failed: {ex.Message}"); }

        if (ctrl != null)
        {
            // Formats each clip as "name (length s loop)" before Distinct, because several states
            // can reference the same clip; sorting is ordinal.
            var clips = ctrl.animationClips.Where(c => c != null).Select(c => $"{c.name} ({c.length:0.0}s{(c.isLooping ? " loop" : "")})")
                .Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList();
            sb.AppendLine($"  clips: {clips.Count}");
            foreach (var c in clips) sb.AppendLine($"    {c}");
        }
    }

    /// <summary>
    /// Writes the state playing now on every layer and the parameters that differ from zero or
    /// false, each line prefixed with ind.
    /// </summary>
    static void DumpCurrent(StringBuilder sb, Animator a, string ind)
    {
        if (a == null) { sb.AppendLine($"{ind}(no animator)"); return; }
        try
        {
            for (int i = 0; i < a.layerCount; i++)
            {
                var st = a.GetCurrentAnimatorStateInfo(i);
                var clips = a.GetCurrentAnimatorClipInfo(i);
                var names = new List<string>();
                foreach (var c in clips)
                    if (c.clip != null) names.Add($"{c.clip.name}*{c.weight:0.00}");
                // Only hashes are available from the state info, so the state is shown as its
                // short-name and full-path hashes, together with the clips blending in it.
                sb.AppendLine($"{ind}now layer[{i}] '{a.GetLayerName(i)}' w={a.GetLayerWeight(i):0.00} short={st.shortNameHash} full={st.fullPathHash} t={st.normalizedTime:0.00} loop={st.loop} clips: {string.Join(", ", names)}");
            }
            var set = new List<string>();
            foreach (var p in a.parameters)
            {
                // Lists bools that are true, ints that are not 0, and floats whose absolute value
                // is above 0.001; triggers are never listed.
                if (p.type == AnimatorControllerParameterType.Bool && a.GetBool(p.nameHash)) set.Add(p.name);
                else if (p.type == AnimatorControllerParameterType.Int && a.GetInteger(p.nameHash) != 0) set.Add($"{p.name}={a.GetInteger(p.nameHash)}");
                else if (p.type == AnimatorControllerParameterType.Float && Mathf.Abs(a.GetFloat(p.nameHash)) > 0.001f) set.Add($"{p.name}={a.GetFloat(p.nameHash).ToString("0.##", Inv)}");
            }
            sb.AppendLine($"{ind}non-default params: {string.Join(", ", set)}");
        }
        catch (System.Exception ex) { sb.AppendLine($"{ind}current state failed: {ex.Message}"); }
    }

    /// <summary>
    /// Returns "n/a" for no animator, "no" when no layer has the state, or entries such as "YES
    /// L0sf L2s", where s means found by short hash and f by full-path hash.
    /// </summary>
    static string StateCheck(Animator a, string state)
    {
        if (a == null) return "n/a";
        var ok = new List<string>();
        var hs = Animator.StringToHash(state);
        for (int i = 0; i < a.layerCount; i++)
        {
            var hf = Animator.StringToHash(a.GetLayerName(i) + "." + state);
            bool s = SafeHas(a, i, hs), f = SafeHas(a, i, hf);
            if (s || f) ok.Add($"L{i}{(s ? "s" : "")}{(f ? "f" : "")}");
        }
        return ok.Count > 0 ? "YES " + string.Join(" ", ok) : "no";
    }

    /// <summary>
    /// The same two hash tests as StateCheck, but it returns true at the first layer where either
    /// one matches.
    /// </summary>
    static bool AnyState(Animator a, string state)
    {
        if (a == null) return false;
        var hs = Animator.StringToHash(state);
        for (int i = 0; i < a.layerCount; i++)
        {
            if (SafeHas(a, i, hs)) return true;
            if (SafeHas(a, i, Animator.StringToHash(a.GetLayerName(i) + "." + state))) return true;
        }
        return false;
    }

    /// <summary>
    /// HasState is wrapped so that an exception counts as "state not present".
    /// </summary>
    static bool SafeHas(Animator a, int layer, int hash)
    {
        try { return a.HasState(layer, hash); }
        catch { return false; }
    }

    /// <summary>
    /// Matches parameter names exactly and case-sensitively, and returns the type of the first
    /// match.
    /// </summary>
    static string ParamCheck(Animator a, string name)
    {
        if (a == null) return "n/a";
        foreach (var p in a.parameters)
            if (p.name == name) return "YES " + p.type;
        return "no";
    }

    static string ParamByHash(Animator a, int hash)
    {
        if (a == null) return "n/a";
        foreach (var p in a.parameters)
            if (p.nameHash == hash) return "YES " + p.type + " '" + p.name + "'";
        return "no";
    }

    /// <summary>
    /// Counts as seat-like when the type name is one of the listed interaction types, or when a
    /// seat word appears in the type name, the state, the bool, the in-trigger or the object name;
    /// the out-trigger is not checked.
    /// </summary>
    static bool IsSeatLike(SimpleInteraction si)
    {
        var t = TypeName(si);
        if (t is "BenchInteraction" or "SaunaInteraction" or "LoungerInteraction" or
            "BenchIdleInteraction" or "SleepingInteraction" or "HotTubInteraction" or "ShowerInteraction")
            return true;
        return IsSeatWord(t) || IsSeatWord(si.AnimationState) || IsSeatWord(si.AnimationBool) ||
               IsSeatWord(si.AnimationTriggerIn) || IsSeatWord(si.gameObject.name);
    }

    /// <summary>
    /// Matched as lowercase substrings, so short words also hit inside longer names; for example,
    /// "lay" matches "player" and "sit" matches "position".
    /// </summary>
    static readonly string[] SeatWords = { "bench", "lounger", "chair", "sofa", "seat", "sit", "lie", "lay", "sleep", "lounge", "rest", "relax", "couch", "stool", "hottub", "hot tub", "jacuzzi", "sauna", "shower" };

    /// <summary>
    /// Returns false for null or empty text; otherwise lowercases it with the invariant culture and
    /// returns true at the first seat word it contains.
    /// </summary>
    static bool IsSeatWord(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        s = s.ToLowerInvariant();
        foreach (var w in SeatWords) if (s.Contains(w)) return true;
        return false;
    }

    /// <summary>
    /// Returns the short Il2Cpp type name, or "?" if the lookup throws.
    /// </summary>
    static string TypeName(Il2CppSystem.Object o)
    {
        try { return o.GetIl2CppType().Name; }
        catch { return "?"; }
    }

    static string CleanName(string n) => n.Replace("(Clone)", "").Trim();

    /// <summary>
    /// Formats with two decimals in the invariant culture; for example, (1.5, 0, -2) becomes
    /// "(1.50, 0.00, -2.00)".
    /// </summary>
    static string V(Vector3 v) => $"({v.x.ToString("0.00", Inv)}, {v.y.ToString("0.00", Inv)}, {v.z.ToString("0.00", Inv)})";

    /// <summary>
    /// A null result becomes an empty string, and an exception becomes "err:" followed by its
    /// message, so one bad field does not fail the whole line.
    /// </summary>
    static string SafeStr(System.Func<string> f)
    {
        try { return f() ?? ""; }
        catch (System.Exception ex) { return "err:" + ex.Message; }
    }

    /// <summary>
    /// Collects up to max names from t upward, then reverses them so the list runs from the top
    /// down; for example, with max 3, C under Root/A/B gives "A/B/C", with the top levels dropped.
    /// </summary>
    static string TransformPath(Transform t, int max = 6)
    {
        var parts = new List<string>();
        for (int i = 0; t != null && i < max; i++, t = t.parent) parts.Add(t.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>
    /// Adds a blank line and a "#####" header, then runs body; an exception is written into the
    /// report in full and passed to Plugin.L.LogWarning, and the next section still runs.
    /// </summary>
    static void Section(StringBuilder sb, string title, System.Action body)
    {
        sb.AppendLine();
        sb.AppendLine("##### " + title);
        try { body(); }
        catch (System.Exception ex)
        {
            sb.AppendLine("!! failed: " + ex);
            Plugin.L.LogWarning($"Seat probe '{title}': {ex.Message}");
        }
    }
}
