// Stand-in for the game's ranged weapons and ballistics (the game's own assemblies): shots really
// fly, one step a frame, and the simulated trajectory steps the very same flight.
using System.Runtime.CompilerServices;
using Ballistics;
using Sons.Items.Core;
using UnityEngine;

namespace Sons.Weapon
{
    public class RangedWeaponController : MonoBehaviour
    {
        public enum AttackState { Idle, Draw }

        public bool IsAiming { get; set; }
        public bool _isCharging;
        public AttackState _attackState;
    }

    public class BowWeaponController : RangedWeaponController { }

    public class AmmoProperties
    {
        public ProjectileInfo ProjectileInfo = new();
    }

    public class Ammo
    {
        public AmmoProperties _properties = new();
    }

    public class RangedWeapon : MonoBehaviour
    {
        public bool _controlledByAI;
        public bool _isLocalPlayer;
        public bool _useModifiedScreenPostion;
        public RangedWeaponController? _rangedWeaponController;
        public Transform? _projectilePhysicalSpawnPoint;
        public Transform? _aimTransform;
        public Transform? _projectileTransform;
        // Weapons that show the game's own landing target while aimed.
        public GameObject? _impactTargetInstance;
        public LineRenderer? _trajectoryPathInstance;
        public ProjectileInfo _simulatedBulletInfo = new();
        // Stand-in fields: what the shot flies with, the loaded ammo (none for thrown items), the
        // layers a projectile hits, whether a laser sight is fitted.
        public ProjectileInfo _projectile = new();
        public Ammo? _ammo;
        public int _hitMask = ~0;
        public bool _laserSight;

        public ItemData? ItemData { get; set; }
        public Bullet? LastFiredProjectile { get; private set; }
        public Transform? physicalSpawnPoint => _projectilePhysicalSpawnPoint;
        public bool IsAiming => _rangedWeaponController != null && _rangedWeaponController.IsAiming;

        public bool HasLaserSight() => _laserSight;
        public Transform? GetProjectileTransform() => _projectileTransform;
        public LayerMask GetHitMask() => new() { value = _hitMask };
        public Ammo? GetAmmo() => _ammo;

        public bool TryGetRangedWeaponController(ref RangedWeaponController? controller)
        {
            controller = GetComponentInChildren<RangedWeaponController>(true);
            return controller != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Shoot(Vector3 direction, float power, int shotIndex) => Launch(direction);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Throw(Vector3 direction) => Launch(direction);

        private void Launch(Vector3 direction)
            => LastFiredProjectile = BulletHandler.Instance!.Launch(this, (physicalSpawnPoint ?? transform).position, direction.normalized * _projectile.speed);

        public BulletHandler.TrajectoryData SimulateTrajectory(Vector3 from, Vector3 dir)
            => BulletHandler.Simulate(this, from, dir.normalized * _simulatedBulletInfo.speed, _simulatedBulletInfo);

        // From the spawn point along the screen's aim.
        public BulletHandler.TrajectoryData SimulateTrajectory()
        {
            var spawn = physicalSpawnPoint ?? transform;
            var cam = Camera.main;
            return SimulateTrajectory(spawn.position, cam != null ? cam.transform.forward : spawn.forward);
        }

        // While aimed, the game's own landing target stands at the simulated landing, its arc drawn.
        private void Update()
        {
            if (_impactTargetInstance == null)
                return;
            var path = IsAiming ? SimulateTrajectory() : null;
            _impactTargetInstance.SetActive(path is { surfaceImpactDetected: true });
            if (path is not { surfaceImpactDetected: true })
                return;
            _impactTargetInstance.transform.position = path.resultingSurfaceImpactInfo!.rayHit.point;
            _trajectoryPathInstance!.positionCount = path.arcPoints.Count;
            for (var i = 0; i < path.arcPoints.Count; i++)
                _trajectoryPathInstance.SetPosition(i, path.arcPoints[i]);
        }
    }
}

namespace Ballistics
{
    public class ProjectileInfo
    {
        public float speed = 50f;
        public float gravity = 9.81f;
        // Seconds of flight before the game hides the projectile.
        public float lifetime = 10f;
    }

    public class SurfaceImpactInfo
    {
        public RaycastHit rayHit;
        public Sons.Weapon.RangedWeapon weapon = null!;
    }

    public class ProjectileImpactObject : MonoBehaviour
    {
        // The game's effects of a hit (damage, sound, marks) are not stood in; the last one is kept.
        public SurfaceImpactInfo? LastImpact;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Impact(SurfaceImpactInfo surfaceImpactInfo) => LastImpact = surfaceImpactInfo;
    }

    public class Bullet : MonoBehaviour
    {
        // New for each shot, also when the bullet object is reused.
        public int Id;
        internal Vector3 Velocity;
        internal Sons.Weapon.RangedWeapon Weapon = null!;
        internal float Age;
        internal bool Landed;
    }

    public class BulletHandler : MonoBehaviour
    {
        public class TrajectoryData
        {
            public List<Vector3> arcPoints = new();
            public bool surfaceImpactDetected;
            public SurfaceImpactInfo? resultingSurfaceImpactInfo;
        }

        // One step a frame for each bullet, and for each step of a simulated flight.
        private const float StepSeconds = 1f / 60f;
        // A landed bullet stays where it is this long before it is hidden for reuse.
        private const float LandedSeconds = 3f;
        private static int _lastId;
        private readonly List<Bullet> _bullets = new();

        public static BulletHandler? Instance { get; private set; }

        private void Awake() => Instance = this;

        private void Update() => UpdateBullets();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBullets()
        {
            foreach (var b in _bullets.ToArray())
            {
                if (b == null || !b.gameObject.activeSelf)
                    continue;
                b.Age += StepSeconds;
                if (b.Age > (b.Landed ? LandedSeconds : b.Weapon._projectile.lifetime))
                {
                    b.gameObject.SetActive(false);
                    continue;
                }
                if (b.Landed)
                    continue;
                var (pos, vel) = (b.transform.position, b.Velocity);
                var hit = Step(ref pos, ref vel, b.Weapon._projectile.gravity, b.Weapon._hitMask, out var rayHit);
                b.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(vel));
                b.Velocity = vel;
                if (!hit)
                    continue;
                (b.Landed, b.Age) = (true, 0f);
                b.GetComponent<ProjectileImpactObject>()!.Impact(new SurfaceImpactInfo { rayHit = rayHit, weapon = b.Weapon });
            }
        }

        // A hidden bullet is reused before a new one is made.
        internal Bullet Launch(Sons.Weapon.RangedWeapon weapon, Vector3 from, Vector3 velocity)
        {
            var b = _bullets.FirstOrDefault(x => x != null && !x.gameObject.activeSelf);
            if (b == null)
            {
                var go = new GameObject("Bullet");
                b = go.AddComponent<Bullet>();
                go.AddComponent<ProjectileImpactObject>();
                _bullets.Add(b);
            }
            (b.Id, b.Weapon, b.Velocity, b.Age, b.Landed) = (++_lastId, weapon, velocity, 0f, false);
            b.transform.SetPositionAndRotation(from, Quaternion.LookRotation(velocity));
            b.gameObject.SetActive(true);
            return b;
        }

        internal static TrajectoryData Simulate(Sons.Weapon.RangedWeapon weapon, Vector3 from, Vector3 velocity, ProjectileInfo info)
        {
            var data = new TrajectoryData();
            var (pos, vel) = (from, velocity);
            data.arcPoints.Add(pos);
            for (var t = 0f; t < info.lifetime && !data.surfaceImpactDetected; t += StepSeconds)
            {
                if (Step(ref pos, ref vel, info.gravity, weapon._hitMask, out var hit))
                    (data.surfaceImpactDetected, data.resultingSurfaceImpactInfo) = (true, new SurfaceImpactInfo { rayHit = hit, weapon = weapon });
                data.arcPoints.Add(pos);
            }
            return data;
        }

        // One step of a flight: a line cast against the weapon's hit mask, and gravity.
        private static bool Step(ref Vector3 pos, ref Vector3 vel, float gravity, int mask, out RaycastHit hit)
        {
            var next = pos + vel * StepSeconds;
            vel = vel + Vector3.down * (gravity * StepSeconds);
            var hitSomething = Physics.Linecast(pos, next, out hit, mask);
            pos = hitSomething ? hit.point : next;
            return hitSomething;
        }
    }
}
