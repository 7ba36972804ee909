// Stand-in for the game's enemies (EnemyDirector, EnemyParent, Enemy, EnemyHealth, EnemyState).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

public enum EnemyState
{
    None,
    Spawn,
    Roaming,
    ChaseBegin,
    Chase,
    ChaseSlow,
    ChaseEnd,
    Investigate,
    Sneak,
    LookUnder,
    Attack,
    Stunned,
    Despawn
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        enemiesSpawned.RemoveAll(e => e == null);
    }
}

/// <summary>The root of one enemy: its name and whether it is in the level.</summary>
public class EnemyParent : MonoBehaviour
{
    public string enemyName = "Enemy";
    public LocalizedAsset enemyNameLocalized;
    public bool Spawned = true;
    public Enemy Enemy;

    private void Awake()
    {
        if (Enemy == null) Enemy = GetComponentInChildren<Enemy>(true);
        if (Enemy != null) Enemy.EnemyParent = this;
    }

    public void Despawn()
    {
        Spawned = false;
        if (Enemy != null)
        {
            Enemy.CurrentState = EnemyState.Despawn;
            Enemy.gameObject.SetActive(false);
        }
    }
}

/// <summary>The enemy body: chases its target, attacks it when close, dies at zero health.</summary>
public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public Transform CenterTransform;
    public EnemyState CurrentState = EnemyState.Roaming;
    public PlayerAvatar TargetPlayerAvatar;
    public float chaseSpeed = 3.5f;
    public float chaseSlowSpeed = 1.5f;
    public float attackRange = 1.8f;
    public int attackDamage = 20;
    public float attackCooldown = 1.5f;
    /// <summary>Seconds after death before the enemy leaves the level.</summary>
    public float despawnDelay = 3f;

    private float _attackCool;
    private float _deadFor;

    private void Awake()
    {
        if (Health == null) Health = GetComponent<EnemyHealth>();
        if (Health != null) Health.enemy = this;
        if (CenterTransform == null) CenterTransform = transform;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (Health != null && Health.dead)
        {
            _deadFor += dt;
            if (_deadFor >= despawnDelay && EnemyParent != null && EnemyParent.Spawned)
            {
                EnemyParent.Despawn();
            }
            return;
        }
        _attackCool -= dt;
        PlayerAvatar t = TargetPlayerAvatar;
        if (t == null || t.deadSet)
        {
            return;
        }
        Vector3 to = t.transform.position - transform.position;
        to.y = 0f;
        float dist = to.magnitude;
        float speed = CurrentState == EnemyState.Chase || CurrentState == EnemyState.ChaseBegin ? chaseSpeed
            : CurrentState == EnemyState.ChaseSlow ? chaseSlowSpeed : 0f;
        if (speed > 0f && dist > attackRange * 0.8f)
        {
            transform.position += to / dist * Mathf.Min(speed * dt, dist - attackRange * 0.8f);
        }
        if (dist > 0.01f && (speed > 0f || CurrentState == EnemyState.Attack))
        {
            transform.rotation = Quaternion.LookRotation(to / dist, Vector3.up);
        }
        if (CurrentState == EnemyState.Attack && dist <= attackRange && _attackCool <= 0f && t.playerHealth != null)
        {
            _attackCool = attackCooldown;
            t.playerHealth.Hurt(attackDamage, true);
        }
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int healthCurrent = 100;
    public bool dead;
    public Enemy enemy;

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0)
        {
            return;
        }
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        if (healthCurrent <= 0)
        {
            Death(_hurtDirection);
        }
    }

    public void Death(Vector3 _deathDirection)
    {
        healthCurrent = 0;
        dead = true;
        if (enemy != null)
        {
            enemy.CurrentState = EnemyState.Despawn;
            enemy.TargetPlayerAvatar = null;
        }
    }
}
