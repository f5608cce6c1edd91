/*
 * Holds one saved game as plain fields and collections: level, active player, money, round count,
 * persistent data for players, items, buffs and music, story flags, map and spell knowledge, and
 * tutorial state. Every collection starts empty rather than null, so a new save can be filled or
 * read at once. Meta summarises a save with its level, floor numbers, timestamp and auto flag.
 * SimpleVector stores a Vector3 or a rotation as three floats.
 */
using System.Collections.Generic;
using UnityEngine;


[AddComponentMenu("Seven Mages/Internal/Game Save", 1)]
public class GameSave 
{
	public string LevelName;
	public string ActivePlayerId;
	public string PlayerName;
	public long Money;
	public long RoundCounter;
	public bool WorldMapUnlocked;
	public bool UnreadLog;

	public InventoryItem.PersistentItemData HeldItem;

	public List<LevelData.PausedMusicEntry> PausedMusicPlayers = new List<LevelData.PausedMusicEntry>();

	public List<PlayerCharacter.PersistentPlayerData> Players = new List<PlayerCharacter.PersistentPlayerData>();
	public List<InventoryItem.PersistentItemData> PartyItems = new List<InventoryItem.PersistentItemData>();
	/// <summary>
	/// HashSets ignore repeated adds, so firing a story event or learning a spell twice stores one
	/// entry.
	/// </summary>
	public HashSet<string> StoryEvents = new HashSet<string>();
	/// <summary>
	/// Keyed by string, so each key holds a single LevelSpecifics entry, and assigning to an
	/// existing key replaces it.
	/// </summary>
	public Dictionary<string, GlobalData.LevelSpecifics> LevelSpecificData = new Dictionary<string, GlobalData.LevelSpecifics>();
	public List<MusicPlayer.PersistentMusicPlayerData> MusicPlayers = new List<MusicPlayer.PersistentMusicPlayerData>();
	public List<Buff.PersistentBuffData> Buffs = new List<Buff.PersistentBuffData>();


	public List<string> AvailableLevels = new List<string>();
	public SerializableMapSquare.MapBundle WorldMap = new SerializableMapSquare.MapBundle();
	public HashSet<string> DiscoveredSpells = new HashSet<string>();
	public HashSet<string> LocatedSpells = new HashSet<string>();
	public HashSet<string> LearnedSpells = new HashSet<string>();
	public Dictionary<string, int> DiscoveredEnemies = new Dictionary<string, int>();


	public List<string> LogEntries = new List<string>();
	public List<string> DismissedTutorialRowIds = new List<string>();
	public List<string> FiredTutorialEvents = new List<string>();
	public List<string> HiddenTutorialEvents = new List<string>();
	public class Meta
	{
		public string LevelName;
		public int RawFloorNumber;
		public int AdjustedFloorNumber;
		public long Timestamp;
		public bool IsAuto;
	}


	/// <summary>
	/// Stores a Vector3 or a rotation as three plain floats.
	/// </summary>
	public class SimpleVector
	{
		public float X;
		public float Y;
		public float Z;

		/// <summary>
		/// Lets code create an empty instance and set the fields afterwards.
		/// </summary>
		public SimpleVector() {}

		public SimpleVector(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public SimpleVector(Vector3 vector)
		{
			X = vector.x;
			Y = vector.y;
			Z = vector.z;
		}

		/// <summary>
		/// Stores Euler angles in degrees, not the quaternion's four components; ToQuaternion
		/// rebuilds an equivalent rotation, though the three stored angles may differ from the ones
		/// first used to build it.
		/// </summary>
		public SimpleVector(Quaternion quaternion)
		{
			var euler = quaternion.eulerAngles;
			X = euler.x;
			Y = euler.y;
			Z = euler.z;
		}

		public Vector3 ToVector()
		{
			return new Vector3(X, Y, Z);
		}

		public Quaternion ToQuaternion()
		{
			return Quaternion.Euler(X, Y, Z);
		}
	}

}
