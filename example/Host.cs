using Pigeon.Movement;
using UnityEngine;

namespace MycopunkThrowPreview.Example
{
    /// <summary>The host's part: what the game and the mod loader set up before the plug-in runs.</summary>
    public static class Host
    {
        public const int GroundLayer = 8;
        /// <summary>Where the hand holds the grenade, from the camera.</summary>
        public static readonly Vector3 HandOffset = new Vector3(0.2f, -0.3f, 0.4f);

        public static Player Player { get; private set; }

        /// <summary>A camera a little above the ground looking a little up, the local player, then the plug-in.</summary>
        public static void Start()
        {
            var camera = new GameObject("Camera");
            camera.transform.position = new Vector3(0f, 1.6f, 0f);
            camera.transform.rotation = Quaternion.AngleAxis(-15f, Vector3.right);
            camera.AddComponent<Camera>();
            camera.AddComponent<PlayerLook>();

            new GameObject("Ground") { layer = GroundLayer }.AddComponent<Surface>();

            Player = new GameObject("Player").AddComponent<Player>();
            Player.groundLayerMask = new LayerMask { value = 1 << GroundLayer };

            // As the mod loader loads a plug-in.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>A charged grenade in the hand, in the player's grenade slot.</summary>
        public static GrenadeGear Grenade(string name)
        {
            var hand = new GameObject(name);
            hand.transform.position = PlayerLook.Position + PlayerLook.Rotation * HandOffset;
            var grenade = hand.AddComponent<GrenadeGear>();
            grenade.Player = Player;
            grenade.info = new GearInfo { name = name };
            grenade.gunData = new GunData
            {
                bullet = new BulletData
                {
                    speed = 15f,
                    gravity = 9.81f,
                    surfaceCollisionMask = 1 << GroundLayer,
                    range = new DamageRange { maxDamageRange = 100f },
                },
            };
            grenade.Charge = 1f;
            Player.Gear[3] = grenade;
            return grenade;
        }
    }
}
