/*
 * Reads a 2D line tree from a binary asset: a "2D" header string followed by the root node in
 * pre-order. Each node holds a bounding box center and extent and its own vertex list. After that,
 * one boolean per child says whether a left subtree and then a right subtree follow. Children are
 * read recursively and linked back to their parent.
 */
using System.IO;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Assets.Readers
{
	[ContentReader()]
    class LineTreeNodeReader : IContentReader<LineTreeNode>
    {
        public LineTreeNode ReadNode(BinaryReader reader)
        {
            LineTreeNode node = new LineTreeNode();
            node.Parent = null;

            node.BoxCenter = reader.ReadVector2();
            node.BoxExtent = reader.ReadVector2();
            node.Vertices = new Vector2[reader.ReadInt32()];

            for (int i = 0; i < node.Vertices.Length; i++)
            {
                node.Vertices[i] = reader.ReadVector2();
            }

            if (reader.ReadBoolean())
            {
                node.Left = ReadNode(reader);
                node.Left.Parent = node;
            }

            if (reader.ReadBoolean())
            {
                node.Right = ReadNode(reader);
                node.Right.Parent = node;
            }

            return node;
        }

        public LineTreeNode Read(string filename, BinaryReader reader, ContentZone zone)
        {
            string header = reader.ReadString();
            if (header != "2D")
            {
                throw new InvalidDataException($"{filename} is being loaded as a LineTreeNode, is not a line tree node.");
            }

            return ReadNode(reader);
        }
    }
}
