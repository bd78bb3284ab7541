namespace DallaLio.Utility
{
    using ProcyonPlatform.Math;

    /// <summary>
    /// Represents a node in the 2D line collision tree, the flat counterpart of CollisionTreeNode.
    /// </summary>
    public class LineTreeNode
    {
        /// <summary>
        /// Left child, which may be null.
        /// </summary>
        public LineTreeNode Left
        {
            get;
            set;
        }

        /// <summary>
        /// Right child, which may be null.
        /// </summary>
        public LineTreeNode Right
        {
            get;
            set;
        }

        /// <summary>
        /// Null only at the root.
        /// </summary>
        public LineTreeNode Parent
        {
            get;
            set;
        }

        /// <summary>
        /// Center of the box that surrounds the given node.
        /// </summary>
        public Vector2 BoxCenter;

        /// <summary>
        /// Half size of the box that surrounds the given node.
        /// </summary>
        public Vector2 BoxExtent;

        /// <summary>
        /// Line segments of this node, two vertices per segment.
        /// </summary>
        public Vector2[] Vertices
        {
            get;
            set;
        }
    }
}
