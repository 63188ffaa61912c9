using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Skeletal follower for creatures and NPCs: not parented to the bone, so
    /// the bone's scale and rotation are not multiplied in; instead it copies
    /// the bone's world matrix every late frame, unless the level of detail
    /// lets it skip. One per art element, under the entity's "Visual" object.
    /// </summary>
    public class FefCreaturePart : MonoBehaviour
    {
        /// <summary>
        /// The bone to follow.
        /// </summary>
        public Transform Bone;

        /// <summary>
        /// Authored bone name.
        /// </summary>
        public string BoneName;

        /// <summary>
        /// The authored placement, in the bone's own space.
        /// </summary>
        public Matrix4x4 Offset = Matrix4x4.identity;

        private bool m_placed;

        private FefPartLod.State m_lod;

        private void LateUpdate()
        {
            // Only skips after the first placement, so a new part always lands on its bone once
            // before level of detail can hold it back.
            if (m_placed && FefPartLod.Skip(this, ref m_lod))
            {
                return;
            }
            Place();
        }

        /// <summary>
        /// Set position and rotation from the bone now; called by the effect
        /// at spawn so the first frames already stand on the body.
        /// </summary>
        public void Place()
        {
            if (Bone == null)
            {
                return;
            }
            m_placed = true;
            // The offset is applied in the bone's own space, so it moves, turns and scales with
            // the bone.
            Matrix4x4 world = Bone.localToWorldMatrix * Offset;
            Vector3 axisX = world.GetColumn(0);
            Vector3 axisY = world.GetColumn(1);
            Vector3 axisZ = world.GetColumn(2);
            transform.position = world.GetColumn(3);
            // A bone scaled to zero collapses an axis, and LookRotation needs non-zero vectors;
            // the last rotation is kept instead.
            if (axisZ.sqrMagnitude > 1e-12f && axisY.sqrMagnitude > 1e-12f)
            {
                transform.rotation = Quaternion.LookRotation(axisZ, axisY);
            }

            // Uniform size: the average axis length, with the parent's scale
            // divided out.
            Vector3 parentScale = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
            // Non-uniform scale is averaged: axes of length 1, 2 and 3 give size 2.
            float size = (axisX.magnitude + axisY.magnitude + axisZ.magnitude) / 3.0f;
            // The floor and Abs keep a zero or negative parent scale from dividing by zero or
            // flipping the sign here.
            transform.localScale = new Vector3(
                size / Mathf.Max(1e-5f, Mathf.Abs(parentScale.x)),
                size / Mathf.Max(1e-5f, Mathf.Abs(parentScale.y)),
                size / Mathf.Max(1e-5f, Mathf.Abs(parentScale.z)));
        }
    }
}
