// Stand-in for the Unity player: the map part of the level's tools set (the Map canvas: its squares and world canvases, the note
// input, the delete area, the floor and switch buttons, the group and add-note draggables) and the prefabs the map loads.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    static partial void MapTools(LevelData levelData, Transform tools)
    {
        var canvas = Canvas("Map", tools);
        var map = canvas.gameObject.AddComponent<Map>();
        foreach (var field in typeof(Map).GetFields().Where(f => f.FieldType == typeof(Sprite)))
            field.SetValue(map, Spr("gui_map_" + field.Name.ToLowerInvariant()));
        foreach (var level in Levels.Keys)
            map.SectorStructures.Add(new SectorStructure { Name = level, Icon = Spr("map_icon_" + level.ToLowerInvariant()), Mask = Spr("map_mask_" + level.ToLowerInvariant()) });
        var scroller = Full(Ui("Scroller", canvas));
        Ui("Squares", scroller);
        Ui("World", scroller);
        Img("Graph", canvas);
        map.Title = Txt("Title", canvas, "");
        map.Upstairs = Btn("Upstairs", canvas, null, map.ShowHigherFloor).image.rectTransform;
        map.Downstairs = Btn("Downstairs", canvas, null, map.ShowLowerFloor).image.rectTransform;
        map.Switch = Btn("Switch", canvas, null, map.SwitchMaps).image.rectTransform;
        map.EditPC = Btn("EditPC", canvas, null, map.EditFocusedNote).image.rectTransform;
        map.DeletePC = Btn("DeletePC", canvas, null, map.DeleteFocusedNote).image.rectTransform;
        map.DeleteArea = Img("DeleteArea", canvas).gameObject.AddComponent<DeleteArea>();
        foreach (var type in new[] { MapDraggable.DraggableType.Group, MapDraggable.DraggableType.AddNote })
        {
            var image = Img(type.ToString(), canvas);
            var draggable = image.gameObject.AddComponent<MapDraggable>();
            draggable.targetGraphic = image;
            draggable.PersistentData = new MapDraggable.PersistentDraggableData { Type = type };
        }
        var input = Img("Input", canvas).gameObject;
        Full(Txt("Placeholder", input.transform, ""));
        input.AddComponent<InputField>().textComponent = Full(Txt("Text", input.transform, ""));
        input.AddComponent<MapInput>();

        Prefab("map_square", () =>
        {
            var square = Img("map_square", null);
            square.rectTransform.sizeDelta = new Vector2(100, 100);
            foreach (var part in new[] { "North", "South", "West", "East", "Middle" })
                Full(Img(part, square.rectTransform));
            square.gameObject.AddComponent<MapSquare>().targetGraphic = square;
            return square.gameObject;
        });
        Prefab("map_world_sector", () =>
        {
            var sector = Img("map_world_sector", null);
            var button = Full(Img("Button", sector.rectTransform));
            button.gameObject.AddComponent<MapWorldSectorButton>().targetGraphic = button;
            sector.gameObject.AddComponent<MapWorldSector>();
            return sector.gameObject;
        });
        Prefab("map_world_label", () => Txt("map_world_label", null, "").gameObject);
        Prefab("map_island_background", () => Img("map_island_background", null).gameObject);
        Prefab("map_note", () =>
        {
            var note = Txt("map_note", null, "");
            note.gameObject.AddComponent<MapDraggable>().PersistentData = new MapDraggable.PersistentDraggableData { Type = MapDraggable.DraggableType.Note };
            return note.gameObject;
        });
        Prefab("temp_way_arrow", () => Obj("temp_way_arrow", null));
    }
}
