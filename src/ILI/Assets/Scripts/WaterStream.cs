/*
 * A directional water stream whose Reversed flag chooses its flow direction. GetTargetBlock is the
 * block one square ahead along local forward, or local back when reversed. IsFlowing needs
 * underwater environment damage, an active object and a spot that is not dry. It also needs every
 * stream of the same StreamGroup on the upstream block to be flowing, which chains the check back
 * along the stream. Results are cached per frame through the inherited flag. Only the reversed
 * flag is saved as JSON extras.
 */
using UnityEngine;

using System.Collections.Generic;

using System;
using System.IO;
using Newtonsoft.Json;






using Random = UnityEngine.Random;

[AddComponentMenu("AlvaNex/Game/Water Stream")]
public class WaterStream : DirectionalStream
{
    public int StreamGroup;

    bool _reversed;

    [HideInInspector]
    public new bool Reversed
    {
        get { return _reversed; }
        set
        {
            _reversed = value;

            for (int i = 0; i < _particles.Count; i++)
            {
                ParticleSystem ps = _particles[i];
                // Moves each particle system to local z -1.25 or +1.25 and turns its yaw to 180 or
                // 0 degrees, keeping its x and z angles.
                ps.transform.localPosition = new Vector3(ps.transform.localPosition.x, ps.transform.localPosition.y, value ? -1.25f : 1.25f);
                ps.transform.rotation = Quaternion.Euler(ps.transform.rotation.eulerAngles.x, value ? 180f : 0f, ps.transform.rotation.eulerAngles.z);
            }
        }
    }

    public override bool IsFlowing()
    {
        if (!this || !LevelData)
            return false;

        if (_flowingCheckedThisFrame)
            return _flowing;

        // Set before the upstream recursion, so a loop of streams returns the cached _flowing
        // instead of recursing forever.
        _flowingCheckedThisFrame = true;

        bool newFlowing = gameObject.activeSelf && LevelData.ActiveEnvironmentDamage && LevelData.ActiveEnvironmentDamage.IsUnderwater;
        if (newFlowing)
            newFlowing = !LevelData.IsInDrySpot(transform.position);

        if (newFlowing)
        {
            // The upstream block is one square behind the flow direction, the opposite of
            // GetTargetBlock.
            BuildingBlock block = LevelData.GetBlockByCoordinates(transform.TransformPoint(
                                                                (Reversed ? Vector3.forward : Vector3.back) * LevelData.SquareSize));
            if (block)
            {
                List<WaterStream> waterStreams = block.GetChildrenOfType<WaterStream>();
                for (int i = 0; i < waterStreams.Count; i++)
                {
                    WaterStream stream = waterStreams[i];
                    // Streams from another group on the same block do not affect this one.
                    if (stream.StreamGroup != StreamGroup)
                        continue;

                    if (!stream.IsFlowing())
                    {
                        newFlowing = false;
                        break;
                    }
                }
            }
        }

        _flowing = newFlowing;
        return newFlowing;
    }

    public override BuildingBlock GetTargetBlock()
    {
        return LevelData.GetBlockByCoordinates(transform.TransformPoint((Reversed ? Vector3.back : Vector3.forward) * LevelData.SquareSize));
    }

    public override string CreateExtras()
    {
        return JsonConvert.SerializeObject(_reversed);
    }

    public override void ParseExtras(string extras)
    {
        // Writes the field directly, so the particle transforms are not moved here the way the
        // property setter would move them.
        _reversed = JsonConvert.DeserializeObject<bool>(extras);
    }
}
