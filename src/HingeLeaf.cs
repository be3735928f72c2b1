using UnityEngine;

namespace TelneRex
{
    // Swings a pivot child of the gate leaf to match its synced door state,
    // whichever side someone left it on: angle = state * openDegrees.
    public class HingeLeaf : MonoBehaviour
    {
        public Transform m_pivot;          // gets the swing; rotation about local Y
        /// <summary>
        /// At most one open side is applied: state 1 gives +90, state -1 gives -90 and state 0
        /// gives 0. Larger states are clamped to ±1.
        /// </summary>
        public float m_openDegrees = 90f;  // |angle| when the leaf is open
        public float m_speed = 200f;       // degrees per second toward the target

        private ZNetView m_nview;
        private float m_angle;             // current swing, signed the same way as state

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (m_pivot == null) return;
            int state = 0;
            // Without a valid network view the state is 0, so the leaf swings shut.
            if (m_nview != null && m_nview.IsValid()) state = m_nview.GetZDO().GetInt("state", 0);
            float target = Mathf.Clamp(state, -1, 1) * m_openDegrees;
            // Once the target is reached, the rotation is no longer written each frame.
            if (Mathf.Approximately(m_angle, target)) return;
            // At 200 degrees per second, opening 90 degrees takes 0.45 s. Flipping from one side
            // to the other (180 degrees) takes 0.9 s.
            m_angle = Mathf.MoveTowards(m_angle, target, m_speed * Time.deltaTime);
            m_pivot.localRotation = Quaternion.AngleAxis(m_angle, Vector3.up);
        }
    }
}
