/*
 * Exception type carrying only a message, passed to the base Exception.
 */
using System;

namespace RenmeFen.Graphics
{
	public class GraphicsCapsException : Exception
	{
		public GraphicsCapsException(string text)
			: base(text)
		{
		}
	}
}
