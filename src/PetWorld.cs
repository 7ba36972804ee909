using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PetCompanion;

internal sealed class PetWorld : MonoBehaviour
{
	private readonly Dictionary<int, bool> _dead = new Dictionary<int, bool>();

	private readonly Dictionary<int, string> _seen = new Dictionary<int, string>();

	private readonly Dictionary<int, bool> _monsterDead = new Dictionary<int, bool>();

	private int _levelId = -1;

	private float _scanAt;

	internal static string Summary = "";

	private float _summaryAt;

	private bool _primed;

	private float _cool;

	private ValuableObject[] _loot = new ValuableObject[0];

	private float _lootAt;

	internal PetFollower F;

	private void Update()
	{
		// Runs only on the owner's own client, so each player's pet reacts just once.
		if (F != null && F.Brain != null && F.Owner != null && F.Owner.isLocal)
		{
			if (Time.unscaledTime >= _scanAt)
			{
				_scanAt = Time.unscaledTime + 0.7f;
				// The cooldown drains in 0.7 s steps. After React sets it to 4, six scans (4.2 s)
				// pass before the next reaction.
				_cool -= 0.7f;
				Players();
				Monsters();
			}
			if (Time.unscaledTime >= _summaryAt)
			{
				_summaryAt = Time.unscaledTime + 4f;
				// Summary is static and refreshed every 4 s, so readers may see text up to 4 s
				// old.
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
		List<PlayerAvatar> list = SemiFunc.PlayerGetList();
		if (list == null)
		{
			return;
		}
		HashSet<int> hashSet = new HashSet<int>();
		foreach (PlayerAvatar item in list)
		{
			if (item == null)
			{
				continue;
			}
			int instanceID = item.GetInstanceID();
			hashSet.Add(instanceID);
			bool deadSet = item.deadSet;
			// The first scan only records state, so players already present are not announced as
			// joining. The owner is tracked but never reacted to.
			if (_primed && item != F.Owner)
			{
				if (!_seen.ContainsKey(instanceID))
				{
					React("pworld_join", Name(item), item.transform.position, 3);
				}
				else
				{
					if (_dead.TryGetValue(instanceID, out var value))
					{
						if (!value && deadSet)
						{
							React("pworld_died", Name(item), item.transform.position, 3);
						}
						else if (value && !deadSet)
						{
							React("pworld_revived", Name(item), item.transform.position, 3);
						}
					}
				}
			}
			// State is updated even when React was blocked by the cooldown, so a suppressed event
			// is lost rather than queued.
			_dead[instanceID] = deadSet;
			_seen[instanceID] = Name(item);
		}
		if (_primed)
		{
			List<int> list2 = new List<int>();
			foreach (KeyValuePair<int, string> item2 in _seen)
			{
				if (!hashSet.Contains(item2.Key))
				{
					list2.Add(item2.Key);
					React("pworld_left", item2.Value, null, 3);
				}
			}
			// Removal happens after the loop because _seen cannot be modified while it is being
			// enumerated.
			foreach (int item3 in list2)
			{
				_seen.Remove(item3);
				_dead.Remove(item3);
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
		foreach (EnemyParent item in EnemyDirector.instance.enemiesSpawned)
		{
			if (item != null && item.Enemy != null && item.Enemy.Health != null)
			{
				int instanceID = item.GetInstanceID();
				bool dead = item.Enemy.Health.dead;
				// A monster first seen already dead does not trigger a reaction. Only a recorded
				// alive-to-dead change does.
				if (_monsterDead.TryGetValue(instanceID, out var value) && !value && dead)
				{
					React("monster_died", Clean(item), null, 2);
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
	/// The single 4 s cooldown is shared by all event kinds, and events arriving during it are
	/// dropped.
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
		// The pet walks over to look only if the position is known, within 25 units, and the pet
		// is idle. Deaths always speak on the spot.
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
		bool flag = SemiFunc.RunIsLevel();
		RoundDirector instance = RoundDirector.instance;
		Level val = ((RunManager.instance != null) ? RunManager.instance.levelCurrent : null);
		stringBuilder.Append("level=").Append((val != null) ? val.name.Replace("Level - ", "").Trim() : "?");
		// Shows levels completed + 1, so the first level reads number=1.
		stringBuilder.Append(", number=").Append(SemiFunc.RunGetLevelsCompleted() + 1);
		// Haul, extraction and loot are only included while inside a level.
		if (flag && instance != null)
		{
			stringBuilder.Append(", haul=$").Append(instance.currentHaul).Append("/goal $")
				.Append(instance.haulGoal);
			stringBuilder.Append(", extraction ").Append(instance.extractionPointsCompleted).Append("/")
				.Append(instance.extractionPoints);
			stringBuilder.Append(instance.allExtractionPointsCompleted ? ", all extractions done, go to the truck" : "");
			Loot(stringBuilder);
		}
		Enemies(stringBuilder);
		stringBuilder.Append("; players: ");
		List<PlayerAvatar> list = SemiFunc.PlayerGetList();
		int num = 0;
		if (list != null)
		{
			foreach (PlayerAvatar item in list)
			{
				if (item != null)
				{
					if (num++ > 0)
					{
						stringBuilder.Append(", ");
					}
					stringBuilder.Append(Name(item)).Append((item == F.Owner) ? "(owner)" : "").Append(item.deadSet ? "(dead)" : "(alive)");
				}
			}
		}
		return stringBuilder.ToString();
	}

	private void Loot(StringBuilder b)
	{
		if (Time.unscaledTime >= _lootAt)
		{
			_lootAt = Time.unscaledTime + 15f;
			// FindObjectsByType is costly, so the list is refreshed every 15 s. Destroyed or
			// inactive entries are skipped in the meantime.
			_loot = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
		}
		float num = 0f;
		int num2 = 0;
		foreach (ValuableObject val in _loot)
		{
			if (val != null && val.gameObject.activeInHierarchy)
			{
				num += val.dollarValueCurrent;
				num2++;
			}
		}
		if (num2 > 0)
		{
			b.Append(", loot left in level=").Append(num2).Append(" items worth about $")
				.Append(Mathf.RoundToInt(num));
		}
	}

	private static void Enemies(StringBuilder b)
	{
		if (EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null)
		{
			return;
		}
		int num = 0;
		int num2 = 0;
		StringBuilder stringBuilder = new StringBuilder();
		HashSet<string> hashSet = new HashSet<string>();
		foreach (EnemyParent item in EnemyDirector.instance.enemiesSpawned)
		{
			if (item != null)
			{
				// Enemies missing Enemy or Health count as alive. Dead ones are counted but not
				// named.
				if (item.Enemy != null && item.Enemy.Health != null && item.Enemy.Health.dead)
				{
					num2++;
					continue;
				}
				num++;
				string text = Clean(item);
				// Names are de-duplicated and joined with "/", so two enemies of the same kind
				// list once but count twice.
				if (hashSet.Add(text))
				{
					stringBuilder.Append((stringBuilder.Length > 0) ? "/" : "").Append(text);
				}
			}
		}
		if (num + num2 > 0)
		{
			b.Append(", monsters alive=").Append(num).Append((num > 0) ? (" (" + stringBuilder.ToString() + ")") : "")
				.Append(", killed=")
				.Append(num2);
		}
	}
}
