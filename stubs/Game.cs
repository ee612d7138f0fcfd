// Stand-in for the game, which can't be had here: the player, its camera and its grenade, and a bullet that
// flies under gravity until it crosses a flat surface. Only what lets the plug-in take its real path.
using System.Runtime.CompilerServices;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Pigeon.Movement
{
    public sealed class Player : MonoBehaviour
    {
        public static Player LocalPlayer;

        public bool IsAlive = true;
        /// <summary>The grenade is in slot 3.</summary>
        public IUpgradable[] Gear = new IUpgradable[4];
        public LayerMask groundLayerMask;
        public readonly InputAction throwAction = new InputAction("Throw");

        private void Awake()
        {
            LocalPlayer = this;
            throwAction.performed += OnThrowPressed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnThrowPressed(InputAction.CallbackContext context) => TryThrow();

        /// <summary>Throws the grenade in slot 3 when it is ready, spending its charge.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryThrow()
        {
            if (Gear[3] is GrenadeGear grenade && !grenade.Active && grenade.Charge >= 1f)
            {
                grenade.FireBullet();
                grenade.Charge = 0f;
            }
        }
    }

    /// <summary>Sits on the camera; the player aims where it looks.</summary>
    public sealed class PlayerLook : MonoBehaviour
    {
        public static PlayerLook Instance { get; private set; }
        public static Camera LocalCamera => Instance == null ? null : Instance.GetComponent<Camera>();
        public static Vector3 Position => Instance.transform.position;
        public static Quaternion Rotation => Instance.transform.rotation;

        private void Awake() => Instance = this;
    }
}

public interface IUpgradable
{
    GearInfo Info { get; }
}

public interface IActivatedAbility
{
    /// <summary>1 when fully charged.</summary>
    float Charge { get; }
}

public interface IDamageSource
{
}

public sealed class GearInfo : Object
{
}

[System.Flags]
public enum BulletFlags
{
    None = 0,
    Mask = 1,
    Player = 2,
}

public static class BulletFlagsExtensions
{
    /// <summary>A bullet fired by this machine's own player.</summary>
    public static bool IsOwner(this BulletFlags flags) => (flags & BulletFlags.Player) != 0;
}

public struct DamageRange
{
    public float maxDamageRange;
}

public struct BulletData
{
    public Vector3 position;
    public Vector3 direction;
    public Quaternion rotation;
    public float speed;
    public float gravity;
    public int maxBounces;
    public int surfaceCollisionMask;
    public int targetCollisionMask;
    public float surfaceMagnetism;
    public float targetMagnetism;
    public DamageRange range;
    public float impactSize;
}

public struct FireData
{
    public Vector3 firePosition;
    public Quaternion bulletRotation;
}

public sealed class GunData
{
    /// <summary>What each bullet carries, but for where it starts and its direction.</summary>
    public BulletData bullet;

    /// <summary>Fires from the given point in the direction the player looks.</summary>
    public void PrepareFireData(ref FireData fire, Vector3 firePosition, PlayerLook look, ref float delay)
    {
        fire.firePosition = firePosition;
        fire.bulletRotation = look.transform.rotation;
        delay = 0f;
    }

    public BulletData GetBulletData(ref Vector3 position, ref Quaternion rotation)
    {
        var data = bullet;
        data.position = position;
        data.rotation = rotation;
        data.direction = rotation * Vector3.forward;
        return data;
    }
}

public abstract class Throwable : MonoBehaviour
{
    public Player Player;
    public FireData fireData;
    public GunData gunData;

    public virtual void ModifyBulletData(ref BulletData data, BulletFlags flags)
    {
    }

    /// <summary>Fires a grenade bullet from where this gear is held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireBullet()
    {
        float delay = 0f;
        var flags = Player == Player.LocalPlayer ? BulletFlags.Mask | BulletFlags.Player : BulletFlags.Mask;
        gunData.PrepareFireData(ref fireData, transform.position, PlayerLook.Instance, ref delay);
        var data = gunData.GetBulletData(ref fireData.firePosition, ref fireData.bulletRotation);
        ModifyBulletData(ref data, flags);
        new GrenadeBullet().Initialize(data, this as IDamageSource, flags);
    }
}

public sealed class GrenadeGear : Throwable, IUpgradable, IActivatedAbility, IDamageSource
{
    public GearInfo info;
    public bool Active;

    public float Charge { get; set; }
    GearInfo IUpgradable.Info => info;
}

/// <summary>A flat surface through the object's position, facing its up axis, on the object's layer.</summary>
public sealed class Surface : MonoBehaviour
{
}

public interface IBullet
{
    void Initialize(BulletData data, IDamageSource source, BulletFlags flags);

    /// <summary>
    /// Advances the bullet one fixed step under data.gravity. Returns 1 with the hit where the step crosses a
    /// surface whose layer is in data.surfaceCollisionMask, else 0.
    /// </summary>
    static int SimulateProjectile(
        ref BulletData data, ref Vector3 velocity, ref Vector3 headPosition, ref Vector3 position,
        ref Quaternion headRotation, ref Quaternion rotation, ref RaycastHit hit, BulletFlags flags)
    {
        float step = Time.fixedDeltaTime;
        velocity = velocity + Vector3.down * (data.gravity * step);
        var from = position;
        var to = from + velocity * step;

        foreach (var surface in Object.FindObjectsOfType<Surface>())
        {
            if ((data.surfaceCollisionMask & (1 << surface.gameObject.layer)) == 0)
                continue;

            var normal = surface.transform.up;
            float before = Vector3.Dot(from - surface.transform.position, normal);
            float after = Vector3.Dot(to - surface.transform.position, normal);
            if (before >= 0f && after < 0f)
            {
                hit.point = from + (to - from) * (before / (before - after));
                hit.normal = normal;
                headPosition = position = hit.point;
                return 1;
            }
        }

        headPosition = position = to;
        return 0;
    }
}

public class SimpleProjectileBullet : IBullet
{
    public float Lifetime = 5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(BulletData data, IDamageSource source, BulletFlags flags)
    {
    }
}

public sealed class GrenadeBullet : SimpleProjectileBullet
{
}
