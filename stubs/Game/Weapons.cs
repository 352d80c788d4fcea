// Stand-in for the game's weapon classes (global namespace): Gun, GunAmmo and the projectiles (ProjectileHit,
// MoveTransform, RayHitReflect, HitInfo). A projectile flies by its velocity, hits the first player circle
// on its path (not its owner's) and bounces off the arena's walls at x and y = ±20.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Gun : MonoBehaviour
{
    public const float ArenaHalfSize = 20f;
    public Player player;
    public float damage, attackSpeed, recoil, bodyRecoil;
    public int numberOfProjectiles, reflects;
    public Color projectileColor;
    public float sinceAttack = 10f;
    public Action<GameObject> ShootPojectileAction;

    public Gun() => ResetStats();

    public void ResetStats()
    {
        damage = 1f;
        attackSpeed = 0.3f;
        recoil = 1f;
        bodyRecoil = 1f;
        numberOfProjectiles = 1;
        reflects = 0;
        projectileColor = Color.white;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (!player) player = GetComponentInParent<Player>();
    }

    private void Update() => sinceAttack += Time.deltaTime;

    /// <summary>The player presses fire: refused during the cooldown or without ammo.</summary>
    public bool Attack(float charge, bool forceAttack = false, float damageM = 1f, float recoilMul = 1f, bool useAmmo = true)
    {
        GunAmmo ammo = GetComponent<GunAmmo>();
        if (sinceAttack < attackSpeed || (ammo && ammo.currentAmmo <= 0)) return false;
        sinceAttack = 0f;
        DoAttack(charge, forceAttack, damageM, recoilMul, useAmmo);
        return true;
    }

    /// <summary>Fires numberOfProjectiles bullets toward the player's aim; the shot takes one round.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAttack(float charge, bool forceAttack = false, float damageM = 1f, float recoilMul = 1f, bool useAmmo = true)
    {
        Vector2 aim = ((Vector2)player.data.aimDirection).normalized;
        if (aim.sqrMagnitude < 0.5f) aim = Vector2.right;
        for (int index = 0; index < numberOfProjectiles; index++)
        {
            var bullet = new GameObject("Bullet");
            bullet.transform.position = transform.position;
            ProjectileHit hit = bullet.AddComponent<ProjectileHit>();
            hit.damage = 55f * damage * damageM;
            hit.ownPlayer = player;
            hit.ownWeapon = gameObject;
            bullet.AddComponent<MoveTransform>().velocity = aim * 30f;
            bullet.AddComponent<RayHitReflect>();
            ApplyProjectileStats(bullet, numberOfProjectiles, damageM, 0f);
            BulletInit(bullet, numberOfProjectiles, damageM, 0f, useAmmo && index == 0);
            ShootPojectileAction?.Invoke(bullet);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyProjectileStats(GameObject obj, int numOfProj = 1, float damageM = 1f, float randomSeed = 0f)
    {
        obj.GetComponent<RayHitReflect>().reflects = reflects;
        obj.GetComponent<ProjectileHit>().projectileColor = projectileColor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletInit(GameObject bullet, int usedNumberOfProjectiles, float damageM, float randomSeed, bool useAmmo = true)
    {
        GunAmmo ammo = GetComponent<GunAmmo>();
        if (useAmmo && ammo) ammo.currentAmmo--;
    }
}

/// <summary>A magazine that reloads by itself once empty, after the reload time.</summary>
public class GunAmmo : MonoBehaviour
{
    public int maxAmmo, currentAmmo;
    public float reloadTime = 2f;
    public float reloadTimeMultiplier;
    public float reloadsAt = -1f;

    public GunAmmo() => ResetStats();

    public void ResetStats()
    {
        maxAmmo = 3;
        reloadTimeMultiplier = 1f;
        ReloadAmmo(false);
    }

    public void ReloadAmmo(bool playSound = true)
    {
        currentAmmo = maxAmmo;
        reloadsAt = -1f;
    }

    private void Update()
    {
        if (currentAmmo > 0) return;
        if (reloadsAt < 0f) reloadsAt = Time.time + reloadTime * reloadTimeMultiplier;
        else if (Time.time >= reloadsAt) ReloadAmmo(false);
    }
}

public enum HasToReturn { canContinue, hasToReturn }

public class HitInfo
{
    public Vector2 point;
    public Vector2 normal;
    public Transform transform;
    public Collider2D collider;
}

public class ProjectileHit : MonoBehaviour
{
    public float damage;
    public Player ownPlayer;
    public GameObject ownWeapon;
    public Color projectileColor;
    private readonly List<Action<HitInfo>> _hitActions = new List<Action<HitInfo>>();

    public void AddHitActionWithData(Action<HitInfo> action) => _hitActions.Add(action);

    public void RunHitActions(HitInfo hit)
    {
        foreach (Action<HitInfo> action in _hitActions.ToArray()) action(hit);
    }
}

/// <summary>Moves the projectile by its velocity each frame, hitting players and walls on the way.</summary>
public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;

    private void Update()
    {
        ProjectileHit hit = GetComponent<ProjectileHit>();
        Vector2 from = transform.position;
        Vector2 to = from + (Vector2)velocity * Time.deltaTime;
        float radius = 0.15f * Mathf.Abs(transform.localScale.x);
        foreach (Player target in (PlayerManager.instance ? PlayerManager.instance.players.ToArray() : new Player[0])
            .OrderBy(p => p ? ((Vector2)p.transform.position - from).sqrMagnitude : 0f))
        {
            CircleCollider2D body = target ? target.GetComponent<CircleCollider2D>() : null;
            if (!body || !hit || target == hit.ownPlayer || target.data.dead) continue;
            Vector2 point = Physics2D.ClosestPoint(from, to, body.Center);
            float reach = body.WorldRadius + radius;
            if ((point - body.Center).sqrMagnitude > reach * reach) continue;
            target.data.healthHandler.CallTakeDamage(((Vector2)velocity).normalized * hit.damage, point, hit.ownWeapon, hit.ownPlayer, true);
            hit.RunHitActions(new HitInfo { point = point, normal = (point - body.Center).normalized, transform = target.transform, collider = body });
            Destroy(gameObject);
            return;
        }
        transform.position = to;
        float limit = Gun.ArenaHalfSize;
        if (Mathf.Abs(to.x) < limit && Mathf.Abs(to.y) < limit) return;
        var wall = new HitInfo
        {
            point = new Vector2(Mathf.Clamp(to.x, -limit, limit), Mathf.Clamp(to.y, -limit, limit)),
            normal = Mathf.Abs(to.x) >= limit ? new Vector2(-Mathf.Sign(to.x), 0f) : new Vector2(0f, -Mathf.Sign(to.y))
        };
        transform.position = wall.point;
        RayHitReflect reflect = GetComponent<RayHitReflect>();
        if (reflect && reflect.DoHitEffect(wall) == HasToReturn.canContinue) return;
        if (hit) hit.RunHitActions(wall);
        Destroy(gameObject);
    }
}

public class RayHitReflect : MonoBehaviour
{
    private ProjectileHit projHit;
    public int reflects;
    public float dmgM = 1f;
    public float timeOfBounce = -1000f;

    private void Awake() => projHit = GetComponent<ProjectileHit>();

    /// <summary>Bounces while reflects remain: velocity mirrored on the wall, damage × dmgM.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public HasToReturn DoHitEffect(HitInfo hit)
    {
        if (reflects <= 0) return HasToReturn.hasToReturn;
        reflects--;
        MoveTransform move = GetComponent<MoveTransform>();
        Vector2 velocity = move.velocity;
        move.velocity = velocity - 2f * Vector2.Dot(velocity, hit.normal) * hit.normal;
        if (projHit) projHit.damage *= dmgM;
        timeOfBounce = Time.time;
        return HasToReturn.canContinue;
    }
}
