using System.Collections.Generic;
using UnityEngine;

public class BungoCharacter : MonoBehaviour
{
    // The core of the head, the part everything balances from.
    [SerializeField] private Rigidbody2D body;

    // The two arms.
    [SerializeField] private ArmRig leftArm;
    [SerializeField] private ArmRig rightArm;

    // How much the core's turning inertia is scaled up. The legs have to
    // pull on it to turn it.
    [Header("Solver")]
    [SerializeField, Range(1f, 10f)]
    private float bodyInertiaScale = 4f;

    // The head's friction while it is not being steered.
    [Header("Head")]
    [SerializeField] private float headFriction;

    // The body's parts and where each one starts, remembered so they can be
    // put back rather than the whole thing being rebuilt.
    private Rigidbody2D[] bodies;
    private Collider2D[] headColliders;
    private PhysicsMaterial2D headLoose;
    private PhysicsMaterial2D headSteered;
    private bool headIsSteered;
    private Vector2[] startPositions;
    private float[] startRotations;
    private float totalMass;
    private bool initialised;

    // Upright assist: frequency in hertz and damping ratio. They become the
    // spring's stiffness and damping, scaled by inertia, and the torque is
    // capped.
    [Header("Upright assist")]
    [SerializeField] private float uprightStiffness = 6f;
    [SerializeField] private float uprightDamping = 0.7f;
    [SerializeField] private float uprightMaxTorque = 60f;

    public Rigidbody2D Body => body;
    public ArmRig LeftArm => leftArm;
    public ArmRig RightArm => rightArm;
    public float TotalMass => totalMass;

    // Every collider that is part of this character.
    private HashSet<Collider2D> ownColliders = new HashSet<Collider2D>();

    private void Awake()
    {
        Initialise();
    }

    public void Initialise()
    {
        if (initialised) return;

        // The arms go first. They switch off their spare leg parts, and GetComponentsInChildren
        // skips inactive objects, so those parts stay out of the own set and the starting pose.
        // The foot's mass is also set to footMass before it is added up.
        if (leftArm != null) leftArm.Initialise();
        if (rightArm != null) rightArm.Initialise();

        LetFeetPassEachOther();

        if (body != null)
        {
            SetUpHead();
        }

        RememberStartingPose();
        initialised = true;
    }

    // Whether a collider belongs to this body.
    public bool Owns(Collider2D candidate)
    {
        return candidate != null && ownColliders.Contains(candidate);
    }

    // Makes the core heavier to turn. The head gets two materials: a loose
    // one with its own friction, and a frictionless one for while it is
    // steered.
    private void SetUpHead()
    {
        // Setting inertia replaces the automatic value. At the default 4, the legs need four times
        // the torque to turn the core as fast.
        body.inertia *= bodyInertiaScale;

        headLoose = new PhysicsMaterial2D("Head, loose");
        headLoose.friction = headFriction;
        headLoose.bounciness = 0f;

        headSteered = new PhysicsMaterial2D("Head, steered");
        headSteered.friction = 0f;
        headSteered.bounciness = 0f;

        headColliders = body.GetComponents<Collider2D>();
        foreach (Collider2D part in headColliders)
        {
            part.sharedMaterial = headLoose;
        }
    }

    // Remembers where every part starts, and adds up the character's mass.
    private void RememberStartingPose()
    {
        bodies = GetComponentsInChildren<Rigidbody2D>();
        startPositions = new Vector2[bodies.Length];
        startRotations = new float[bodies.Length];
        totalMass = 0f;
        for (int i = 0; i < bodies.Length; i++)
        {
            startPositions[i] = bodies[i].position;
            startRotations[i] = bodies[i].rotation;
            totalMass += bodies[i].mass;
        }
    }

    public void SetHeadSteered(bool steered)
    {
        // Does nothing until SetUpHead has run, or when the state is unchanged.
        if (headColliders == null || steered == headIsSteered) return;
        headIsSteered = steered;
        foreach (Collider2D part in headColliders)
        {
            part.sharedMaterial = steered ? headSteered : headLoose;
        }
    }

    private void FixedUpdate()
    {
        KeepUpright();
    }

    // A spring and damper that turn the body back toward upright, with the
    // torque capped.
    private void KeepUpright()
    {
        if (body == null || uprightStiffness <= 0f) return;

        float angularFrequency = 2f * Mathf.PI * uprightStiffness;
        // DeltaAngle wraps to within 180 degrees either way, so the core always turns the short
        // way back to zero.
        float angleBack = Mathf.DeltaAngle(body.rotation, 0f) * Mathf.Deg2Rad;
        float angularSpeed = body.angularVelocity * Mathf.Deg2Rad;
        // Inertia times ω² is the stiffness. At 6 Hz, ω is about 37.7 rad/s and ω² about 1421 per
        // radian, with a damping term of 2*0.7*37.7, about 52.8.
        float torque = body.inertia * (angularFrequency * angularFrequency * angleBack - 2f * uprightDamping * angularFrequency * angularSpeed);
        // Capped at 60 either way, however far the body leans.
        torque = Mathf.Clamp(torque, -uprightMaxTorque, uprightMaxTorque);
        if (Mathf.Abs(torque) > 0.001f)
        {
            body.AddTorque(torque);
        }
    }

    // The character's own parts do not collide with one another. Only the
    // parts on the body itself still collide with the rest.
    private void LetFeetPassEachOther()
    {
        Collider2D[] all = GetComponentsInChildren<Collider2D>();
        // The core's colliders are in the set too, so ArmRig never stops a foot against its own
        // head.
        ownColliders.UnionWith(all);

        for (int i = 0; i < all.Length; i++)
        {
            for (int j = i + 1; j < all.Length; j++)
            {
                bool ofThisBody = all[i].attachedRigidbody == body;
                bool ofThatBody = all[j].attachedRigidbody == body;
                // Pairs that include the core are skipped, so it keeps colliding with its own
                // feet. ArmRig turns that off only while a foot rests on the head.
                if (ofThisBody || ofThatBody)
                {
                    continue;
                }
                Physics2D.IgnoreCollision(all[i], all[j]);
            }
        }
    }

    // Puts the whole body back where it was when the game let it go.
    public void ResetPose()
    {
        // Initialise first, so a reset before Awake still has a starting pose to go back to.
        Initialise();
        ReleaseFoot(leftArm);
        ReleaseFoot(rightArm);

        for (int i = 0; i < bodies.Length; i++)
        {
            Rigidbody2D item = bodies[i];
            item.position = startPositions[i];
            item.rotation = startRotations[i];
            item.linearVelocity = Vector2.zero;
            item.angularVelocity = 0f;

            Vector3 place = startPositions[i];
            place.z = item.transform.position.z;
            Quaternion facing = Quaternion.Euler(0f, 0f, startRotations[i]);
            // The transform is set as well, so the restored pose shows at once. Each part's own z
            // is kept.
            item.transform.SetPositionAndRotation(place, facing);
        }

        // Ropes are laid again last, between the restored shoulders and feet.
        if (leftArm != null) leftArm.ResetRope();
        if (rightArm != null) rightArm.ResetRope();
    }

    // A limb that is put back has to let go of whatever it holds.
    private void ReleaseFoot(ArmRig arm)
    {
        if (arm == null || arm.Hand == null) return;
        arm.Hand.Release();
    }
}
