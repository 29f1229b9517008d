using UnityEngine;

/// Marks a surface, and everything under it, as one a hand never slips on.
public class Grippy : MonoBehaviour
{
}
