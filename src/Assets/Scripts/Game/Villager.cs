/*
 * Declares an enemy type that adds no behaviour to Enemy.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Villager")]


public class Villager : Enemy {
}
