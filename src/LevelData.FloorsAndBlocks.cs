/*
 * Builds one floor of the level's block grid into a serializable map and provides block lookups by
 * position or anchor. UpdateFloorMap walks the mapped blocks on a floor, classifies each square's
 * middle content and its four edges, and hands back the floor map bundle taken from the level's
 * GlobalData record, now holding the new square list. GetFloorMap rebuilds this way only for the
 * loaded level and otherwise returns the stored bundle. Block lookups all funnel into
 * GetBlockByAnchor, which reads BlockMap during play and, outside play mode, fills BlockMap and
 * BlockCacheMap lazily by finding scene objects by name. Floor lists, the last player point and
 * level unlocking are read from or written to the shared GlobalData level records.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public partial class LevelData : MonoBehaviour
{
#region Gameplay methods
	
	/// <summary>
	/// Rebuilds the map from live block state after hiding the floor through ToggleFloorVisibility.
	/// Building it also has a side effect: blocks holding a teleport-like item with an active exit
	/// are marked visited.
	/// </summary>
	public SerializableMapSquare.MapBundle UpdateFloorMap(int floorNumber) {
		this.ToggleFloorVisibility(false, floorNumber);

		SerializableMapSquare.MapBundle floorMap = GlobalData.Instance.GetLevelSpecifics(Application.loadedLevelName).GetFloorMap(floorNumber);
		List<SerializableMapSquare> updatedSquares = new List<SerializableMapSquare>();

		//Collect the blocks that contain players
		HashSet<BuildingBlock> movedBlocks = new HashSet<BuildingBlock>();
		for (int i=0; i<Players.Count; i++) {
			PlayerCharacter player = Players[i];
			if (player == null || player.GetHealth() <= 0 || player.PersistentData.Availability==PlayerCharacter.PlayerAvailability.Hidden) {
				continue;
			}
			BuildingBlock movedBlock = GetBlockByCoordinates(player.GetRealPosition());
			if (!movedBlocks.Contains(movedBlock)) {
				movedBlocks.Add(movedBlock);
			}
		}


		for (int i = 0; i <= GridSizeX; i++) {
			for (int j = 0; j <= GridSizeZ; j++) {

                // The loops run one index past the grid size, and this check drops that extra
                // index. For example, with GridSizeX 20 only columns 0 to 19 are read.
                if (i >= GridSizeX || i < 0 || j >= GridSizeZ || j < 0) {
                    continue;
                }
		
				BuildingBlock currentBlock = GetBlockByAnchor(floorNumber, i, j);
				// Missing or unmapped blocks produce no square at all, so the list holds only
				// mapped squares, ordered by GridX and then GridZ.
				if (currentBlock == null || !currentBlock.PersistentData.Mapped) {
					continue;
				}

				if (currentBlock.FloorNumber < 0 || currentBlock.GridX<0 || currentBlock.GridZ<0) {
					continue;
				}
			
				// An open abyss only counts if any trapdoor on the block is open or moved. A
				// closed trapdoor covers the pit, so the block falls through to the later cases.
				bool abbysOpen=currentBlock.IsOpenAbbys();
				if (abbysOpen) {
					TrapDoor trapDoor=currentBlock.GetChildOfType<TrapDoor>();
					if (trapDoor!=null && !trapDoor.IsOpenOrMoved) {
						abbysOpen=false;
					}
				}

				SerializableMapSquare mapSquare = new SerializableMapSquare();
				
				mapSquare.FloorNumber=currentBlock.FloorNumber;
				mapSquare.GridX=currentBlock.GridX;
				mapSquare.GridZ=currentBlock.GridZ;
				
				mapSquare.Visited=currentBlock.PersistentData.Visited;

				mapSquare.DisableFastTravel = currentBlock.DisableFastTravel;

				EnvironmentItem obstruction = currentBlock.GetObstruction(new BuildingBlock.ObstructionRequest { 
					Requester=Map,
					WalkingObstructions=true,
					IncludeEnemies=true,
					IncludePlayers=true
				});
				
				// The first matching case wins, in this order: abyss, water, non-character
				// obstruction, visible platform, visible trapdoor on a non-abyss block, stairs,
				// elevator, teleport, none. For example, a water block that also carries a
				// platform is drawn as Water.
				if (abbysOpen) {
					mapSquare.Middle=SerializableMapSquare.ObstructionType.Abyss;
				}
				else if (currentBlock.IsWater) {
					mapSquare.Middle=SerializableMapSquare.ObstructionType.Water;
				}
				//Generic obstruction
				else if (obstruction != null && !(obstruction is Character)) {
					mapSquare.Middle=SerializableMapSquare.ObstructionType.Generic;
				}
				//Platform
				else if (currentBlock.GetChildOfType<Platform>()!=null && currentBlock.GetChildOfType<Platform>().GetComponent<HideOnMap>()==null) {
					mapSquare.Middle=SerializableMapSquare.ObstructionType.Platform;
				}
				//Trapdoor (abysses are excluded)
				else if (currentBlock.GetChildOfType<TrapDoor>()!=null &&
					       !currentBlock.IsAbbys && 
				            currentBlock.GetChildOfType<TrapDoor>().GetComponent<HideOnMap>()==null)
				{
					mapSquare.Middle=SerializableMapSquare.ObstructionType.Trapdoor;
				}
				//Stair section (teleport)
				else if (currentBlock.GetChildOfType<Stairs>()!=null) {
                    Stairs currentStairs = currentBlock.GetChildOfType<Stairs>();
					// An active exit is drawn as a PlayerPoint and marks the block visited.
					// Because Visited was already copied into the square above, the new flag only
					// shows in the next rebuild. An inactive exit keeps its own type, and the
					// elevator and teleport branches follow the same rule.
					if (currentStairs==null || !currentStairs.ExitData.IsActive()) {
						mapSquare.Middle=SerializableMapSquare.ObstructionType.Stairs;
					}
					else {
						mapSquare.Middle=SerializableMapSquare.ObstructionType.PlayerPoint;
						currentBlock.PersistentData.Visited=true;
					}
				}
				//Elevator section (teleport)
				else if (currentBlock.GetChildOfType<Elevator>()!=null) {
                    Elevator currentElevator = currentBlock.GetChildOfType<Elevator>();
					if (currentElevator==null || !currentElevator.ExitData.IsActive()) {
						mapSquare.Middle=SerializableMapSquare.ObstructionType.Elevator;
					}
					else {
						mapSquare.Middle=SerializableMapSquare.ObstructionType.PlayerPoint;
						currentBlock.PersistentData.Visited=true;
					}
				}
				//Other teleport
				else if (currentBlock.GetChildOfType<Teleport>()!=null) {
                    Teleport currentTeleport = currentBlock.GetChildOfType<Teleport>();
					if (currentTeleport==null || !currentTeleport.ExitData.IsActive()) {
						mapSquare.Middle=SerializableMapSquare.ObstructionType.Teleport;
					}
					else {
						mapSquare.Middle=SerializableMapSquare.ObstructionType.PlayerPoint;
						currentBlock.PersistentData.Visited=true;
					}
				}
				else {
					mapSquare.Middle=SerializableMapSquare.ObstructionType.None;
				}
				
				// Each edge is classified the same way. A trapdoor counts as no item. With no
				// item, the edge is a Wall when the block is not an abyss and has no neighbour
				// that way, otherwise None. A door without HideOnMap is a Door, open or not,
				// because open doors are included in the request.
				EnvironmentItem wall = currentBlock.CheckWallItems(
                    AnchoredItem.CompassDirection.North, new BuildingBlock.ObstructionRequest {
					Requester=Map,
					WalkingObstructions=true,
					ThrowingObstructions=true,
					IncludeOpenDoors=true
				});
				if (wall is TrapDoor) {
                    wall = null;
                }
                if (wall == null) {
                    // For example, a non-abyss block on the outer rim with no northern neighbour
                    // gets a Wall even when nothing is placed on that edge, while abyss blocks
                    // never get this implicit wall.
                    mapSquare.North = (!currentBlock.IsAbbys &&
                                         currentBlock.GetNeighbourByDirection(AnchoredItem.CompassDirection.North)==null) ? SerializableMapSquare.ObstructionType.Wall : SerializableMapSquare.ObstructionType.None;
                }
                else if (wall is Door && wall.GetComponent<HideOnMap>() == null) {
                    mapSquare.North = SerializableMapSquare.ObstructionType.Door;
                }
                else {
                    // This branch is reached for a door carrying HideOnMap or for a non-door item.
                    // A hidden door that is open or moved leaves the edge open, and anything else
                    // is drawn as a solid wall.
                    Door doorWall = wall as Door;
                    if (doorWall is TrapDoor) {
                        doorWall = null;
                    }
                    if (doorWall != null && doorWall.IsOpenOrMoved) {
                        mapSquare.North = SerializableMapSquare.ObstructionType.None;
                    }
                    else {
                        mapSquare.North = SerializableMapSquare.ObstructionType.Wall;
                    }
                }

				wall = currentBlock.CheckWallItems(AnchoredItem.CompassDirection.South, new BuildingBlock.ObstructionRequest {
					Requester=Map,
					WalkingObstructions=true,
					ThrowingObstructions=true,
					IncludeOpenDoors=true
				});
                if (wall is TrapDoor) {
                    wall = null;
                }
				if (wall==null) {
					mapSquare.South=(!currentBlock.IsAbbys && 
					                   currentBlock.GetNeighbourByDirection(AnchoredItem.CompassDirection.South)==null) ? SerializableMapSquare.ObstructionType.Wall : SerializableMapSquare.ObstructionType.None;
				}
				else if (wall is Door && wall.GetComponent<HideOnMap>()==null) {
					mapSquare.South=SerializableMapSquare.ObstructionType.Door;
				}
				else {
					Door doorWall = wall as Door;
                    if (doorWall is TrapDoor) {
                        doorWall = null;
                    }
					if (doorWall!=null && doorWall.IsOpenOrMoved) {
						mapSquare.South=SerializableMapSquare.ObstructionType.None;
					}
					else {
						mapSquare.South=SerializableMapSquare.ObstructionType.Wall;
					}
				}

				wall = currentBlock.CheckWallItems(AnchoredItem.CompassDirection.West, new BuildingBlock.ObstructionRequest {
					Requester=Map,
					WalkingObstructions=true,
					ThrowingObstructions=true,
					IncludeOpenDoors=true
				});
                if (wall is TrapDoor) {
                    wall = null;
                }
				if (wall==null) {
					mapSquare.West=(!currentBlock.IsAbbys &&
					                  currentBlock.GetNeighbourByDirection(AnchoredItem.CompassDirection.West)==null) ? SerializableMapSquare.ObstructionType.Wall : SerializableMapSquare.ObstructionType.None;
				}
				else if (wall is Door && wall.GetComponent<HideOnMap>()==null) {
					mapSquare.West=SerializableMapSquare.ObstructionType.Door;
				}
				else {
					Door doorWall = wall as Door;
                    if (doorWall is TrapDoor) {
                        doorWall = null;
                    }
					if (doorWall!=null && doorWall.IsOpenOrMoved) {
						mapSquare.West=SerializableMapSquare.ObstructionType.None;
					}
					else {
						mapSquare.West=SerializableMapSquare.ObstructionType.Wall;
					}
				}

				// Only the east request sets IncludePushObstructions explicitly to false; the
				// other three directions leave it at its default.
				wall = currentBlock.CheckWallItems(AnchoredItem.CompassDirection.East, new BuildingBlock.ObstructionRequest {
					Requester=Map,
					WalkingObstructions=true,
					ThrowingObstructions=true,
					IncludePushObstructions=false,
					IncludeOpenDoors=true
				});
                if (wall is TrapDoor) {
                    wall = null;
                }
				if (wall==null) {
					mapSquare.East=(!currentBlock.IsAbbys && 
					                  currentBlock.GetNeighbourByDirection(AnchoredItem.CompassDirection.East)==null) ? SerializableMapSquare.ObstructionType.Wall : SerializableMapSquare.ObstructionType.None;
				}
				else if (wall is Door && wall.GetComponent<HideOnMap>()==null ) {
					mapSquare.East=SerializableMapSquare.ObstructionType.Door;
				}
				else {
					Door doorWall = wall as Door;
                    if (doorWall is TrapDoor) {
                        doorWall = null;
                    }
					if (doorWall!=null && doorWall.IsOpenOrMoved) {
						mapSquare.East=SerializableMapSquare.ObstructionType.None;
					}
					else {
						mapSquare.East=SerializableMapSquare.ObstructionType.Wall;
					}
				}
				
				updatedSquares.Add(mapSquare);
			}
		}

		// The fresh list replaces the bundle's previous squares wholesale, so squares for blocks
		// that are no longer mapped disappear.
		floorMap.FloorMap = updatedSquares;
		return floorMap;
	}
	
	/// <summary>
	/// Returns the stored map as saved in the level record, without any rebuild.
	/// </summary>
	public SerializableMapSquare.MapBundle LoadFloorMap(string levelName, int floorNumber) {
		return GlobalData.Instance.GetLevelSpecifics(levelName).GetFloorMap(floorNumber);
	}

	/// <summary>
	/// Only the loaded level has its blocks in the scene, so only it can be rebuilt live; any other
	/// level name gets its saved map.
	/// </summary>
	public SerializableMapSquare.MapBundle GetFloorMap(string levelName, int floorNumber) {
		if (levelName==Application.loadedLevelName) {
			return this.UpdateFloorMap(floorNumber);
		}
		else {
			return LoadFloorMap(levelName, floorNumber);
		}
	}

	public List<int> GetAvailableFloors(){
		return GetAvailableFloors(Application.loadedLevelName);
	}

	/// <summary>
	/// When the stored list is empty, it is filled from the floor numbers of BuildingBlocks, in
	/// encounter order and without duplicates. Because the list from the level record is modified
	/// directly, later calls return it as filled. Example: blocks on floors 0, 0, 1 give [0, 1].
	/// </summary>
	public List<int> GetAvailableFloors(string levelName) {
		List<int> availableFloors = GlobalData.Instance.GetLevelSpecifics(levelName).AvailableFloors;
		if (availableFloors.Count<=0) {
			for (var i=0; i<BuildingBlocks.Count; i++) {
				BuildingBlock bb=BuildingBlocks[i];
				if (!availableFloors.Contains(bb.FloorNumber)) {
					availableFloors.Add(bb.FloorNumber);
				}
			}
		}
		return availableFloors;
	}
	
	public bool IsFloorAvailable(string levelName, int floorNumber) {
		return GetAvailableFloors(levelName).Contains(floorNumber);
	}

	public void SaveNearestPlayerPoint(Vector3 position) {
	}
	
	/// <summary>
	/// Returns null when the level has no saved point name and no usable PlayerPoint exists.
	/// </summary>
	public string LoadLastPlayerPoint(string levelName) {
		string pointName=GlobalData.Instance.GetLevelSpecifics(levelName).LastPlayerPointName;
		if (string.IsNullOrEmpty(pointName)) {
			PlayerPoint start=FindPreferedStartingPoint(null);
			pointName=start==null ? null : start.Name;
		}
		return pointName;
	}

	public PlayerPoint FindPreferedStartingPoint(HashSet<PlayerPoint> pointsToSkip) {
		// Sorts PlayerPoints in place, ascending by Priority, so the lowest value is preferred,
		// and null entries compare as equal. Example: with priorities 3, 1, 2, the point with 1 is
		// returned unless it is in pointsToSkip, in which case the point with 2 is returned.
		PlayerPoints.Sort((PlayerPoint c1, PlayerPoint c2) => {
			if (c1 == null || c2 == null) return 0;
			return c1.Priority.CompareTo(c2.Priority);
		});
		
		if (PlayerPoints.Count>0) {
			for (int i=0; i<PlayerPoints.Count; i++) {
				PlayerPoint point=PlayerPoints[i];
				if (point==null || (pointsToSkip!=null && pointsToSkip.Contains(point))) {
	                continue;
	            }
				return point;
			}
		}

		return null;
	}
	
	/// <summary>
	/// Adds the loaded level to AvailableLevels once; repeated calls leave the list unchanged.
	/// </summary>
	public void CheckLevelAvailability() {
		//Check whether the level has been unlocked
		if (GlobalData.Instance.AvailableLevels.Contains(Application.loadedLevelName)==false) {
			GlobalData.Instance.AvailableLevels.Add(Application.loadedLevelName);
		}
	}

#endregion
	
#region Helper methods

	/// <summary>
	/// x and z are divided by SquareSize and truncated toward zero, while y is rounded to the
	/// nearest floor. With a square size of 2 and a floor distance of 3, the position (5.9, 4.4,
	/// 1.0) gives grid (2, 0) on floor 1, since 4.4/3 ≈ 1.47 rounds to 1. A small negative x such
	/// as -0.5 also truncates to column 0.
	/// </summary>
	public BuildingBlock GetBlockByCoordinates(Vector3 coordinates) {
		//Find the right grid for this object
		int gridX = (int)(coordinates.x / LevelData.SquareSize);
		
		int floorNum = Mathf.RoundToInt(coordinates.y /this.FloorDistance);
		
		int gridZ = (int)(coordinates.z / LevelData.SquareSize);
		
		return this.GetBlockByAnchor(floorNum, gridX, gridZ);
	}
	
	public BuildingBlock GetBlockByAnchor(AnchoredItem anchoredItem) {
		return this.GetBlockByAnchor(anchoredItem.FloorNumber, anchoredItem.GridX, anchoredItem.GridZ);
	}

	public BuildingBlock GetBlockByAnchor(AnchoredItem.Anchor anchor) {
		return this.GetBlockByAnchor(anchor.FloorNumber, anchor.GridX, anchor.GridZ);
	}
	
	/// <summary>
	/// Both modes accept only floors 0 to 9 and grid indices inside GridSizeX and GridSizeZ,
	/// returning null otherwise. In play mode BlockMap is read directly with no scene search.
	/// Outside play mode, a cached entry whose block has since been destroyed fails the check, and
	/// the lookup falls back to searching the scene by name.
	/// </summary>
	public BuildingBlock GetBlockByAnchor(int floorNumber, int gridX, int gridZ) {
		if (!Application.isPlaying) {
			if (floorNumber >= 0 && floorNumber < 10 && gridX >= 0 && gridX < LevelData.GridSizeX && gridZ >= 0 && gridZ < LevelData.GridSizeZ) {
				if (BlockCacheMap[floorNumber,gridX,gridZ]) {
					BuildingBlock cachedBlock=BlockMap[floorNumber,gridX,gridZ];
					if (cachedBlock) {
						return cachedBlock;
					}
				}
				// The name has the form "[floor][x; z]"; for example, floor 1, x 4, z 7 gives
				// "[1][4; 7]". When a block is found it is cached, and when none is found the
				// method returns null without caching.
				string blockName="[" + floorNumber + "][" + gridX + "; " + gridZ + "]";
				GameObject bblock=GameObject.Find(blockName);
				if (bblock) {
					BuildingBlock concreteBlock=bblock.GetComponent<BuildingBlock>();
					BlockMap[floorNumber,gridX,gridZ]=concreteBlock;
					BlockCacheMap[floorNumber,gridX,gridZ]=true;
					return concreteBlock;
				}
			}
		}
		else {
			if (floorNumber >= 0 && floorNumber < 10 && gridX >= 0 && gridX < LevelData.GridSizeX && gridZ >= 0 && gridZ < LevelData.GridSizeZ) {
				return BlockMap[floorNumber,gridX,gridZ];
			}
		}
		return null;
	}
	
#endregion
}
