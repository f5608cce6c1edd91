// Stand-in for the Unity player: the save & load part of the level's tools set (the save & load canvas with its ribbons and twelve slots, the last one the quick/auto slot; the in-game menu's quick save and load).
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    static partial void SaveLoadTools(LevelData levelData, Transform tools)
    {
        var canvas = Canvas("SaveLoadCanvas", tools);
        var background = Img("SaveLoadBackground", canvas).rectTransform;
        background.pivot = background.anchorMin = background.anchorMax = new Vector2(0, 1);
        var slots = Full(Ui("SlotsContainer", canvas));
        var grid = slots.gameObject.AddComponent<GridLayoutGroup>();
        grid.constraintCount = 4;
        for (var i = 0; i < 12; i++)
        {
            SaveSlot slot = null;
            var button = Btn("Slot" + (i + 1), slots, null, () => slot.SaveOrLoad());
            Stretch(button.image.rectTransform, i % 4 / 4f, 1 - (i / 4 + 1) / 3f, (i % 4 + 1) / 4f, 1 - i / 4 / 3f);
            var content = Full(Ui("Content", button.transform));
            Full(Ui("Screenshot", content).gameObject.AddComponent<RawImage>());
            Stretch(Txt("Title", content, "").rectTransform, 0, 0.6f, 1, 1);
            Stretch(Txt("Date", content, "").rectTransform, 0, 0.3f, 1, 0.6f);
            Stretch(Txt("Time", content, "").rectTransform, 0, 0, 1, 0.3f);
            slot = button.gameObject.AddComponent<SaveSlot>();
            slot.SlotNumber = i;
        }
        foreach (var name in new[] { "SaveRibbon", "LoadRibbon" })
        {
            var ribbon = Img(name, canvas).rectTransform;
            ribbon.pivot = ribbon.anchorMin = ribbon.anchorMax = new Vector2(0.5f, 1);
            Full(Txt("Text", ribbon, levelData.GetText(name == "SaveRibbon" ? "save" : "load")));
        }
        canvas.gameObject.AddComponent<SaveLoadCanvas>();

        // The in-game menu's quick save and quick load, under its other buttons.
        var column = tools.Find("IngameMenu/Panel/Buttons");
        Btn("QuickSave", column, "Quick save", levelData.QuickSave);
        Btn("QuickLoad", column, "Quick load", levelData.QuickLoad);
        Stack(column.Cast<Transform>().ToArray());
    }
}
