/*
 * Plain record of one map square: the obstruction on each of its four sides and in its middle, its
 * floor and grid position, and visit and fast-travel flags. MapBundle groups a floor's squares
 * with the draggable notes placed on the map.
 */
using System.Collections.Generic;

public class SerializableMapSquare
{
    public ObstructionType North;
    public ObstructionType South;
    public ObstructionType West;
    public ObstructionType East;
    public ObstructionType Middle;
    public int FloorNumber;
    public int GridX;
    public int GridZ;
    public bool Visited;
    public bool DisableFastTravel;

    public enum ObstructionType
    {
        None,
        Generic,
        Teleport,
        Platform,
        Trapdoor,
        Stairs,
        Elevator,
        Wall,
        Door,
        PlayerPoint,
        Water,
        Abyss
    }

    public class MapBundle
    {
        public List<SerializableMapSquare> FloorMap = new List<SerializableMapSquare>();
        public List<MapDraggable.PersistentDraggableData> Notes = new List<MapDraggable.PersistentDraggableData>();
    }
}
