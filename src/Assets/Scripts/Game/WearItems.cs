/*
 * Dresses a character in skinned clothing by copying each item under this object and rebinding its
 * meshes to the character's own bones, matched by name. OnEnable does this once per component,
 * guarded by _clothed, so re-enabling adds no extra copies.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Wear Items")]


public class WearItems : LevelDataDependent {
	private bool _clothed;
	public GameObject[] SkinnedItems = new GameObject[0];


	public override void OnEnable() {
		base.OnEnable();

		if (!_clothed) {
			for (int i = 0; i < SkinnedItems.Length; i++) {
				GameObject skinnedItem = SkinnedItems[i];
				WearItem(skinnedItem);
			}

			_clothed = true;
		}
	}


	public void WearItem(GameObject item) {
		if (item == null) return;

		GameObject instantiated = Instantiate<GameObject>(item);
		instantiated.name = item.gameObject.name;
		instantiated.transform.SetParent(transform);


		// The copy's nested renderers are disabled after their mesh, materials and bones are moved
		// onto this new root renderer.
		SkinnedMeshRenderer target = instantiated.AddComponent<SkinnedMeshRenderer>();
		SkinnedMeshRenderer[] renderers = instantiated.GetComponentsInChildren<SkinnedMeshRenderer>();
		foreach (SkinnedMeshRenderer renderer in renderers) {
			if (renderer == target) continue;

			ProcessBonedObject(renderer, target);
			renderer.gameObject.SetActive(false);
		}
	}


	public void ProcessBonedObject(SkinnedMeshRenderer thisRenderer, SkinnedMeshRenderer newRenderer) {
		if (!thisRenderer || !newRenderer) return;

		Transform[] targetBones = new Transform[thisRenderer.bones.Length];
		for (int i = 0; i < thisRenderer.bones.Length; i++) {
			// Each bone is looked up by name under this character's hierarchy.
			targetBones[i] = LevelData.FindChildByName(transform, thisRenderer.bones[i].name);
		}

		newRenderer.bones = targetBones;
		newRenderer.sharedMesh = thisRenderer.sharedMesh;
		newRenderer.materials = thisRenderer.materials;
	}
}
