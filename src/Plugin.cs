/*
 * Registers and attaches an injected Unity component that calls Relax each frame, drawing its menu
 * in OnGUI and ticking it in LateUpdate. Each call catches its own exceptions so a fault disables
 * only that path, and every tick is timed into a running sum, frame count and maximum in
 * milliseconds.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.InputSystem;

namespace WaterparkSeats;

[BepInPlugin(Id, Name, Version)]
public sealed class Plugin : BasePlugin
{
    public const string Id = "welvotra.waterparkseats";
    public const string Name = "Waterpark Seats";
    public const string Version = "0.0.1";

    internal static ManualLogSource L;

    public override void Load()
    {
        // Static so SeatsBehaviour can log without a plugin reference.
        L = Log;

        // Registration must precede AddComponent, since Il2Cpp can only create injected types it
        // knows.
        ClassInjector.RegisterTypeInIl2Cpp<SeatsBehaviour>();
        AddComponent<SeatsBehaviour>();

        Log.LogInfo($"Waterpark Seats {Version} loaded (aim at a seat with the empty hand + E; C = pose menu)");
    }
}

public sealed class SeatsBehaviour : MonoBehaviour
{
    private bool _failed;
    private int _relaxErrors;
    private readonly Stopwatch _sw = new Stopwatch();
    private double _sumMs, _maxMs;
    private int _frames;
    private float _nextReport = 10f;
    private bool _guiFailed;

    public SeatsBehaviour(IntPtr ptr) : base(ptr) { }

    public void Update()
    {
        if (_failed)
            return;
        try
        {
            var kb = Keyboard.current;
            if (kb != null && kb.f9Key.wasPressedThisFrame)
                SeatProbe.Dump("F9");
        }
        catch (Exception e)
        {
            // One failure turns the probe key off for the rest of the session.
            _failed = true;
            Plugin.L.LogError($"Seats probe key: {e}");
        }
    }

    public void OnGUI()
    {
        if (_guiFailed)
            return;
        try
        {
            Relax.DrawMenu();
        }
        catch (Exception e)
        {
            // One failure hides the menu for the rest of the session.
            _guiFailed = true;
            Plugin.L.LogError($"Seats menu draw: {e}");
        }
    }

    public void LateUpdate()
    {
        // After the 21st error this returns every frame, so timing stops too.
        if (_relaxErrors > 20)
            return;
        _sw.Restart();
        try
        {
            Relax.LateTick();
        }
        catch (Exception e)
        {
            _relaxErrors++;
            Plugin.L.LogError($"Seats relax: {e}");
            if (_relaxErrors > 20)
                Plugin.L.LogError("Seats relax: too many errors, relax logic stopped for this session");
        }
        _sw.Stop();
        double ms = _sw.Elapsed.TotalMilliseconds;
        _sumMs += ms;
        _frames++;
        if (ms > _maxMs)
            _maxMs = ms;
        if (Time.unscaledTime >= _nextReport)
        {
            Plugin.L.LogInfo($"Seats tick: average {_sumMs / _frames:0.000} ms, max {_maxMs:0.000} ms over {_frames} frames");
            _sumMs = 0;
            _maxMs = 0;
            _frames = 0;
            _nextReport = Time.unscaledTime + 10f;
        }
    }
}
