/*
 * Reads a 3D collision tree from a binary asset. The file holds a "3D" header string, a vertex
 * array, one normal per vertex, and then the root node in pre-order. Each node stores a bounding
 * sphere, a box and its own index list, and all nodes share the same vertex and normal arrays.
 * After a node's indices, one boolean per child says whether a left subtree and then a right
 * subtree follow.
 */
using System.IO;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Assets.Readers
{
	[ContentReader()]
    class CollisionTreeNodeReader : IContentReader<CollisionTreeNode>
    {
        public CollisionTreeNode ReadNode(BinaryReader reader, Vector3[] vertices, Vector3[] normals)
        {
            CollisionTreeNode node = new CollisionTreeNode();
            node.Vertices = vertices;
            node.Normals = normals;
            // The root keeps a null Parent; recursive calls overwrite it after each child returns.
            node.Parent = null;

            node.Sphere = new DallaLio.Math.Sphere(reader.ReadVector3(),
                              reader.ReadSingle());
            node.BoxCenter = reader.ReadVector3();
            node.BoxExtent = reader.ReadVector3();
            node.Indices = new int[reader.ReadInt32()];
            for (int i = 0; i < node.Indices.Length; i++)
            {
                node.Indices[i] = reader.ReadInt32();
            }

            // A false flag leaves that child null, which marks a leaf side.
            if (reader.ReadBoolean())
            {
                node.Left = ReadNode(reader, vertices, normals);
                node.Left.Parent = node;
            }

            if (reader.ReadBoolean())
            {
                node.Right = ReadNode(reader, vertices, normals);
                node.Right.Parent = node;
            }

            return node;
        }

        public CollisionTreeNode Read(string filename, BinaryReader input, ContentZone zone)
        {
            string header = input.ReadString();
            if (header != "3D")
            {
                throw new InvalidDataException($"{filename} is being loaded as a CollisionTreeNode, is not a collision tree node.");
            }

            Vector3[] vertices = new Vector3[input.ReadInt32()];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = input.ReadVector3();
            }

            // The normal count is taken from the vertex count rather than read, so the file must
            // hold exactly one normal per vertex.
            Vector3[] normals = new Vector3[vertices.Length];
            for (int i = 0; i < normals.Length; i++)
            {
                normals[i] = input.ReadVector3();
            }

            return ReadNode(input, vertices, normals);
        }
    }
}
