/*
 * One vertex attribute's offset, type, method, usage and usage index, with sequential layout so
 * the field order is kept in memory.
 */
using System;
using System.Runtime.InteropServices;

namespace RenmeFen.Graphics
{
	[StructLayout(LayoutKind.Sequential)]
	public struct VertexElement
	{
		public int Offset;
		public DeclType Type;
		public DeclMethod Method;
		public DeclUsage Usage;
		public int UsageIndex;
		
		public VertexElement(int offset, DeclType type, DeclMethod method, DeclUsage usage, int usageIndex)
		{
			this.Offset = offset;
			this.Type = type;
			this.Method = method;
			this.Usage = usage;
			this.UsageIndex = usageIndex;
		}
	}
}
