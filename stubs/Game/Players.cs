// Stand-in for the game's player classes (global namespace): Player, CharacterData, HealthHandler,
// DamageOverTime, Block, CharacterStatModifiers, GeneralInput, Holding, StunHandler and PlayerManager.
// They do the game's part plainly: health, damage, blocking, stats and the round reset.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Player : MonoBehaviour
{
    public int playerID;
    public int teamID;
    public CharacterData data;

    /// <summary>The game's round reset: gun, health, block and stats back to their base values.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FullReset()
    {
        foreach (Gun gun in GetComponentsInChildren<Gun>(true)) gun.ResetStats();
        foreach (GunAmmo ammo in GetComponentsInChildren<GunAmmo>(true)) ammo.ResetStats();
        GetComponent<Block>().ResetStats();
        CharacterStatModifiers stats = GetComponent<CharacterStatModifiers>();
        stats.ResetStats();
        stats.remainingRespawns = stats.respawns;
        data.maxHealth = 100f;
        data.health = data.maxHealth;
        data.dead = false;
        data.currentJumps = data.jumps;
    }
}

public class CharacterData : MonoBehaviour
{
    public float maxHealth = 100f;
    public float health = 100f;
    public bool dead;
    public bool isPlaying = true;
    public int jumps = 1;
    public int currentJumps = 1;
    public Vector3 aimDirection = Vector3.right;
    public Player player;
    public PhotonView view;
    public HealthHandler healthHandler;
    public Block block;
    public GeneralInput input;
}

public class HealthHandler : MonoBehaviour
{
    private CharacterData data;

    private void Awake() => data = GetComponent<CharacterData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true)
    {
        // The stub calls TakeDamage directly on this machine. In the game, CallTakeDamage sends
        // the damage as a Photon RPC so that each client applies it.
        TakeDamage(damage, position, Color.white, damagingWeapon, damagingPlayer, lethal, false);
    }

    /// <summary>Spread over time when the player's stats ask for it, else dealt at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(Vector2 damage, Vector2 position, Color dmgColor, GameObject damagingWeapon, Player damagingPlayer, bool lethal, bool ignoreBlock)
    {
        if (data.dead) return;
        float seconds = GetComponent<CharacterStatModifiers>().secondsToTakeDamageOver;
        if (seconds > 0f)
            TakeDamageOverTime(damage, position, seconds, 0.25f, dmgColor, damagingWeapon, damagingPlayer, lethal);
        else
            DoDamage(damage, position, dmgColor, damagingWeapon, damagingPlayer, lethal, ignoreBlock);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamageOverTime(Vector2 damage, Vector2 position, float time, float interval, Color color, GameObject damagingWeapon, Player damagingPlayer, bool lethal)
    {
        GetComponent<DamageOverTime>().TakeDamageOverTime(damage, position, time, interval, color, damagingWeapon, damagingPlayer, lethal);
    }

    /// <summary>
    /// Nothing while the block is up unless ignoreBlock; the attacker heals by its life steal; at 0 health a
    /// remaining respawn brings the player back at full health, else the player is dead.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon, Player damagingPlayer, bool lethal, bool ignoreBlock)
    {
        if (data.dead || (!ignoreBlock && data.block && data.block.IsBlocking())) return;
        float amount = damage.magnitude;
        data.health -= amount;
        if (damagingPlayer && damagingPlayer.data && damagingPlayer.data.healthHandler)
            damagingPlayer.data.healthHandler.Heal(amount * damagingPlayer.GetComponent<CharacterStatModifiers>().lifeSteal);
        if (data.health > 0f) return;
        CharacterStatModifiers stats = GetComponent<CharacterStatModifiers>();
        if (stats.remainingRespawns > 0)
        {
            stats.remainingRespawns--;
            data.health = data.maxHealth;
            return;
        }
        data.health = 0f;
        data.dead = true;
    }

    public void Heal(float healAmount)
    {
        if (healAmount <= 0f || data.dead) return;
        data.health = Mathf.Min(data.health + healAmount, data.maxHealth);
    }

    public void CallTakeForce(Vector2 force, ForceMode2D forceMode = ForceMode2D.Force, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f)
    {
        GetComponent<Rigidbody2D>().velocity += force;
    }
}

public class DamageOverTime : MonoBehaviour
{
    private HealthHandler health;

    private void Awake() => health = GetComponent<HealthHandler>();

    public void TakeDamageOverTime(Vector2 damage, Vector2 position, float time, float interval, Color color, GameObject damagingWeapon, Player damagingPlayer, bool lethal)
    {
        StartCoroutine(DoDamageOverTime(damage, position, time, interval, color, damagingWeapon, damagingPlayer, lethal));
    }

    /// <summary>The damage in equal ticks, one every interval, over time seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator DoDamageOverTime(Vector2 damage, Vector2 position, float time, float interval, Color color, GameObject damagingWeapon, Player damagingPlayer, bool lethal)
    {
        int ticks = Mathf.Max(1, Mathf.RoundToInt(time / interval));
        for (int tick = 0; tick < ticks; tick++)
        {
            yield return new WaitForSeconds(interval);
            health.DoDamage(damage / ticks, position, color, damagingWeapon, damagingPlayer, lethal, false);
        }
    }
}

public class BlockTrigger : MonoBehaviour
{
    public enum BlockTriggerType { Default }
}

public class Block : MonoBehaviour
{
    private CharacterData data;
    public float sinceBlock = 10f;
    public float counter = 10f;
    public float cooldown = 4f;
    public float cdMultiplier = 1f;
    public float healing;

    private void Awake() => data = GetComponent<CharacterData>();

    private void Update()
    {
        sinceBlock += Time.deltaTime;
        counter += Time.deltaTime;
    }

    public void ResetStats()
    {
        cdMultiplier = 1f;
        healing = 0f;
    }

    public float Cooldown() => cooldown * cdMultiplier;
    public bool IsOnCD() => counter < Cooldown();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBlocking() => sinceBlock < 0.3f;

    /// <summary>The player presses block: refused while on cooldown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryBlock()
    {
        if (IsOnCD()) return;
        CallDoBlock(true, false, BlockTrigger.BlockTriggerType.Default, Vector3.zero, false);
    }

    public void CallDoBlock(bool firstBlock, bool dontSetCD, BlockTrigger.BlockTriggerType triggerType, Vector3 useBlockPos, bool onlyBlockEffects)
    {
        // The stub runs the block locally. In the game, CallDoBlock sends RPCA_DoBlock to all
        // clients over Photon.
        RPCA_DoBlock(firstBlock, dontSetCD, triggerType, useBlockPos, onlyBlockEffects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoBlock(bool firstBlock, bool dontSetCD, BlockTrigger.BlockTriggerType triggerType, Vector3 useBlockPos, bool onlyBlockEffects)
    {
        sinceBlock = 0f;
        if (!dontSetCD) counter = 0f;
        if (healing > 0f && data.healthHandler) data.healthHandler.Heal(healing);
    }
}

public class CharacterStatModifiers : MonoBehaviour
{
    private CharacterData data;
    public float movementSpeed, jump, regen, lifeSteal, secondsToTakeDamageOver, slow;
    public int respawns, remainingRespawns;

    private void Awake() => data = GetComponent<CharacterData>();

    public CharacterStatModifiers() => ResetStats();

    public void ResetStats()
    {
        movementSpeed = 1f;
        jump = 1f;
        regen = 0f;
        lifeSteal = 0f;
        secondsToTakeDamageOver = 0f;
        slow = 0f;
        respawns = 0;
    }

    /// <summary>In the game this pushes the stats to the movement; the stand-in's movement reads them directly.</summary>
    public void WasUpdated() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSlow() => slow;
}

public class GeneralInput : MonoBehaviour
{
    private CharacterData data;
    public Vector3 aimDirection = Vector3.right;
    public Vector3 direction;
    /// <summary>Where the player's mouse or stick aims; the host sets it.</summary>
    public Vector3 aim = Vector3.right;

    private void Awake() => data = GetComponent<CharacterData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        aimDirection = aim;
        data.aimDirection = aimDirection;
    }
}

public class Holdable : MonoBehaviour { }

/// <summary>Holds the gun at the player, turned so that its up points along the aim.</summary>
public class Holding : MonoBehaviour
{
    public Holdable holdable;

    private void Update()
    {
        CharacterData data = GetComponent<CharacterData>();
        if (!holdable || !data) return;
        holdable.transform.localPosition = Vector3.zero;
        holdable.transform.localAngle = Mathf.Atan2(data.aimDirection.y, data.aimDirection.x) * Mathf.Rad2Deg - 90f;
    }
}

public class StunHandler : MonoBehaviour
{
    public float stunnedUntil;
    public void AddStun(float seconds) => stunnedUntil = Mathf.Max(stunnedUntil, Time.time + seconds);
    public float RemainingStun => Mathf.Max(0f, stunnedUntil - Time.time);
}

public static class TimeHandler
{
    public static float timeScale = 1f;
}

public static class Optionshandler
{
    public static bool leftStickAim;
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();

    private void Awake() => instance = this;

    /// <summary>The game's spawn: a player with its parts, holding a gun whose child shows the gun's sprite.</summary>
    public Player Spawn(int playerID, int teamID, Vector3 position, int ownerActor)
    {
        var body = new GameObject("Player " + playerID);
        body.transform.position = position;
        Player player = body.AddComponent<Player>();
        CharacterData data = body.AddComponent<CharacterData>();
        player.playerID = playerID;
        player.teamID = teamID;
        player.data = data;
        data.player = player;
        data.view = body.AddComponent<PhotonView>();
        data.view.OwnerActorNr = ownerActor;
        data.healthHandler = body.AddComponent<HealthHandler>();
        body.AddComponent<DamageOverTime>();
        data.block = body.AddComponent<Block>();
        body.AddComponent<CharacterStatModifiers>();
        data.input = body.AddComponent<GeneralInput>();
        body.AddComponent<StunHandler>();
        body.AddComponent<CircleCollider2D>();
        body.AddComponent<Rigidbody2D>();
        Holding holding = body.AddComponent<Holding>();
        var gunObject = new GameObject("Gun");
        gunObject.transform.SetParent(body.transform, false);
        holding.holdable = gunObject.AddComponent<Holdable>();
        gunObject.AddComponent<Gun>().player = player;
        gunObject.AddComponent<GunAmmo>();
        var sprite = new GameObject("Gun sprite");
        sprite.transform.SetParent(gunObject.transform, false);
        sprite.AddComponent<SpriteRenderer>();
        players.Add(player);
        return player;
    }

    /// <summary>The game's players stop playing for the picks between rounds and play again with the round.</summary>
    public void SetPlayersPlaying(bool playing)
    {
        foreach (Player player in players) player.data.isPlaying = playing;
    }
}
