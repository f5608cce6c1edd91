/*
 * Takes the item the player offers, places it beside the fireplace, and after two seconds swaps it
 * for a new HeatedItem instance that is handed to the active player.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Fire Place")]
public class FirePlace : ClickableEnvironmentItem
{
    public InventoryItem HeatedItem;

    public override void OnItemClicked()
    {
        CheckDependencies();

        // Detaching the item and clearing its owner takes it out of the player's possession before
        // it moves.
        RequiredItemCandidate.transform.SetParent(null);
        RequiredItemCandidate.SyncParents();
        RequiredItemCandidate.PersistentData.OwnerId = null;
        StartCoroutine(SwitchItemsLater(RequiredItemCandidate));
    }

    private IEnumerator SwitchItemsLater(InventoryItem originalItem)
    {
        originalItem.SetTargetPosition(new Vector3(transform.position.x + 1.0f, transform.position.y + 0.7271f, transform.position.z + 0.0177f));
        originalItem.SetTargetRotation(Quaternion.Euler(0, transform.rotation.y + 180, 0));
        originalItem.SetTargetScale(Vector3.one);
        // The fixed offset from the fireplace is rotated about the vertical axis by the angle
        // toward the active player minus 90 degrees.
        originalItem.TargetTransform.RotateAround(transform.position, new Vector3(0, 1, 0), LevelData.TargetAngleOf(this, LevelData.ActivePlayer) - 90);
        Vector3 savedPosition = originalItem.TargetTransform.position;
        Quaternion savedRotation = originalItem.TargetTransform.rotation;
        yield return new WaitForEndOfFrame();

        // The pose computed before the frame ended is set again as the target.
        originalItem.SetTargetPosition(savedPosition);
        originalItem.SetTargetRotation(savedRotation);
        yield return new WaitForSeconds(2f);
        
        // The heated item takes the original's current pose, and only then is the original
        // destroyed.
        InventoryItem heatedItem = (InventoryItem)Instantiate(HeatedItem, originalItem.transform.position, originalItem.transform.rotation);
        heatedItem.transform.localScale = Vector3.one;
        Destroy(originalItem.gameObject);
        heatedItem.GiveItemToPlayerEventually(LevelData.ActivePlayer);
    }
}
