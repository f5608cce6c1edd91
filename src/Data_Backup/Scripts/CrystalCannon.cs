/*
 * Cannon that, when clicked, plays its shot animation, sound and particles, fires a crystal
 * projectile at the storm cloud and destroys the held item. One projectile is created and kept;
 * while it exists, later clicks only retarget it at StormCloud.GetHitPosition().
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Crystal Cannon")]
public class CrystalCannon : ClickableEnvironmentItem
{
    private Animation _animation;
    public AnimationClip ShotClip;
    public GameObject CrystalProjectilePrefab;
    public StormCloud StormCloud;
    public AudioClip ShotSound;
    private ParticleSystemAutoDestroy _particles;
    private Projectile _projectile;

    public override void OnEnable()
    {
        base.OnEnable();

        _animation = GetComponent<Animation>();
        _particles = GetComponentInChildren<ParticleSystemAutoDestroy>();
    }

    public override void OnItemClicked()
    {
        CheckDependencies();

        if (_animation && ShotClip)
        {
            _animation.clip = ShotClip;
            _animation.Play();
        }

        if (AudioSource && ShotSound)
        {
            AudioSource.clip = ShotSound;
            AudioSource.Play();
        }
        
        if (_particles)
        {
            _particles.Trigger();
        }

        // A projectile is created only when none exists; it moves linearly at speed 0.05 and
        // reports impacts to StormCloud.
        if (!_projectile)
        {
            GameObject newProjectile = Instantiate(
                CrystalProjectilePrefab, GetRealPosition(), transform.rotation) as GameObject;
            if (newProjectile)
            {
                _projectile = newProjectile.GetComponent<Projectile>();
                _projectile.LinearMode = true;
                _projectile.MovementSpeed = 0.05f;
                _projectile.AddImpactListener(StormCloud);
            }
        }

        if (_projectile && StormCloud)
        {
            _projectile.SetTargetPosition(StormCloud.GetHitPosition());
        }

        // Whatever item is held is destroyed on every shot.
        if (LevelData && LevelData.HeldItem)
        {
            Destroy(LevelData.HeldItem.gameObject);
        }
    }
}
