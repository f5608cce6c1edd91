/*
 * Adds no behaviour of its own, exposing SummonerBase as a component that can be attached.
 */
using UnityEngine;

[AddComponentMenu ("Seven Mages/Game/Generic Summoner")]
public class GenericSummoner : SummonerBase
{
}
