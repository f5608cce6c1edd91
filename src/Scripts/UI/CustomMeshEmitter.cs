using UnityEngine;

/// <summary>
/// Creates effect for intro.
/// </summary>
[RequireComponent(typeof(ParticleSystem))]
public class CustomMeshEmitter : MonoBehaviour
{
    /// <summary>
    /// Geometry used for emission.
    /// </summary>
    public Mesh[] EmissionShapes;

    /// <summary>
    /// Speed of enumeration from shape to shape. 
    /// </summary>
    public float EmissionShapeSwitchSpeed = 0.5f;

    /// <summary>
    /// Check out the name. Emission particles over a second.
    /// </summary>
    public float EmissionRate = 10;    

    /// <summary>
    /// For internal calculations.
    /// </summary>
    private float _shapeIndex;

    /// <summary>
    /// How many seconds later, particle is spawned.
    /// </summary>
    private float _timeToEmission;

    /// <summary>
    /// Animated mesh is a particle system.
    /// </summary>
    private ParticleSystem _particleSystem;

    private Renderer _particleRenderer;

    /// <summary>
    /// How many seconds to spawn a particle.
    /// </summary>
    private float EmissionPeriod
    {
        // For example, EmissionRate 10 gives one particle every 0.1 s.
        get { return 1f / EmissionRate; }
    }

    private void OnEnable()
    {
        // Lookup and timer set-up happen once. A later enable only turns the renderer back on.
        if (!_particleSystem)
        {
            _particleSystem = GetComponent<ParticleSystem>();
            if (_particleSystem)
            {
                _particleRenderer = _particleSystem.GetComponent<Renderer>();
                // initialize counter
                _timeToEmission = EmissionPeriod;
            }
        }

        if (_particleRenderer)
            _particleRenderer.enabled = true;
    }

    private void Update()
    {
        // Emission runs only while the system's emission flag is on and at least one mesh is set.
        if (!_particleSystem || !_particleSystem.enableEmission || EmissionShapes.Length <= 0)
            return;

        // we assume that mesh count won't change during the lifetime of application
        _shapeIndex += (EmissionShapeSwitchSpeed * Time.deltaTime);
        // The float index moves through meshes. For example, speed 0.5 keeps each mesh for 2
        // seconds before wrapping to 0.
        if (_shapeIndex >= EmissionShapes.Length)
        {
            _shapeIndex = 0;
        }

        _timeToEmission -= Time.deltaTime;
        if (_timeToEmission <= 0)
        {
            // we need to temporarily disable automatic spawning
            _particleSystem.emissionRate = 0;
            // schedule next emission
            _timeToEmission = EmissionPeriod - _timeToEmission;

            // At most one particle is emitted per frame, whatever the rate.
            Mesh currentMesh = EmissionShapes[(int)_shapeIndex];

            // pick a random triangle
            int t = Random.Range(0, currentMesh.triangles.Length / 3);

            // get its vertices
            int tIndex0 = currentMesh.triangles[t * 3];
            // In Unity each read of triangles, vertices or normals returns a new array copy. The
            // mesh needs at least one triangle, plus normals.
            int tIndex1 = currentMesh.triangles[t * 3 + 1];
            int tIndex2 = currentMesh.triangles[t * 3 + 2];
            Vector3 v0 = currentMesh.vertices[tIndex0];
            Vector3 v1 = currentMesh.vertices[tIndex1];
            Vector3 v2 = currentMesh.vertices[tIndex2];

            // get their normals
            Vector3 n0 = currentMesh.normals[tIndex0];
            Vector3 n1 = currentMesh.normals[tIndex1];
            Vector3 n2 = currentMesh.normals[tIndex2];

            // pick a random point inside triangle
            float r0 = Random.Range(0.0f, 1.0f);
            float r1 = Random.Range(0.0f, 1.0f);
            float r2 = Random.Range(0.0f, 1.0f);
            // The weights are scaled to sum to 1 so the point stays inside the triangle. For
            // example, 0.5, 0.5, 1.0 become 0.25, 0.25, 0.5. Points are not spread evenly by area.
            float rSum = r0 + r1 + r2;
            r0 /= rSum;
            r1 /= rSum;
            r2 /= rSum;

            // find spawn position
            Vector3 spawnPos = v0 * r0 + v1 * r1 + v2 * r2;
            // The blended normal is not renormalized, so launch speed is startSpeed times its
            // length.
            Vector3 spawnNormal = n0 * r0 + n1 * r1 + n2 * r2;

            // move it to world space if needed
            if (_particleSystem.simulationSpace == ParticleSystemSimulationSpace.World)
            {
                // In local simulation space the mesh coordinates are used as they are.
                spawnPos = transform.localToWorldMatrix.MultiplyPoint(spawnPos);
                spawnNormal = transform.localToWorldMatrix.MultiplyVector(spawnNormal);
            }

            // spawn a particle here with a velocity towards the face normal
            _particleSystem.Emit(spawnPos, spawnNormal * _particleSystem.startSpeed, _particleSystem.startSize, _particleSystem.startLifetime, _particleSystem.startColor);
        }
    }
}
