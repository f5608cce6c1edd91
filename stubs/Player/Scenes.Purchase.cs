// Stand-in for the Unity player: the purchase part of the level's tools set (the purchase canvas: the level art, the offer and its three buttons).
using UnityEngine;

public static partial class Scenes
{
    static partial void PurchaseTools(LevelData levelData, Transform tools)
    {
        var canvas = Canvas("PurchaseCanvas", tools);
        Img("LevelArt", canvas);
        Full(Txt("Text", Img("DescriptionFrame", canvas).rectTransform, ""));
        var purchase = canvas.gameObject.AddComponent<PurchaseCanvas>();
        Btn("BuyLevel", canvas, "", purchase.BuyLevel);
        Btn("BuyFullGame", canvas, "", purchase.BuyFullGame);
        Btn("RestorePurchases", canvas, "", purchase.RestorePurchases);
    }
}
