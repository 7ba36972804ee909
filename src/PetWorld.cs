/*
 * Watches the run for the local owner's pet. Every 0.7 seconds it compares players and monsters
 * with their last seen state and turns joins, deaths, revives, departures and monster kills into
 * mood changes and spoken lines. Every 4 seconds it rebuilds the static Summary text covering
 * level, haul, loot, monsters and players. All reactions share one cooldown, so during a busy
 * stretch only the first event is voiced, while later ones are still recorded and never announced
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PetCompanion;

internal sealed class PetWorld : MonoBehaviour
{
	/// <summary>
	/// Last known dead flag and name per player, keyed by instance ID and removed together when
	/// that player leaves.
	/// </summary>
	private readonly Dictionary<int, bool> _dead = new Dictionary<int, bool>();

	private readonly Dictionary<int, string> _seen = new Dictionary<int, string>();

	private readonly Dictionary<int, bool> _monsterDead = new Dictionary<int, bool>();

	private int _levelId = -1;

	private float _scanAt;

	internal static string Summary = "";

	private float _summaryAt;

	/// <summary>
	/// False until the first player scan, which only records state, so players already present
	/// don't trigger join lines.
	/// </summary>
	private bool _primed;

	/// <summary>
	/// Reaction cooldown: React sets 4 and each scan subtracts 0.7, so the next reaction is allowed
	/// on the sixth scan (4 → 3.3 → … → 0.5 → -0.2).
	/// </summary>
	private float _cool;

	private ValuableObject[] _loot = new ValuableObject[0];

	private float _lootAt;

	internal PetFollower F;

	private void Update()
	{
		if (F != null && F.Brain != null && F.Owner != null && F.Owner.isLocal)
		{
			if (Time.unscaledTime >= _scanAt)
			{
				_scanAt = Time.unscaledTime + 0.7f;
				_cool -= 0.7f;
				Players();
				Monsters();
			}
			if (Time.unscaledTime >= _summaryAt)
			{
				_summaryAt = Time.unscaledTime + 4f;
				Summary = Build();
			}
		}
	}

	private static string Name(PlayerAvatar p)
	{
		if (!string.IsNullOrEmpty(p.playerName))
		{
			return p.playerName;
		}
		return "?";
	}

	private void Players()
	{
		List<PlayerAvatar> players = SemiFunc.PlayerGetList();
		if (players == null)
		{
			return;
		}
		HashSet<int> present = new HashSet<int>();
		foreach (PlayerAvatar player in players)
		{
			if (player == null)
			{
				continue;
			}
			int instanceID = player.GetInstanceID();
			present.Add(instanceID);
			bool deadSet = player.deadSet;
			// The owner is tracked but never announced; death and revive fire only on a change
			// from the previous scan.
			if (_primed && player != F.Owner)
			{
				if (!_seen.ContainsKey(instanceID))
				{
					React("pworld_join", Name(player), player.transform.position, 3);
				}
				else
				{
					if (_dead.TryGetValue(instanceID, out var wasDead))
					{
						if (!wasDead && deadSet)
						{
							React("pworld_died", Name(player), player.transform.position, 3);
						}
						else if (wasDead && !deadSet)
						{
							React("pworld_revived", Name(player), player.transform.position, 3);
						}
					}
				}
			}
			_dead[instanceID] = deadSet;
			_seen[instanceID] = Name(player);
		}
		// IDs seen before but absent now are announced as left and forgotten, so a returning
		// player is announced as joining again.
		if (_primed)
		{
			List<int> gone = new List<int>();
			foreach (KeyValuePair<int, string> entry in _seen)
			{
				if (!present.Contains(entry.Key))
				{
					gone.Add(entry.Key);
					React("pworld_left", entry.Value, null, 3);
				}
			}
			foreach (int id in gone)
			{
				_seen.Remove(id);
				_dead.Remove(id);
			}
		}
		_primed = true;
	}

	private void Monsters()
	{
		if (EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null)
		{
			return;
		}
		foreach (EnemyParent e in EnemyDirector.instance.enemiesSpawned)
		{
			if (e != null && e.Enemy != null && e.Enemy.Health != null)
			{
				int instanceID = e.GetInstanceID();
				bool dead = e.Enemy.Health.dead;
				// Only an alive-to-dead change counts; an enemy first seen already dead is just
				// recorded.
				if (_monsterDead.TryGetValue(instanceID, out var wasDead) && !wasDead && dead)
				{
					React("monster_died", Clean(e), null, 2);
				}
				_monsterDead[instanceID] = dead;
			}
		}
	}

	private static string Clean(EnemyParent ep)
	{
		return Names.Enemy(ep);
	}

	/// <summary>
	/// While the cooldown runs, the event is dropped entirely. Otherwise the pet's mood is set
	/// first. The pet walks to look at the spot and speaks from the GoLook callback, or it speaks
	/// at once when there is no position, when it is acting or busy, when the spot is 25 or more
	/// units away, or when a player died.
	/// </summary>
	private void React(string key, string who, Vector3? at, int prio)
	{
		if (_cool > 0f)
		{
			return;
		}
		_cool = 4f;
		if (key == "pworld_died")
		{
			F.Feel(Mood.Sad, 5f);
		}
		else if (key == "pworld_revived" || key == "pworld_join")
		{
			F.Feel(Mood.Happy, 5f);
		}
		else if (key == "monster_died")
		{
			F.Feel(Mood.Excited, 5f);
			F.Celebrate();
		}
		if (at.HasValue && !F.Acting && !F.Busy && F.Owner != null && Vector3.Distance(at.Value, F.transform.position) < 25f && key != "pworld_died")
		{
			F.GoLook(at.Value, 2.5f, 1.5f, delegate
			{
				F.Brain.Say("pw" + key, key, prio, 0f, who);
			});
		}
		else
		{
			F.Brain.Say("pw" + key, key, prio, 0f, who);
		}
	}

	private string Build()
	{
		StringBuilder stringBuilder = new StringBuilder();
		bool inLevel = SemiFunc.RunIsLevel();
		RoundDirector round = RoundDirector.instance;
		Level level = ((RunManager.instance != null) ? RunManager.instance.levelCurrent : null);
		// Produces text like "level=X, number=3, haul=$1200/goal $2000, extraction 1/3…; players:
		// P1(owner)(alive)". The "Level - " prefix is removed, and number is completed levels plus
		// one.
		stringBuilder.Append("level=").Append((level != null) ? level.name.Replace("Level - ", "").Trim() : "?");
		stringBuilder.Append(", number=").Append(SemiFunc.RunGetLevelsCompleted() + 1);
		if (inLevel && round != null)
		{
			stringBuilder.Append(", haul=$").Append(round.currentHaul).Append("/goal $")
				.Append(round.haulGoal);
			stringBuilder.Append(", extraction ").Append(round.extractionPointsCompleted).Append("/")
				.Append(round.extractionPoints);
			stringBuilder.Append(round.allExtractionPointsCompleted ? ", all extractions done, go to the truck" : "");
			Loot(stringBuilder);
		}
		Enemies(stringBuilder);
		stringBuilder.Append("; players: ");
		List<PlayerAvatar> players = SemiFunc.PlayerGetList();
		int listed = 0;
		if (players != null)
		{
			foreach (PlayerAvatar player in players)
			{
				if (player != null)
				{
					if (listed++ > 0)
					{
						stringBuilder.Append(", ");
					}
					stringBuilder.Append(Name(player)).Append((player == F.Owner) ? "(owner)" : "").Append(player.deadSet ? "(dead)" : "(alive)");
				}
			}
		}
		return stringBuilder.ToString();
	}

	private void Loot(StringBuilder b)
	{
		// The scene-wide search runs at most every 15 seconds; in between, the cached array is
		// re-summed, skipping destroyed or inactive entries.
		if (Time.unscaledTime >= _lootAt)
		{
			_lootAt = Time.unscaledTime + 15f;
			_loot = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
		}
		float worth = 0f;
		int count = 0;
		foreach (ValuableObject v in _loot)
		{
			if (v != null && v.gameObject.activeInHierarchy)
			{
				worth += v.dollarValueCurrent;
				count++;
			}
		}
		if (count > 0)
		{
			b.Append(", loot left in level=").Append(count).Append(" items worth about $")
				.Append(Mathf.RoundToInt(worth));
		}
	}

	private static void Enemies(StringBuilder b)
	{
		if (EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null)
		{
			return;
		}
		int alive = 0;
		int killed = 0;
		StringBuilder names = new StringBuilder();
		HashSet<string> listed = new HashSet<string>();
		foreach (EnemyParent e in EnemyDirector.instance.enemiesSpawned)
		{
			if (e != null)
			{
				// Enemies lacking Enemy or Health count as alive; each distinct cleaned name is
				// listed once, joined by "/".
				if (e.Enemy != null && e.Enemy.Health != null && e.Enemy.Health.dead)
				{
					killed++;
					continue;
				}
				alive++;
				string name = Clean(e);
				if (listed.Add(name))
				{
					names.Append((names.Length > 0) ? "/" : "").Append(name);
				}
			}
		}
		if (alive + killed > 0)
		{
			b.Append(", monsters alive=").Append(alive).Append((alive > 0) ? (" (" + names.ToString() + ")") : "")
				.Append(", killed=")
				.Append(killed);
		}
	}
}
