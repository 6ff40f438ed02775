/*
 * Adds no members of its own; it behaves as a GKBox.
 */
using UnityEngine;

public class GKClip : GKBox {
}
