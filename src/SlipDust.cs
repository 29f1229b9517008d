using UnityEngine;

/// The little puffs kicked up when the rig loses its grip, built in code
/// same as WaterTrail, so the rig stays self-contained. Parented to the
/// foot, with the puffs left behind in the world once thrown.
public class SlipDust
{
    private const int SortingOrder = 14; // behind the water surface

    private ParticleSystem particles;

    public static SlipDust Make(Transform foot)
    {
        // The puffs borrow the foot sprite's material. Without one, Make returns null and callers
        // get no dust.
        SpriteRenderer bodySprite = foot.GetComponentInChildren<SpriteRenderer>();
        if (bodySprite == null || bodySprite.sharedMaterial == null)
        {
            return null;
        }

        GameObject holder = new GameObject("Slip Dust (temporary)");
        holder.transform.SetParent(foot, false);

        SlipDust dust = new SlipDust();
        dust.particles = holder.AddComponent<ParticleSystem>();
        dust.SetUp(bodySprite.sharedMaterial);
        return dust;
    }

    private void SetUp(Material material)
    {
        // The system is stopped and cleared while it is set up, then started once at the end.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = particles.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = 0.6f;
        main.maxParticles = 120;
        main.startColor = new Color(0.94f, 0.93f, 0.86f, 0.9f);

        ParticleSystem.EmissionModule emission = particles.emission;
        // With emission off, particles only ever come from Throw. The system still plays so they
        // move and fade.
        emission.enabled = false;

        ParticleSystem.ShapeModule shape = particles.shape;
        shape.enabled = false;

        ParticleSystem.ColorOverLifetimeModule fade = particles.colorOverLifetime;
        fade.enabled = true;
        // Alpha falls from 1 to 0 over each puff's life, and the white keys leave startColor as it
        // is.
        fade.color = FadeOut();

        ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.sortingOrder = SortingOrder;

        particles.Play();
    }

    private static Gradient FadeOut()
    {
        GradientColorKey[] colors =
        {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(Color.white, 1f),
        };
        GradientAlphaKey[] alphas =
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(0f, 1f),
        };
        Gradient gradient = new Gradient();
        gradient.SetKeys(colors, alphas);
        return gradient;
    }

    /// One puff, kicked off along the outward normal of the surface the
    /// foot is slipping against.
    public void Throw(Vector2 at, Vector2 normal)
    {
        // For a normal of (1, 0), a puff heads 0.3–1 out and 0.2–0.9 up, plus up to 0.4 in any
        // direction.
        Vector2 outward = normal * Random.Range(0.3f, 1f);
        Vector2 upward = Vector2.up * Random.Range(0.2f, 0.9f);
        Vector2 jitter = Random.insideUnitCircle * 0.4f;

        ParticleSystem.EmitParams puff = new ParticleSystem.EmitParams();
        puff.position = at;
        puff.velocity = outward + upward + jitter;
        puff.startSize = Random.Range(0.05f, 0.11f);
        puff.startLifetime = Random.Range(0.25f, 0.5f);
        particles.Emit(puff, 1);
    }
}
