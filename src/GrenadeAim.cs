using System;
using System.Collections.Generic;
using HarmonyLib;
using MycopunkShared;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MycopunkThrowPreview
{
    /// <summary>
    /// Holding the throw button keeps a ready grenade in hand while its arc is previewed; letting go throws it
    /// through the game's own throw.
    ///
    /// The prediction steps IBullet.SimulateProjectile over the bullet data the throw would carry, bouncing off
    /// hit normals at 0.75 until the bounces run out. What the last real throw of the same grenade carried
    /// (speed, gravity, bounces, masks, range and lifetime) replaces the GunData values once it is known.
    /// </summary>
    internal static class GrenadeAim
    {
        private static InputAction _throwAction;
        private static Player _aiming;
        /// <summary>
        /// True while Tick throws, so the TryThrow prefix lets that call through instead of aiming
        /// again.
        /// </summary>
        private static bool _releasing;
        private static bool _available;

        internal static bool Aiming => _aiming != null;
        /// <summary>True when the last predicted arc ends where it hits, which the landing marker shows.</summary>
        internal static bool HasEnd;

        public static void Install(Harmony harmony)
        {
            try
            {
                // All four patches go in together; any failure disables aiming and leaves the
                // game's throw untouched.
                ModSetup.PatchTogether(
                    harmony,
                    typeof(OnThrowPressedPatch),
                    typeof(TryThrowPatch),
                    typeof(FireBulletPatch),
                    typeof(BulletInitializePatch));
                _available = true;
            }
            catch (Exception exception)
            {
                Disable();
                Plugin.Log.LogWarning("Grenade aiming unavailable: " + exception);
            }
        }

        internal static void Disable()
        {
            _available = false;
            // Clearing _aiming also stops Tick and Fill.
            _aiming = null;
        }

        /// <summary>Fire point relative to the camera for a grenade whose own point is not known yet.</summary>
        private static readonly Vector3 DefaultFireOffset = new Vector3(0.05f, -0.25f, 0.03f);

        private static FireOffsetStore _offsets;

        /// <summary>What the last real throw of each grenade carried.</summary>
        private static readonly Dictionary<GearInfo, Learned> LearnedData = new Dictionary<GearInfo, Learned>();

        private sealed class Learned
        {
            public BulletData Data;
            public float Lifetime;
        }

        private static float Lifetime(SimpleProjectileBullet bullet)
        {
            return bullet.Lifetime;
        }

        public static void LoadOffsets(string path)
        {
            _offsets = new FireOffsetStore(path);
            try
            {
                _offsets.Load();
                Plugin.Log.LogInfo("Grenade fire points: " + _offsets.Count + " known (" + path + ").");
            }
            catch (Exception exception)
            {
                // The store stays in place, empty, so fire points learned from later throws are
                // still saved.
                Plugin.Log.LogWarning("Could not read the grenade fire points; starting without them: " + exception.Message);
            }
        }

        private static Vector3 FireOffset(GearInfo info)
        {
            if (info != null && _offsets != null
                && _offsets.TryGet(info.name, out var x, out var y, out var z))
                return new Vector3(x, y, z);

            return DefaultFireOffset;
        }

        public static void Tick()
        {
            var player = _aiming;
            if (player == null)
                return;

            // The grenade is no longer ready to throw: stop aiming without throwing.
            if (AimedGrenade(player) == null)
            {
                _aiming = null;
                return;
            }

            if (_throwAction == null || !_throwAction.IsPressed())
            {
                _aiming = null;
                // finally clears the flag even if the throw fails; _aiming is already null so Tick
                // does not throw twice.
                _releasing = true;
                try { player.TryThrow(); } finally { _releasing = false; }
            }
        }

        /// <summary>Trajectory for the preview, or false to keep the game's line.</summary>
        public static bool Fill(List<Vector3> points)
        {
            points.Clear();
            var grenade = _aiming != null ? AimedGrenade(_aiming) : null;
            return grenade != null && Predict(grenade, points);
        }

        /// <summary>The grenade that would be thrown right now, or null when none is ready.</summary>
        private static GrenadeGear AimedGrenade(Player player)
        {
            var local = player.IsAlive && player == Player.LocalPlayer ? Grenade(player) : null;
            // A Charge of at least 1 means fully charged. Turning the setting off ends aiming at
            // the next Tick.
            return local != null && !local.Active && ((IActivatedAbility)local).Charge >= 1f && Plugin.GrenadeAim.Value
                ? local
                : null;
        }

        private static GrenadeGear Grenade(Player player)
        {
            var gear = player.Gear;
            // The grenade lives in gear slot 3; a shorter array or other gear there gives null.
            return gear != null && gear.Length > 3 ? gear[3] as GrenadeGear : null;
        }

        /// <summary>
        /// Steps the game's projectile integration (IBullet.SimulateProjectile) over the data the throw would carry.
        /// </summary>
        private static bool Predict(GrenadeGear grenade, List<Vector3> points)
        {
            points.Clear();
            HasEnd = false;

            var look = PlayerLook.Instance;
            if (look == null)
                return false;

            var info = ((IUpgradable)grenade).Info;
            var gunData = grenade.gunData;
            var fire = default(FireData);
            float delay = 0f;

            // The fire point is the stored offset from the camera.
            look.transform.GetPositionAndRotation(out var cameraPosition, out var cameraRotation);
            // Camera-space offset rotated into world space, the reverse of what FireBulletPatch
            // stores.
            var firePosition = cameraPosition + (cameraRotation * FireOffset(info));
            gunData.PrepareFireData(ref fire, firePosition, look, ref delay);

            var data = gunData.GetBulletData(ref fire.firePosition, ref fire.bulletRotation);
            grenade.ModifyBulletData(ref data, OwnerFlags);

            float lifetime = DefaultLifetime;

            // Once a real throw of this grenade has been seen, its values replace what GunData reports.
            Learned learned = null;
            // Also read by the throw log to say where the prediction came from.
            _predictedLearned = info != null && LearnedData.TryGetValue(info, out learned);
            if (_predictedLearned)
            {
                var real = learned.Data;
                lifetime = learned.Lifetime;
                // Position and direction still come from the current aim; only the throw's other
                // values are replaced.
                data.speed = real.speed;
                data.gravity = real.gravity;
                data.maxBounces = real.maxBounces;
                data.surfaceCollisionMask = real.surfaceCollisionMask;
                data.targetCollisionMask = real.targetCollisionMask;
                data.surfaceMagnetism = real.surfaceMagnetism;
                data.targetMagnetism = real.targetMagnetism;
                data.range = real.range;
                data.impactSize = real.impactSize;
            }

            // Without a surface mask the simulation hits nothing; fall back to the player's ground layers.
            if (data.surfaceCollisionMask == 0 && Player.LocalPlayer != null)
                data.surfaceCollisionMask = Player.LocalPlayer.groundLayerMask.value;

            _predicted = data;   // what the line was built from; compared with the real throw in the log

            var velocity = data.direction * data.speed;
            var headPosition = data.position;
            var position = data.position;
            var headRotation = data.rotation;
            var rotation = data.rotation;

            var hit = default(RaycastHit);
            int bounces = 0;
            points.Add(position);

            // Lifetime 10 s at a 0.02 s fixed step gives 500 steps; at 0.01 s the 1000 steps are
            // capped at 600.
            int steps = Mathf.Min(MaxSteps, Mathf.CeilToInt(lifetime / Time.fixedDeltaTime));
            float maxRange = data.range.maxDamageRange;
            for (int step = 0; step < steps; step++)
            {
                int type = IBullet.SimulateProjectile(
                    ref data, ref velocity, ref headPosition, ref position,
                    ref headRotation, ref rotation, ref hit, OwnerFlags);

                // A zero result is treated as no contact this step.
                if (type == 0)
                {
                    points.Add(position);
                    // data.position moves to each bounce point, so range is measured in a straight
                    // line from the last bounce.
                    if (maxRange > 0f && (position - data.position).magnitude > maxRange)
                    {
                        _lastEnd = "out of range after " + step + " steps, " + bounces + " bounces";
                        return true;
                    }
                    continue;
                }

                points.Add(hit.point);

                // Out of bounces: the arc ends at the hit; otherwise bounce and keep flying.
                if (bounces >= data.maxBounces)
                {
                    HasEnd = true;
                    _lastEnd = "hit (" + type + ") at " + hit.point.ToString("F1") + " after " + step + " steps, " + bounces + " bounces";
                    return true;
                }

                bounces++;
                // Each bounce keeps 75% of the speed: after two bounces 0.5625 of the launch
                // speed.
                velocity = Vector3.Reflect(velocity, hit.normal) * 0.75f;
                // The next step starts from the hit point in the reflected direction.
                data.direction = velocity.normalized;
                data.position = hit.point;
                headPosition = position = hit.point;
            }

            _lastEnd = "no hit in " + steps + " steps, " + bounces + " bounces";

            return true;
        }

        private static string _lastEnd = "";
        private static bool _predictedLearned;

        private static BulletData? _predicted;

        /// <summary>
        /// Remembers the throw action, so a held button can be told from a released one.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnThrowPressed")]
        internal static class OnThrowPressedPatch
        {
            [HarmonyPrefix]
            private static void Prefix(InputAction.CallbackContext context) => _throwAction = context.action;
        }

        [HarmonyPatch(typeof(Player), "TryThrow")]
        internal static class TryThrowPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Player __instance)
            {
                try
                {
                    // The game's throw runs unchanged when aiming is off, during the release
                    // throw, or for other players.
                    if (!_available || _releasing || !Plugin.GrenadeAim.Value || __instance != Player.LocalPlayer)
                        return true;

                    var grenade = Grenade(__instance);
                    if (grenade == null || grenade.Active || ((IActivatedAbility)grenade).Charge < 1f)
                        return true;

                    // Without the button held the throw goes through normally.
                    if (_throwAction == null || !_throwAction.IsPressed())
                        return true;

                    _aiming = __instance;
                    // Skipping the game's method keeps the grenade in hand while the button is
                    // held.
                    return false;   // throws when let go (Tick)
                }
                catch (Exception exception)
                {
                    // Any failure falls back to the normal throw.
                    Plugin.Log.LogWarning("Grenade aiming failed; throwing normally: " + exception);
                    _aiming = null;
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(Throwable), "FireBullet")]
        internal static class FireBulletPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Throwable __instance)
            {
                // Only the local player's grenades update the stored fire points.
                if (!(__instance is GrenadeGear) || __instance.Player != Player.LocalPlayer)
                    return;

                var fire = __instance.fireData;
                var info = ((IUpgradable)__instance).Info;
                if (info == null || _offsets == null)
                    return;

                // The fire point, relative to the camera.
                var fromCamera = Quaternion.Inverse(PlayerLook.Rotation) * (fire.firePosition - PlayerLook.Position);

                // Set refuses unchanged points and bad names, so the file is not rewritten for
                // them.
                if (!_offsets.Set(info.name, fromCamera.x, fromCamera.y, fromCamera.z))
                    return;

                // Written only when the point changed.
                try { _offsets.Save(); }
                catch (Exception exception) { Plugin.Log.LogWarning("Could not save the grenade fire points: " + exception.Message); }
            }
        }

        /// <summary>
        /// Learns what a real throw of the local player's grenade carried, and logs it against the prediction.
        /// </summary>
        [HarmonyPatch(typeof(SimpleProjectileBullet), nameof(IBullet.Initialize))]
        internal static class BulletInitializePatch
        {
            [HarmonyPostfix]
            private static void Postfix(
                SimpleProjectileBullet __instance,
                BulletData data,
                IDamageSource source,
                BulletFlags flags)
            {
                try
                {
                    // Only grenade bullets flagged as owned and fired from GrenadeGear are
                    // learned.
                    if (!(__instance is GrenadeBullet) || !flags.IsOwner() || !(source is GrenadeGear grenade))
                        return;

                    float lifetime = Lifetime(__instance);

                    var info = ((IUpgradable)grenade).Info;
                    if (info == null)
                        return;

                    // A lifetime of zero or less falls back to DefaultLifetime; a later throw of
                    // the same grenade overwrites the entry.
                    LearnedData[info] = new Learned { Data = data, Lifetime = lifetime > 0f ? lifetime : DefaultLifetime };

                    // Logged only when an arc was predicted since the last report.
                    if (_predicted.HasValue)
                    {
                        var p = _predicted.Value;
                        Plugin.Log.LogInfo(
                            "grenade thrown (" + __instance.GetType().Name + ", lifetime " + lifetime.ToString("F1") + " s, prediction from "
                            + (_predictedLearned ? "its last throw" : "GunData") + "). predicted vs real: "
                            + "pos " + p.position.ToString("F2") + " / " + data.position.ToString("F2") + ", "
                            + "dir " + p.direction.ToString("F3") + " / " + data.direction.ToString("F3") + ", "
                            + "speed " + p.speed.ToString("F1") + " / " + data.speed.ToString("F1") + ", "
                            + "gravity " + p.gravity.ToString("F2") + " / " + data.gravity.ToString("F2") + ", "
                            + "bounces " + p.maxBounces + " / " + data.maxBounces + ", "
                            + "surface mask " + p.surfaceCollisionMask + " / " + data.surfaceCollisionMask + ", "
                            + "target mask " + p.targetCollisionMask + " / " + data.targetCollisionMask + ", "
                            + "range " + p.range.maxDamageRange.ToString("F0") + " / " + data.range.maxDamageRange.ToString("F0")
                            + " | arc: " + _lastEnd);
                        _predicted = null;   // not reported twice
                    }
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("Could not read the thrown grenade: " + exception);
                }
            }
        }

        private const float DefaultLifetime = 10f;
        /// <summary>
        /// Caps the simulation work per Predict call, whatever the lifetime.
        /// </summary>
        private const int MaxSteps = 600;
        /// <summary>
        /// The same flags go to ModifyBulletData and to the simulation, so both treat the bullet
        /// alike.
        /// </summary>
        private const BulletFlags OwnerFlags = BulletFlags.Mask | BulletFlags.Player;
    }
}
