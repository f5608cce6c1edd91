/*
 * A Teleport with no added members; Siege collects these as its exits.
 */
using UnityEngine;
using Newtonsoft.Json;

[AddComponentMenu("Seven Mages/Game/Stairs")]
public class Stairs : Teleport
{

}
