namespace DallaLio.Utility
{
    using DallaLio.Math;
    using ProcyonPlatform.Math;

    /// <summary>
    /// Represents a node in the face collision tree.
    /// </summary>
    public class CollisionTreeNode
    {
        /// <summary>
        /// Left child, which may be null.
        /// </summary>
        public CollisionTreeNode Left
        { 
            get;
            set;
        }

        /// <summary>
        /// Right child, which may be null.
        /// </summary>
        public CollisionTreeNode Right
        {
            get;
            set;
        }

        /// <summary>
        /// Parent may not be null.
        /// </summary>
        public CollisionTreeNode Parent
        {
            get;
            set;
        }

        /// <summary>
        /// Center of the box that surrounds the given node.
        /// </summary>
        public Vector3 BoxCenter;

        /// <summary>
        /// Extent of the box that surrounds the given node.
        /// </summary>
        public Vector3 BoxExtent;

        /// <summary>
        /// Faces contained in this model subset.
        /// </summary>
        public int[] Indices
        {
            get;
            set;
        }

        /// <summary>
        /// Vertices of subset.
        /// </summary>
        public Vector3[] Vertices
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Normals of subset.
        /// </summary>
        public Vector3[] Normals
        {
            get;
            set;
        }

        /// <summary>
        /// Sphere that bounds this face.
        /// </summary>
        public Sphere Sphere;

        /// <summary>
        /// Height in tree.
        /// </summary>
        public int Depth;
    }
}
