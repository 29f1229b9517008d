using System.Reflection;
using UnityEngine;

/// The host's part: what a Unity scene would hold, made in code. The level has a floor, a ledge
/// overhead, a steep face, a loose crate and a pool; Bungo is a head with two arms, each built as a
/// row of linked parts ending in a hand. Everything is built inactive, and the scripts' fields are
/// filled by reflection, as the engine's loader does.
public class Scene
{
    public GameObject Level, Bungo;
    public BungoCharacter Character;
    public Rigidbody2D Head;
    public ArmRig LeftArm, RightArm;
    public ArmHand LeftHand, RightHand;
    public BoxCollider2D Floor, Ledge, Face, Crate;
    public WaterSurface Water;

    public static Scene Build()
    {
        Scene scene = new Scene();
        scene.Level = new GameObject("Level");
        scene.Level.SetActive(false);
        scene.Floor = Box(scene.Level, "Floor", new Vector2(0f, -0.5f), new Vector2(12f, 1f), 0f);
        scene.Ledge = Box(scene.Level, "Ledge", new Vector2(-1.6f, 4.2f), new Vector2(1.6f, 0.5f), 0f);
        scene.Face = Box(scene.Level, "Steep Face", new Vector2(2.3f, 2.4f), new Vector2(0.3f, 2.2f), -20f);
        scene.Crate = Box(scene.Level, "Crate", new Vector2(-3f, 0.25f), new Vector2(0.5f, 0.5f), 0f);
        scene.Crate.gameObject.AddComponent<Rigidbody2D>().mass = 0.5f;
        GameObject pool = Part(scene.Level, "Pool", new Vector2(3.5f, 0f), 0f);
        scene.Water = pool.AddComponent<WaterSurface>();

        scene.Bungo = new GameObject("Bungo");
        scene.Bungo.SetActive(false);
        GameObject head = Part(scene.Bungo, "Head", new Vector2(0f, 1.6f), 0f);
        scene.Head = head.AddComponent<Rigidbody2D>();
        head.AddComponent<CircleCollider2D>().radius = 0.35f;
        scene.Character = scene.Bungo.AddComponent<BungoCharacter>();
        scene.LeftArm = Arm(scene, "Left Arm", new Vector2(-0.25f, 0f), new Vector2(-1.3f, 3.75f));
        scene.RightArm = Arm(scene, "Right Arm", new Vector2(0.25f, 0f), new Vector2(2.05f, 2.7f));
        scene.LeftHand = scene.LeftArm.Hand;
        scene.RightHand = scene.RightArm.Hand;
        Set(scene.Character, "body", scene.Head);
        Set(scene.Character, "leftArm", scene.LeftArm);
        Set(scene.Character, "rightArm", scene.RightArm);
        return scene;
    }

    /// Switches the scene on, as loading it would: Awake and OnEnable run.
    public void Activate()
    {
        Level.SetActive(true);
        Bungo.SetActive(true);
    }

    /// Fills a script's field as the engine's loader does.
    public static void Set(object script, string field, object value)
    {
        script.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .SetValue(script, value);
    }

    private static GameObject Part(GameObject parent, string name, Vector2 at, float turn)
    {
        GameObject part = new GameObject(name);
        part.transform.SetParent(parent.transform);
        part.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, 0f, turn));
        return part;
    }

    public static BoxCollider2D Box(GameObject parent, string name, Vector2 at, Vector2 size, float turn)
    {
        BoxCollider2D box = Part(parent, name, at, turn).AddComponent<BoxCollider2D>();
        box.size = size;
        return box;
    }

    /// An arm from the socket on the head to the hand's centre: three leg links and a small hand,
    /// each a capsule along its local x, pointing away from the head and hinged to the one before,
    /// the first to the head.
    private static ArmRig Arm(Scene scene, string name, Vector2 socket, Vector2 handAt)
    {
        const int count = 4;
        const float handLength = 0.2f;
        GameObject arm = Part(scene.Bungo, name, Vector2.zero, 0f);
        ArmRig rig = arm.AddComponent<ArmRig>();
        Vector2 from = scene.Head.GetRelativePoint(socket);
        Vector2 along = (handAt - from).normalized;
        float length = (Vector2.Distance(from, handAt) - handLength / 2f) / (count - 1);
        float turn = Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg;
        Rigidbody2D[] links = new Rigidbody2D[count];
        HingeJoint2D[] joints = new HingeJoint2D[count];
        for (int i = 0; i < count; i++)
        {
            bool isHand = i == count - 1;
            float size = isHand ? handLength : length;
            Vector2 at = isHand ? handAt : from + along * (length * (i + 0.5f));
            GameObject link = Part(arm, isHand ? "Hand" : "Link " + i, at, turn);
            links[i] = link.AddComponent<Rigidbody2D>();
            links[i].mass = 0.2f;
            CapsuleCollider2D capsule = link.AddComponent<CapsuleCollider2D>();
            capsule.size = new Vector2(size, isHand ? 0.16f : 0.1f);
            capsule.direction = CapsuleDirection2D.Horizontal;
            joints[i] = link.AddComponent<HingeJoint2D>();
            joints[i].autoConfigureConnectedAnchor = false;
            joints[i].anchor = new Vector2(-size / 2f, 0f);
            joints[i].connectedBody = i == 0 ? scene.Head : links[i - 1];
            joints[i].connectedAnchor = i == 0 ? socket : new Vector2(length / 2f, 0f);
            if (isHand)
            {
                ArmHand hand = link.AddComponent<ArmHand>();
                Set(hand, "palm", capsule);
                link.AddComponent<SpriteRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default"));
                Set(rig, "hand", hand);
            }
        }
        Set(rig, "body", scene.Head);
        Set(rig, "links", links);
        Set(rig, "joints", joints);
        return rig;
    }
}
