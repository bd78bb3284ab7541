/*
 * Marks a class as a content reader and carries optional reader flags and extra types. A null
 * additionalTypes argument is replaced by an empty array, and the flags constructor chains to the
 * types-only one so it gets the same handling.
 */
using System;

namespace DallaLio.Assets
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ContentReaderAttribute : Attribute
	{
		public ContentReaderFlags ReaderFlags;
		public Type[] AdditionalTypes;

		public ContentReaderAttribute(params Type[] additionalTypes)
		{
			if (additionalTypes == null)
			{
				AdditionalTypes = new Type[] { };
			}
			else
			{
				AdditionalTypes = additionalTypes;
			}
		}

		public ContentReaderAttribute(ContentReaderFlags flags, params Type[] additionalTypes)
			: this(additionalTypes)
		{
			ReaderFlags = flags;
		}
	}
}
