/*
 * Field-only data classes with no behavior of their own: snap points with a position and facing,
 * boxes holding center, size and rotation in two coordinate forms, render parts naming a model and
 * material role, and leaves grouping parts, a hinge, an open angle and boxes.
 */
namespace TelneRex
{
    internal class MetaSnap
    {
        public string name;
        public float[] position_blender_z_up;
        public float facing_degrees;
    }
    internal class MetaBox
    {
        public string name;
        public float[] center, size;
        public float rotation_z_degrees;
        public float[] rotation_quaternion_blender_wxyz;
        public float[] center_unity_xyz, size_unity_xyz, rotation_unity_xyzw;
    }
    internal class MetaPart
    {
        public string model;
        public string material_role;
    }
    internal class MetaLeaf
    {
        public string name;
        public MetaPart[] render_parts;
        public float[] hinge_blender_z_up;
        public float open_degrees;
        public MetaBox[] boxes;
    }
}
