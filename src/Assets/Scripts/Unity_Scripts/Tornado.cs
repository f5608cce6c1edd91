/*
 * A tornado that walks a waypoint path one grid step at a time. On each cell it enters, it damages
 * the characters there and, once per saved state, swaps an uncharged crystal for a charged one.
 * ManualUpdate, driven through LevelData.ManualUpdateReceivers, calls ProcessNextAnchor when the
 * tornado reaches its current cell. That call steps _curAnchor toward _nextAnchor and, on arrival,
 * picks the next waypoint. The waypoint index, the crystal flag and the dissolved state persist as
 * JSON. FixOpenOrMoved rebuilds the anchors from the grid position and reapplies the visible or
 * dissolved state.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[AddComponentMenu("Seven Mages/Game/Tornado")]
public class Tornado : EnvironmentItem
{
	public WaypointPath Path;
	public int StartingWaypoint;
	
	[Serializable]
	public class PersistentTornadoExtras
	{
		public int CurrentPointIndex;
		public bool AlreadyChargedCrystal = false;
		public bool IsDissolved;
	}
	
	[HideInInspector]
	public PersistentTornadoExtras PersistentTornadoExtrasData;
	
	public GameObject ChargedCrystalPrefab;
	
	/// <summary>
	/// Added to each anchor's world position, shifting the movement target 1.25 units in X and Z.
	/// </summary>
	private Vector3 _offset;
	
	/// <summary>
	/// _curAnchor is the cell being moved into, and _nextAnchor is the waypoint being walked
	/// toward.
	/// </summary>
	private AnchoredItem.Anchor _nextAnchor;
	private AnchoredItem.Anchor _curAnchor;
	
	public int TornadoSpeed = 1;
	
	public int Damage = 50;
	
	public override void FixOpenOrMoved()
	{
		base.FixOpenOrMoved();
		
		InitAnchors();
		// Both anchors start equal, so this first call advances the waypoint index before taking a
		// step.
		ProcessNextAnchor();
		
		if(PersistentTornadoExtrasData.IsDissolved)
		{
			Dissolve();
		}
		else
		{		
			for (int i = 0; i < Renderers.Length; i++)
			{
				Renderer renderer = Renderers[i];
				renderer.enabled = true;
			}
			
			LevelData.OptimizeParticles(gameObject.GetComponentsInChildren<ParticleSystem>());
			
			for (int i = 0; i < gameObject.GetComponentsInChildren<ParticleSystem>().Length; i++)
			{
				ParticleSystem sys = gameObject.GetComponentsInChildren<ParticleSystem>()[i];
				sys.enableEmission = true;
			}
		}
	}
	
	public override void OnEnable()
	{
		base.OnEnable();
		
		AnimatePosition = true;
		SmoothingEnabled = true;
		LinearMode = true;
		MovementSpeed = 1f;
		MovementSpeedCoefficient = TornadoSpeed;
		
		_offset = new Vector3(1.25f, 0, 1.25f);
		
		// Each enable resets the waypoint index to StartingWaypoint, overwriting any index already
		// held.
		PersistentTornadoExtrasData.CurrentPointIndex = StartingWaypoint;
		
		InitAnchors();
		
		// The flag keeps the tornado from being added to the receivers twice across repeated
		// enables.
		if (!ManualUpdateReceiverAdded) {
			ManualUpdateReceiverAdded = true;
			LevelData.ManualUpdateReceivers.Add(this);
		}
	}
	
	public void Dissolve()
	{
		for (int i = 0; i < Renderers.Length; i++)
		{
			Renderer renderer = Renderers[i];
			renderer.enabled = false;
		}
		
		foreach (ParticleSystem sys in gameObject.GetComponentsInChildren<ParticleSystem>()) {
			sys.enableEmission = false;
		}
		
		PersistentTornadoExtrasData.IsDissolved = true;
	}
	
	private void InitAnchors()
	{
		_nextAnchor = new AnchoredItem.Anchor();
		_nextAnchor.GridX = GridX;
		_nextAnchor.GridZ = GridZ;
		_nextAnchor.FloorNumber = FloorNumber;
		
		_curAnchor = new AnchoredItem.Anchor();
		_curAnchor.GridX = GridX;
		_curAnchor.GridZ = GridZ;
		_curAnchor.FloorNumber = FloorNumber;
	}
	
	private void MoveTo()
	{
		// Every character returned for the entered block takes Damage immediately.
		List<Character> members = LevelData.GetBlockCharacters(LevelData.GetBlockByAnchor(_curAnchor), this, true);
		for (int i = 0; i < members.Count; i++) {
			Character member = members[i];
			member.SetScheduledDamage(null, Damage);
			member.HandleScheduledDamage();
		}
		
		if (ChargedCrystalPrefab && !PersistentTornadoExtrasData.AlreadyChargedCrystal) {
			for (int i = 0; i < LevelData.InventoryItems.Count; i++) {
				InventoryItem item = LevelData.InventoryItems[i];
				// Only the first crystal on the cell is considered, because of the break below,
				// and it is swapped only if uncharged. The charged copy gets a new GUID and is
				// enabled by hand before the old crystal is destroyed.
				if (item && item is Crystal && item.SharesBlockWith(_curAnchor)) {
					Crystal crystal = item as Crystal;
					if (crystal.IsCharged == false) {
						GameObject crystalGO = (GameObject) UnityEngine.Object.Instantiate(ChargedCrystalPrefab, crystal.transform.position, crystal.transform.rotation);
						crystalGO.name = ChargedCrystalPrefab.name;
						PersistentTornadoExtrasData.AlreadyChargedCrystal = true;
						
						Crystal crystalComponent = crystalGO.GetComponent<Crystal>();
						crystalComponent.UniqueObjectId = Guid.NewGuid().ToString();
						crystalComponent.OnEnable();
						
						crystalComponent.ChargeEffect();
						
						Destroy(crystal.gameObject);
					}
					break;
				}
			}
		}
		
		// A non-positive TornadoSpeed keeps the previous coefficient.
		if (TornadoSpeed > 0) {
			MovementSpeedCoefficient = TornadoSpeed;
		}
		SetTargetPosition(AnchoredItem.Anchor.AnchorToPosition(_curAnchor) + _offset);
	}
	
	private void ProcessNextAnchor()
	{
		// On reaching the waypoint, the index advances and wraps; for example, with 3 waypoints,
		// index 2 goes to 0. Without a path, the anchors stay equal and the step below is zero.
		if (_curAnchor.FloorNumber == _nextAnchor.FloorNumber && _curAnchor.GridX == _nextAnchor.GridX && _curAnchor.GridZ == _nextAnchor.GridZ)
		{
			if (Path && Path.Waypoints.Count > 0) {
				PersistentTornadoExtrasData.CurrentPointIndex++;
				
				if (PersistentTornadoExtrasData.CurrentPointIndex >= Path.Waypoints.Count) {
					PersistentTornadoExtrasData.CurrentPointIndex = 0;
				}
				
				_nextAnchor = Path.Waypoints[PersistentTornadoExtrasData.CurrentPointIndex];
			}
		}
		
		// Normalizing and rounding gives a step of at most one cell per axis. A delta of (3,0,1)
		// normalizes to about (0.95,0,0.32) and steps (1,0,0); a delta of (2,0,2) gives about
		// (0.71,0,0.71) and steps (1,0,1).
		Vector3 vec = new Vector3(
			_nextAnchor.GridX - _curAnchor.GridX,
			_nextAnchor.FloorNumber - _curAnchor.FloorNumber,
			_nextAnchor.GridZ - _curAnchor.GridZ
		).normalized;
		
		_curAnchor.GridX += Convert.ToInt32(vec.x);
		_curAnchor.FloorNumber += Convert.ToInt32(vec.y);
		_curAnchor.GridZ += Convert.ToInt32(vec.z);
		
		
		
		MoveTo();
	}
	
	public override void ManualUpdate()
	{
		base.ManualUpdate();
		
		if (!PersistentTornadoExtrasData.IsDissolved)
		{
			// The cell counts as reached when the tornado shares it, or is within 1.25 units of
			// that block's transform.
			if (SharesBlockWith(_curAnchor) || (transform.position - LevelData.GetBlockByAnchor(_curAnchor).transform.position).magnitude <= 1.25f)
			{
				ProcessNextAnchor();
			}
		}
	}
	
	public override string CreateExtras()
	{
		return JsonConvert.SerializeObject(PersistentTornadoExtrasData);
	}
	
	public override void ParseExtras(string extras)
	{
		PersistentTornadoExtras parsed = JsonConvert.DeserializeObject<PersistentTornadoExtras>(extras);
		// A null result keeps the current data.
		if (parsed == null) {
			return;
		}
		
		PersistentTornadoExtrasData = parsed;
	}
}
