/*
 * Stand-in for the game's own classes the plug-in touches: characters, humanoids and the player,
 * the base and monster AI with their timers, targeting and movement, taming, items and inventory,
 * building pieces, static targets, the ground height, the message HUD and the console. They keep
 * plain state (positions, faction, targets, timers) and a simple version of the game's own
 * behaviour, so the plug-in's patches have real calls to hook; none of the plug-in's logic is here.
 * Methods the plug-in patches are kept from being inlined, so Harmony can patch them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        ForestMonsters,
    }

    private static readonly List<Character> characters = new();

    public Faction m_faction = Faction.ForestMonsters;
    public bool m_tamed;
    public bool m_boss;
    public bool m_flying;
    public bool m_swimming;
    public bool m_dead;
    public bool m_aiSkipTarget;
    public float m_radius = 0.5f;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public Vector3 m_moveDir;
    public bool m_run;

    protected virtual void Awake() => characters.Add(this);

    public static List<Character> GetAllCharacters() => characters;

    public bool IsTamed() => m_tamed;
    public Faction GetFaction() => m_faction;
    public bool IsBoss() => m_boss;
    public bool IsFlying() => m_flying;
    public bool IsSwimming() => m_swimming;
    public bool IsDead() => m_dead;
    public bool IsPlayer() => this is Player;
    public float GetRadius() => m_radius;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 1.8f;
    public void SetRun(bool run) => m_run = run;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    /// <summary>Moves the character along its move direction at walk or run speed.</summary>
    public void UpdateMotion(float dt) => transform.position += m_moveDir * (m_run ? m_runSpeed : m_walkSpeed) * dt;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData? m_currentWeapon;
    public readonly Inventory m_inventory = new();

    public ItemDrop.ItemData? GetCurrentWeapon() => m_currentWeapon;
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player? m_localPlayer;

    /// <summary>When an enemy last targeted this player; the game won't let a player sleep soon after.</summary>
    public float m_lastTargetedTime = float.NegativeInfinity;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTargeted(bool sensed, bool alerted)
    {
        if (sensed) m_lastTargetedTime = Time.time;
    }

    /// <summary>An enemy targeted the player within the last few seconds, so it can't sleep.</summary>
    public bool EnemiesNearby() => Time.time - m_lastTargetedTime < 5f;
}

public class ItemDrop
{
    public class ItemData
    {
        public class SharedData
        {
            public bool m_isWeapon = true;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
        }

        public SharedData m_shared = new();

        public bool IsWeapon() => m_shared.m_isWeapon;
    }
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_items = new();

    public List<ItemDrop.ItemData> GetAllItems() => m_items;
}

public class Tameable : MonoBehaviour
{
    public bool m_hungry;
    public int m_tameness;

    public bool IsTamed() => GetComponent<Character>().IsTamed();
    public bool IsHungry() => m_hungry;
    private int GetTameness() => m_tameness;
}

public class Piece : MonoBehaviour
{
    private static readonly List<Piece> pieces = new();

    public bool m_placedByPlayer = true;

    private void Awake() => pieces.Add(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> result) =>
        result.AddRange(pieces.Where(piece => Vector3.Distance(piece.transform.position, p) < radius));

    public bool IsPlacedByPlayer() => m_placedByPlayer;
}

public class StaticTarget : MonoBehaviour
{
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}

/// <summary>The world: flat ground at m_groundHeight.</summary>
public class ZoneSystem
{
    public static ZoneSystem instance = new();

    public float m_groundHeight;

    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character = null!;
    protected Vector3 m_spawnPoint;
    protected bool m_alerted;
    public bool m_huntPlayer;
    public bool m_avoidLand;
    public bool m_charging;
    public float m_viewRange = 30f;
    public float m_randomMoveRange = 5f;
    public float m_flyAltitudeMin = 3f;
    public float m_timeSinceHurt = 999f;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_spawnPoint = transform.position;
    }

    public bool HuntPlayer() => m_huntPlayer;
    public bool IsAlerted() => m_alerted;
    private void SetAlerted(bool alert) => m_alerted = alert;

    /// <summary>The nearest living character of another faction in view, skipping those marked m_aiSkipTarget.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character? FindEnemy() => Character.GetAllCharacters()
        .Where(c => c != m_character && !c.IsDead() && !c.m_aiSkipTarget && c.GetFaction() != m_character.GetFaction()
            && Vector3.Distance(c.transform.position, transform.position) <= m_viewRange)
        .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();

    /// <summary>Ground creatures find no path to a point more than 1 m above the ground.</summary>
    private bool HavePath(Vector3 target) => m_character.IsFlying() || target.y - ZoneSystem.instance.GetGroundHeight(target) <= 1f;

    /// <summary>Steers toward point; true once within distance.</summary>
    protected bool MoveTo(float dt, Vector3 point, float distance, bool run)
    {
        Vector3 to = point - transform.position;
        if (!m_character.IsFlying()) to.y = 0f;
        if (to.magnitude <= distance)
        {
            StopMoving();
            return true;
        }
        m_character.SetRun(run);
        m_character.SetMoveDir(to.normalized);
        LookTowards(to);
        return false;
    }

    protected void StopMoving() => m_character.SetMoveDir(Vector3.zero);
    private void ChargeStop() => m_charging = false;
    protected void LookAt(Vector3 point) => LookTowards(point - transform.position);

    private void LookTowards(Vector3 dir)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude > 1e-6f) transform.forward = dir.normalized;
    }

    /// <summary>Circles point: steers to a spot 40 degrees further round at the given distance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RandomMovementArroundPoint(float dt, Vector3 point, float distance, bool run)
    {
        Vector3 from = transform.position - point;
        float angle = Mathf.Atan2(from.x, from.z) + 40f * Mathf.Deg2Rad;
        MoveTo(dt, point + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance, 0.5f, run);
    }

    /// <summary>Without a target the creature wanders around where it spawned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IdleMovement(float dt) => RandomMovementArroundPoint(dt, m_spawnPoint, m_randomMoveRange, false);
}

public class MonsterAI : BaseAI
{
    public Character? m_targetCreature;
    public StaticTarget? m_targetStatic;
    public float m_timeSinceSensedTargetCreature;
    public float m_timeSinceAttacking = 999f;
    public float m_updateTargetTimer;
    public float m_updateWeaponTimer;
    public float m_pauseTimer;
    public float m_attackInterval = 3f;
    public bool m_circulateWhileCharging = true;
    public bool m_circulateWhileChargingFlying = true;
    public float m_circleTargetInterval = 10f;
    public float m_circleTargetDistance = 10f;
    public float m_circleTargetDuration = 3f;
    public bool m_attackPlayerObjects = true;
    public float m_maxChaseDistance;
    public int m_attacks;

    public Character? GetTargetCreature() => m_targetCreature;

    /// <summary>
    /// One AI step: timers, targeting, then idle movement without a target, periodic circling,
    /// circling or waiting while the attack recharges, or closing in and attacking. An unarmed
    /// humanoid takes a weapon when its weapon timer runs out and puts it away after an attack.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAI(float dt)
    {
        m_timeSinceAttacking += dt;
        m_timeSinceHurt += dt;
        m_timeSinceSensedTargetCreature += dt;
        m_updateTargetTimer -= dt;
        m_updateWeaponTimer -= dt;
        m_pauseTimer += dt;
        UpdateTarget(dt);
        Character? target = m_targetCreature;
        if (target == null)
        {
            IdleMovement(dt);
            return;
        }
        Humanoid? humanoid = m_character as Humanoid;
        if (humanoid != null && humanoid.GetCurrentWeapon() == null)
        {
            if (m_updateWeaponTimer > 0f)
            {
                IdleMovement(dt);
                return;
            }
            humanoid.m_currentWeapon = humanoid.GetInventory().GetAllItems().FirstOrDefault(item => item.IsWeapon());
        }
        Vector3 point = target.transform.position;
        if (m_circleTargetInterval > 0f && m_pauseTimer > m_circleTargetInterval)
        {
            if (m_pauseTimer > m_circleTargetInterval + m_circleTargetDuration) m_pauseTimer = 0f;
            RandomMovementArroundPoint(dt, point, m_circleTargetDistance, true);
            return;
        }
        if (m_timeSinceAttacking < m_attackInterval)
        {
            if (m_character.IsFlying() ? m_circulateWhileChargingFlying : m_circulateWhileCharging)
            {
                RandomMovementArroundPoint(dt, point, m_randomMoveRange, true);
                return;
            }
            StopMoving();
            LookAt(target.GetTopPoint());
            return;
        }
        m_charging = true;
        float reach = m_character.GetRadius() + target.GetRadius() + (humanoid?.GetCurrentWeapon()?.m_shared.m_aiAttackRange ?? 1f);
        // A target out of reach in height, e.g. on a rock, can't be hit from below.
        if (!MoveTo(dt, point, reach, true) || Vector3.Distance(transform.position, point) > reach) return;
        m_attacks++;
        m_timeSinceAttacking = 0f;
        if (humanoid != null)
        {
            humanoid.m_currentWeapon = null;
            m_updateWeaponTimer = m_attackInterval;
        }
    }

    /// <summary>
    /// Looks for an enemy when the target timer runs out, senses the target within view range and
    /// tells a player it is targeted. A target not sensed for 30 s is dropped: not alerted, the
    /// timer set to 5 and the attack timer to 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(float dt)
    {
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            if (m_targetCreature == null)
            {
                m_targetCreature = FindEnemy();
                if (m_targetCreature != null)
                {
                    m_alerted = true;
                    m_timeSinceSensedTargetCreature = 0f;
                }
            }
        }
        Character? target = m_targetCreature;
        if (target == null) return;
        if (target.IsDead())
        {
            m_targetCreature = null;
            return;
        }
        bool sensed = Vector3.Distance(target.transform.position, transform.position) <= m_viewRange;
        if (sensed) m_timeSinceSensedTargetCreature = 0f;
        (target as Player)?.OnTargeted(sensed, m_alerted);
        if (m_timeSinceSensedTargetCreature > 30f)
        {
            m_targetCreature = null;
            m_alerted = false;
            m_updateTargetTimer = 5f;
            m_timeSinceAttacking = 0f;
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft,
        Center,
    }

    public static MessageHud? instance;

    public readonly List<string> m_shown = new();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount, Sprite? icon, bool showOnce, bool important)
    {
        m_shown.Add(text);
        Console.WriteLine($"[HUD {type}] {text}");
    }
}

/// <summary>The in-game console: commands by name, typed lines, and the text it shows.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public readonly string[] Args;
        public readonly Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        public readonly ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            Action = action;
            commands[command] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new();

    public readonly List<string> m_output = new();

    private void Awake() => InitTerminal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        new ConsoleCommand("help", "lists the commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values) args.Context.AddString(command.Command + " " + command.Description);
        });
    }

    public void AddString(string text)
    {
        m_output.Add(text);
        Console.WriteLine(text);
    }

    /// <summary>Runs a typed line: the first word names the command.</summary>
    public void TryRunCommand(string line)
    {
        ConsoleEventArgs args = new(line, this);
        if (args.Length > 0 && commands.TryGetValue(args[0], out ConsoleCommand? command)) command.Action(args);
        else AddString("Unknown command " + line);
    }
}
