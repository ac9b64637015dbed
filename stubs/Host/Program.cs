// Stand-in for the waterpark game with BepInEx's loader. It loads the plug-in as BepInEx does, builds
// a small park on the stand-ins of Stubs.csproj, lists it, then reads one command a line from
// standard input and runs frames of 1/60 s. The log and the prompt go to standard output.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

Directory.CreateDirectory(Paths.ConfigPath);

// BepInEx's loader: every BasePlugin marked [BepInPlugin] in the plug-in's assembly is made and loaded.
var pluginDll = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "WaterparkSeats.dll"));
// Unlike BepInEx, which scans every assembly under its plugins folder and checks each plug-in's
// declared dependencies before loading, this host searches only WaterparkSeats.dll beside itself
// and checks nothing more. It also does not catch an exception thrown from Load, which BepInEx
// logs before going on, so here such an exception stops the host.
foreach (var t in pluginDll.GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
    ((BasePlugin)Activator.CreateInstance(t)).Load();

var park = new Park();
park.List();

string line;
while ((line = Console.ReadLine()) != null)
{
    var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    Console.WriteLine("> " + line.Trim());
    if (w[0] == "quit") break;
    try { park.Run(w); }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { Console.WriteLine($"bad command: {line.Trim()}"); }
}

internal sealed class Park
{
    private readonly PlayerCharacter _player;
    private readonly Camera _camera;
    // Every object the park made, for the listing.
    private static readonly System.Collections.Generic.List<GameObject> Made = new System.Collections.Generic.List<GameObject>();
    private readonly RuntimeAnimatorController _guestCtrl = new RuntimeAnimatorController { name = "AC_Guest" };

    public Park()
    {
        Solid(Make("Ground", null, new Vector3(0f, -0.5f, 0f)), Vector3.zero, new Vector3(200f, 1f, 200f));
        Solid(Make("PoolFloor", null, new Vector3(42f, -3.5f, 10f)), Vector3.zero, new Vector3(6f, 1f, 8f));

        // The guests' controller holds every clip the plug-in plays, and walking ones.
        var clips = new (string name, float length, bool loop)[]
        {
            ("Walk_N", 1f, true), ("Run_N", 0.7f, true),
            ("Customer_Sit_Chair_Enter_Front", 1.5f, false), ("Customer_Sit_Chair_Exit_Front", 1.5f, false),
            ("Customer_Sit_Chair_Idle", 4f, true), ("Customer_Sit_Chair_Idle_LeanBack", 4f, true), ("Customer_Sit_Chair_Idle_CrossLegs", 4f, true),
            ("interactions_laydown", 5f, true), ("interactions_laydown_exit", 1.2f, false), ("Showering", 3f, true),
            ("dive1_start", 1f, false), ("dive1_loop", 0.8f, true), ("Root_male|rig_dive2_start", 1f, false), ("rig_dive2_loop", 0.8f, true),
            ("rig_dive3_start", 1f, false), ("rig_dive3_loop", 0.8f, true), ("Root_male|rig_dive4_start", 1f, false), ("rig_dive4_loop", 0.8f, true),
            ("ShortDive", 1f, false),
            ("Leaning_BackToWall_Start", 1f, false), ("Leaning_BackToWall_Loop", 3f, true), ("Leaning_BackToWall_End", 1f, false),
            ("Leaning_Railing_BothArms_Start", 1f, false), ("Leaning_Railing_BothArms_Loop", 3f, true), ("Leaning_Railing_BothArms_End", 1f, false),
        };
        _guestCtrl.AddLayer("Base Layer", 1f, clips.Select(c => Clip(c.name, c.length, c.loop)).ToArray());
        _guestCtrl.parameterList.Add(new AnimatorControllerParameter { name = "Speed", type = AnimatorControllerParameterType.Float });

        // One spot of each kind, in a row at z = 3 facing the player's side (-z).
        Spot<BenchInteraction>("Bench", 0f, new Vector3(2f, 0.45f, 0.6f), -0.5f, 0.5f);
        var benchIdle = Spot<BenchIdleInteraction>("BenchIdle", 6f, new Vector3(3.2f, 0.45f, 0.6f), -1.4f, 1.4f);
        var lounger = Spot<LoungerInteraction>("Lounger", 12f, new Vector3(2.4f, 0.4f, 2f), -0.7f, 0.7f);
        var hotTub = Spot<HotTubInteraction>("HotTub", 18f, new Vector3(2.5f, 0.8f, 2.5f), -0.8f, 0.8f);
        Spot<SaunaInteraction>("Sauna", 24f, new Vector3(1.2f, 0.45f, 0.6f), 0f);
        Spot<ShowerInteraction>("Shower", 30f, new Vector3(1f, 2.2f, 1f), 0f);
        // The staff rest's outline is on its parent.
        var room = Make("StaffRoom", null, new Vector3(36f, 0f, 3f), 180f);
        room.AddComponent<OutlineController>();
        var rest = Spot<StaffRestInteraction>("StaffRest", 0f, new Vector3(1.2f, 0.45f, 0.6f), 0f).transform;
        rest.SetParent(room.transform);
        rest.localPosition = Vector3.zero;
        rest.localRotation = Quaternion.identity;
        var board = Make("DivingBoard", null, new Vector3(42f, 0f, 3f));
        Solid(board, new Vector3(0f, 0.5f, 1f), new Vector3(0.6f, 0.1f, 3f));
        board.AddComponent<OutlineController>();
        var dive = board.AddComponent<DivingInteraction>();
        dive.Interactors.Add(new InteractionInfo { InteractionPosition = Make("DivingBoardSlot0", board.transform, new Vector3(0f, 0.55f, 0f)).transform });
        dive.DivingSpots.Add(new DivingSpot { DivePosition = Make("DivePosition", board.transform, new Vector3(0f, 0.55f, 3f)).transform });

        // Plain furniture: a sofa with a backrest and a long flat couch, no interaction on either.
        var sofa = Make("Sofa", null, new Vector3(-6f, 0f, 3f));
        Solid(Make("Sofa_Seat", sofa.transform, Vector3.zero), new Vector3(0f, 0.225f, 0f), new Vector3(2.1f, 0.45f, 0.9f));
        Solid(Make("Sofa_Back", sofa.transform, Vector3.zero), new Vector3(0f, 0.45f, 0.35f), new Vector3(2.1f, 0.9f, 0.2f));
        Solid(Make("Couch", null, new Vector3(-12f, 0f, 3f)), new Vector3(0f, 0.225f, 0f), new Vector3(3.4f, 0.45f, 1f));

        Guest("Guest_BenchIdle", benchIdle, 0, "Customer_Sit_Chair_Idle", new Vector3(0f, 0f, 0.1f));
        Guest("Guest_Lounger", lounger, 1, "interactions_laydown", new Vector3(0f, 0.05f, -0.3f));
        Guest("Guest_HotTub", hotTub, 1, "Customer_Sit_Chair_Idle", new Vector3(0f, -0.2f, 0.1f));

        // The yogi sits cross-legged; its bones match the player's by name once prefixes are dropped.
        var yogi = Make("Yogi", null, new Vector3(-20f, 0f, 3f));
        var yogiCtrl = new RuntimeAnimatorController { name = "AC_Yogi" };
        yogiCtrl.AddLayer("Base Layer", 1f, Clip("Yogi_Lotus", 4f, true));
        yogi.AddComponent<Animator>().runtimeAnimatorController = yogiCtrl;
        Rig(yogi.transform, "Yogi:", 0.5f, ("Hips", -5f), ("Spine", 10f), ("L_Thigh", -80f), ("R_Thigh", -80f), ("L_Calf", 150f), ("R_Calf", 150f));

        // The player, with the systems the plug-in talks to, and the main camera at head height.
        var root = Make("Player", null, Vector3.zero);
        root.AddComponent<BoxCollider>().center = new Vector3(0f, 0.9f, 0f);
        _player = root.AddComponent<PlayerCharacter>();
        _player.PlayerMovementController = root.AddComponent<PlayerMovementController>();
        _player.CameraSystem = root.AddComponent<CameraSystem>();
        _player.InteractionSystem = root.AddComponent<PlayerInteractionSystem>();
        _player.InventorySystem = root.AddComponent<PlayerInventorySystem>();
        root.AddComponent<PlayerWetnessSystem>();
        _player.InventorySystem.Items.Add(Make("Hands", root.transform, Vector3.zero).AddComponent<BaseItem>());
        _player.InventorySystem.Items.Add(Make("Towel", root.transform, Vector3.zero).AddComponent<BaseItem>());
        var model = Make("Model", root.transform, Vector3.zero);
        var ctrl = new RuntimeAnimatorController { name = "AC_Player" };
        ctrl.AddLayer("Base Layer", 1f, Clip("StandIdle", 2f, true), Clip("Walk_N", 1f, true)).states[0].fullPathHash = 1543167905;
        ctrl.AddLayer("Arms", 1f, Clip("Arms_Hold", 1f, true));
        foreach (var p in new[] { "Speed", "MotionSpeed", "IsCrouching" })
            ctrl.parameterList.Add(new AnimatorControllerParameter { name = p, type = AnimatorControllerParameterType.Float });
        foreach (var p in new[] { "Grounded", "FreeFall", "Jump", "InWater", "IsSliding" })
            ctrl.parameterList.Add(new AnimatorControllerParameter { name = p, type = AnimatorControllerParameterType.Bool });
        _player.Animator = model.AddComponent<Animator>();
        _player.Animator.runtimeAnimatorController = ctrl;
        _player.Animator.avatar = new Avatar { name = "PlayerAvatar" };
        Rig(model.transform, "Bip01 ", 1f, ("Hips", 0f), ("Spine", 0f), ("L Thigh", 0f), ("R Thigh", 0f), ("L Calf", 0f), ("R Calf", 0f));
        _camera = Make("MainCamera", root.transform, new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
        PlayerCharacter.Local = _player;
        new Font { name = "ParkSans" };
    }

    private static GameObject Make(string name, Transform parent, Vector3 pos, float yaw = 0f)
    {
        var g = new GameObject(name);
        Made.Add(g);
        g.transform.SetParent(parent);
        g.transform.localPosition = pos;
        g.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        return g;
    }

    // A box with a collider, a mesh and a renderer of the same size.
    private static void Solid(GameObject g, Vector3 center, Vector3 size)
    {
        var box = g.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = g.name, bounds = new Bounds(center, size) };
        g.AddComponent<Renderer>();
    }

    private static AnimationClip Clip(string name, float length, bool loop) => new AnimationClip { name = name, length = length, isLooping = loop };

    private static T Spot<T>(string name, float x, Vector3 size, params float[] slotsX) where T : SimpleInteraction
    {
        var g = Make(name, null, new Vector3(x, 0f, 3f), 180f);
        Solid(g, new Vector3(0f, size.y * 0.5f, 0f), size);
        if (typeof(T) != typeof(StaffRestInteraction)) g.AddComponent<OutlineController>();
        var si = g.AddComponent<T>();
        for (int i = 0; i < slotsX.Length; i++)
            si.Interactors.Add(new InteractionInfo { InteractionPosition = Make($"{name}Slot{i}", g.transform, new Vector3(slotsX[i], 0f, 0f)).transform });
        return si;
    }

    // A guest resting on a slot, a little off the slot's point, playing a clip there.
    private void Guest(string name, SimpleInteraction si, int slot, string clip, Vector3 offset)
    {
        var info = si.Interactors[slot];
        var spot = info.InteractionPosition;
        var g = Make(name, null, spot.position + spot.rotation * offset);
        g.transform.rotation = spot.rotation;
        var brain = g.AddComponent<CayplayAI.AIBrain>();
        brain.currentStateName = "Resting";
        brain.Animator = g.AddComponent<Animator>();
        brain.Animator.runtimeAnimatorController = _guestCtrl;
        brain.Animator.Play(Animator.StringToHash(clip), 0, 0f);
        info.CurrentNPC = brain;
        info.IsAvailable = false;
    }

    // Hips at the given height, the other bones under it, each turned about x by its angle.
    private static void Rig(Transform model, string prefix, float hipsHeight, params (string bone, float pitch)[] bones)
    {
        Transform hips = null;
        foreach (var (bone, pitch) in bones)
        {
            var t = Make(prefix + bone, hips, hips == null ? Vector3.zero : new Vector3(0f, 0.1f, 0f)).transform;
            t.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            if (hips == null) { t.SetParent(model); t.localPosition = new Vector3(0f, hipsHeight, 0f); hips = t; }
        }
    }

    private static string Yaw(Transform t) => t.eulerAngles.y.ToString("0", CultureInfo.InvariantCulture);

    public void List()
    {
        foreach (var g in Made)
        {
            var si = g.transform.GetComponent<SimpleInteraction>();
            if (g.transform.parent != null && si == null) continue;
            var kind = si != null ? si.GetType().Name : g.transform.GetComponent<CayplayAI.AIBrain>() != null ? "guest"
                : g.transform.GetComponent<Animator>() != null ? "animator" : g.transform.GetComponent<PlayerCharacter>() != null ? "player" : "object";
            Console.WriteLine($"park {g.name} {kind} {g.transform.position}{(si != null ? " slots " + si.Interactors.Count : "")}");
        }
    }

    private static ButtonControl Key(string k) => k.ToUpperInvariant() switch
    {
        "E" => Keyboard.current.eKey,
        "C" => Keyboard.current.cKey,
        "ESC" => Keyboard.current.escapeKey,
        "F9" => Keyboard.current.f9Key,
        _ => throw new FormatException(),
    };

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static void Click(ButtonControl b)
    {
        b.SetHeld(true);
        PlayerLoop.Step();
        b.SetHeld(false);
        PlayerLoop.Step();
    }

    public void Run(string[] w)
    {
        var pmc = _player.PlayerMovementController;
        switch (w[0])
        {
            case "at":
                _player.transform.position = new Vector3(F(w[1]), 0f, F(w[2]));
                break;
            case "look":
                var d = new Vector3(F(w[1]), F(w[2]), F(w[3])) - _camera.transform.position;
                _player.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
                _camera.transform.rotation = Quaternion.LookRotation(d, Vector3.up);
                break;
            case "wait":
                for (int i = Mathf.RoundToInt(F(w[1]) / PlayerLoop.FrameTime); i > 0; i--) PlayerLoop.Step();
                break;
            case "press": Click(Key(w[1])); break;
            case "hold": Key(w[1]).SetHeld(true); break;
            case "release": Key(w[1]).SetHeld(false); break;
            case "mouse": Mouse.current.delta.Move(new Vector2(F(w[1]), F(w[2]))); break;
            case "rightclick": Click(Mouse.current.rightButton); break;
            case "item": _player.InventorySystem.CurrentIndex = int.Parse(w[1], CultureInfo.InvariantCulture); break;
            case "ragdoll":
                if (w[1] == "on") { pmc.PlayerMovementLockReason |= MovementLockReason.Ragdoll; pmc.CanMove = false; }
                else { pmc.PlayerMovementLockReason &= ~MovementLockReason.Ragdoll; pmc.UpdateControlState(); }
                break;
            case "cursor": Cursor.lockState = w[1] == "free" ? CursorLockMode.None : CursorLockMode.Locked; break;
            case "active":
                var target = Resources.FindObjectsOfTypeAll(Il2CppType.Of<GameObject>()).FirstOrDefault(o => o.name == w[1]);
                if (target == null) Console.WriteLine($"no object named {w[1]}");
                else ((GameObject)target).SetActive(w[2] == "on");
                break;
            case "state": State(); break;
            case "gui": foreach (var g in GUI.Drawn) Console.WriteLine("gui " + g); break;
            default: Console.WriteLine($"unknown command: {w[0]}"); break;
        }
    }

    private void State()
    {
        var anim = _player.Animator;
        var pmc = _player.PlayerMovementController;
        var ctrl = anim.runtimeAnimatorController;
        string ctrlName = ctrl is AnimatorOverrideController aoc ? "override of " + aoc.runtimeAnimatorController.name : ctrl.name;
        var clip = anim.GetCurrentAnimatorClipInfo(0).FirstOrDefault().clip;
        Console.WriteLine($"state player {_player.transform.position} yaw {Yaw(_player.transform)}");
        Console.WriteLine($"state body {anim.transform.position} yaw {Yaw(anim.transform)}");
        Console.WriteLine($"state animator {ctrlName} clip {clip?.name ?? "-"}");
        Console.WriteLine($"state camera {_player.CameraSystem.CurrentCameraMode} canMove {pmc.CanMove} lockCamera {pmc.LockCameraControl} wetness {_player.GetComponentInChildren<PlayerWetnessSystem>(true).currentWetness.ToString("0.00", CultureInfo.InvariantCulture)}");
        Console.WriteLine($"state prompt '{_player.InteractionSystem.Prompt}'");
        Console.WriteLine($"state highlighted {string.Join(" ", Resources.FindObjectsOfTypeAll(Il2CppType.Of<OutlineController>()).Cast<OutlineController>().Where(o => o.Highlighted).Select(o => o.name))}");
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<SimpleInteraction>()))
        {
            var si = (SimpleInteraction)o;
            for (int i = 0; i < si.Interactors.Count; i++)
                Console.WriteLine($"state slot {si.name} {i} available {si.Interactors[i].IsAvailable} npc {si.Interactors[i].CurrentNPC?.name ?? "-"}");
        }
        foreach (var b in anim.GetComponentsInChildren<Transform>(true).Skip(1))
            Console.WriteLine($"state bone {b.name} rot {b.localRotation.eulerAngles} pos {b.position}");
    }
}
