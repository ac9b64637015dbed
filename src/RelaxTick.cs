/*
 * The per-frame part of Relax: LateTick loads the learned poses once, refreshes the spots, learns
 * from guests, runs the menu, the dive, meditation and the held pose, and otherwise aims at spots
 * and sits down on E. PoseOn and SetOverride put the player's animator under an override
 * controller whose idle clip is replaced by the pose's clip. MeditateStart pairs the player's bones
 * with the AC_Yogi animator's, and MeditatePose copies that pose every frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace WaterparkSeats
{
    internal static partial class Relax
    {
        /// <summary>
        /// Seconds between two RefreshSpots, and between two LearnFromGuests while learning.
        /// </summary>
        private const float SpotsEvery = 5f;
        private const float LearnEvery = 1f;
        /// <summary>
        /// Seconds in which E is ignored after sitting down or standing up, so one press does one
        /// thing.
        /// </summary>
        private const float InteractCooldown = 0.5f;

        /// <summary>
        /// Runs once a frame, after the animator has posed the player.
        /// </summary>
        public static void LateTick()
        {
            var player = PlayerCharacter.Local;
            if (player == null) return;
            if (!_loaded)
            {
                _loaded = true;
                Load();
                _ru = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
            }
            // A new player object means a new scene: the old spots, seat and aim are gone.
            if (player.Pointer != _playerPtr)
            {
                _playerPtr = player.Pointer;
                ForceReset();
                ClearAim(player);
            }
            float now = Time.unscaledTime;
            if (now >= _nextCache) { _nextCache = now + SpotsEvery; RefreshSpots(); }
            if (now >= _nextLearn && NeedLearning()) { _nextLearn = now + LearnEvery; LearnFromGuests(); }

            var kb = Keyboard.current;
            bool interact = kb != null && kb.eKey.isPressed;
            bool pressed = interact && !_lastInteract;
            _lastInteract = interact;

            MenuTick(player);
            if (_dive != 0) { DiveTick(player); return; }
            if (_med) { MeditatePose(player); return; }
            if (_active)
            {
                if (IsRagdolled(player)) { BeginStandUp(player, true); return; }
                HoldPose(player);
                if (_active && pressed && Time.time >= _cooldownUntil && _phase != 3)
                {
                    _cooldownUntil = Time.time + InteractCooldown;
                    BeginStandUp(player, false);
                }
                return;
            }

            if (_menuOpen || IsHoldingItem(player) || IsRagdolled(player) || Cursor.lockState != CursorLockMode.Locked)
            {
                ClearAim(player);
                return;
            }
            // The ray is cast every third frame, and always on the frame E goes down.
            if (pressed || _frame++ % 3 == 0) _rayResult = Raycast(player, out _raySeat);
            if (_rayResult != null)
            {
                if (_aimSi == null || _aimSi.Pointer != _rayResult.Pointer)
                {
                    ClearAim(player);
                    _aimSi = _rayResult;
                    _aimOutline = FindOutline(_rayResult);
                    if (_aimOutline != null) { try { _aimOutline.SetHighlight(true); } catch (Exception e) { WarnOnce("outline", e); } }
                }
                _aimSeat = _raySeat;
                var aimed = KindOf(_rayResult);
                if (aimed != null) ShowPrompt(player, _ru ? aimed.PromptRu : aimed.PromptEn);
            }
            else if (_rayFurn != null) AimFurn(player, _rayFurn, _rayFurnSeat);
            else ClearAim(player);

            if (!pressed || Time.time < _cooldownUntil) return;
            if (_aimSi != null)
            {
                var si = _aimSi;
                int seat = _aimSeat;
                var kind = KindOf(si);
                // Asked again: a guest may have taken the slot since it was aimed at.
                if (kind == null || !SeatStillFree(si, seat)) return;
                ClearAim(player);
                if (kind.Dive) DiveStart(player, si);
                else SitDown(player, kind, si, seat, null);
            }
            else if (_aimFurn != null && _aimSeat >= 0)
            {
                var furn = _aimFurn;
                int seat = _aimSeat;
                ClearAim(player);
                SitDown(player, FurnKind, null, seat, furn);
            }
            else return;
            _cooldownUntil = Time.time + InteractCooldown;
        }

        /// <summary>
        /// Puts the override controller on the player's animator, saving what PoseOff restores, and
        /// starts the clip in the idle state. On failure the animator is left as it was.
        /// </summary>
        private static bool PoseOn(Animator anim, AnimationClip clip)
        {
            var ctrl = anim.runtimeAnimatorController;
            if (ctrl == null) { Plugin.L.LogWarning("Seats: the player's animator has no controller"); return false; }
            // One override controller per base controller; the idle clip is looked up with it.
            if (_aoc == null || _aocBasePtr != ctrl.Pointer)
            {
                AnimationClip idle = null;
                foreach (var c in ctrl.animationClips)
                    if (c != null && c.name == IdleClipName) { idle = c; break; }
                if (idle == null) { Plugin.L.LogWarning($"Seats: controller '{ctrl.name}' has no '{IdleClipName}' clip"); return false; }
                _aoc = new AnimatorOverrideController(ctrl);
                _aocBasePtr = ctrl.Pointer;
                _idleClip = idle;
            }
            _origCtrl = ctrl;
            _animSpeed0 = anim.speed;
            _layerW = new float[anim.layerCount];
            for (int i = 0; i < _layerW.Length; i++) _layerW[i] = anim.GetLayerWeight(i);
            anim.runtimeAnimatorController = _aoc;
            _ctrlSwapped = true;
            _idleState = IdleStateFullHash;
            if (ChangeClip(anim, clip)) return true;
            PoseOff(anim);
            Plugin.L.LogWarning($"Seats: could not play '{clip.name}' in place of '{IdleClipName}'");
            return false;
        }

        /// <summary>
        /// Puts repl in orig's place in the override controller; true when it took.
        /// </summary>
        private static bool SetOverride(AnimatorOverrideController aoc, AnimationClip orig, AnimationClip repl)
        {
            try
            {
                aoc[orig] = repl;
                var now = aoc[orig];
                return now != null && now.Pointer == repl.Pointer;
            }
            catch (Exception e) { WarnOnce("override", e); return false; }
        }

        /// <summary>
        /// Starts meditation when standing: the yogi's bones are paired with the player's by
        /// BoneKey, movement stops and the camera goes to third person.
        /// </summary>
        private static void MeditateStart(PlayerCharacter player)
        {
            if (_active || _dive != 0 || _med) return;
            var anim = player.Animator;
            _yogi = FindYogi();
            if (_yogi == null || anim == null) { Plugin.L.LogWarning("Seats: no animator runs AC_Yogi, nothing to meditate with"); return; }
            var mine = new Dictionary<string, Transform>();
            foreach (var t in anim.GetComponentsInChildren<Transform>(true))
            {
                string key = BoneKey(t.name);
                if (t.Pointer != anim.transform.Pointer && key.Length > 0 && !mine.ContainsKey(key)) mine[key] = t;
            }
            _medPairs.Clear();
            _medYogiHip = null; _medPlayerHip = null;
            foreach (var yogiBone in _yogi.GetComponentsInChildren<Transform>(true))
            {
                string key = BoneKey(yogiBone.name);
                if (yogiBone.Pointer == _yogi.transform.Pointer || !mine.TryGetValue(key, out var playerBone)) continue;
                _medPairs.Add((yogiBone, playerBone));
                if (key == "hips" || key == "pelvis") { _medYogiHip = yogiBone; _medPlayerHip = playerBone; }
            }
            var pmc = player.PlayerMovementController;
            if (pmc != null) { pmc.CanMove = false; pmc.LockCameraControl = false; }
            try { player.SetTorsoLookAtSuppressed(true); }
            catch (Exception e) { WarnOnce("torso", e); }
            var cam = player.CameraSystem;
            if (cam != null)
            {
                _medPrevCam = cam.CurrentCameraMode;
                _medCamSaved = true;
                if (_medPrevCam != CameraSystem.ECameraMode.THIRD_PERSON)
                    cam.SwitchCameraMode(CameraSystem.ECameraMode.THIRD_PERSON, applySmoothing: false, saveToStack: true, autoPop: false);
            }
            _med = true;
            if (!_medDiag)
            {
                _medDiag = true;
                Plugin.L.LogInfo($"Seats: meditating like '{_yogi.gameObject.name}': {_medPairs.Count} bones paired, hips {(_medYogiHip != null ? "found" : "not found")}");
            }
        }

        /// <summary>
        /// Each frame while meditating: the paired bones take the yogi's local rotations, and the
        /// hips take the yogi's hips' place relative to its root, so the player sits where they stand.
        /// </summary>
        private static void MeditatePose(PlayerCharacter player)
        {
            foreach (var (yogiBone, playerBone) in _medPairs)
                if (yogiBone != null && playerBone != null) playerBone.localRotation = yogiBone.localRotation;
            var anim = player.Animator;
            if (_medYogiHip == null || _medPlayerHip == null || _yogi == null || anim == null) return;
            _medPlayerHip.position = anim.transform.TransformPoint(_yogi.transform.InverseTransformPoint(_medYogiHip.position));
        }
    }
}
