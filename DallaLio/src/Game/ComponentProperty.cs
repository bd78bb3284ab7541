/*
 * Holds a typed value with a default that Reset restores. When the runtime type of SetValue's
 * argument is not exactly T, it converts through the System.Convert method named "To" plus T's
 * type name, so with T as float a double goes through Convert.ToSingle.
 */
using System;

namespace DallaLio.Game
{
	public class ComponentProperty<T> : IComponentProperty
	{
		private T defaultValue;
		public T Value;

		public ComponentProperty(T defaultValue)
		{
			this.defaultValue = defaultValue;
			this.Value = defaultValue;
		}

		public void Reset()
		{
			this.Value = defaultValue;
		}

		public void SetValue(object o)
		{
			Type type = typeof(T);
			object realObject = o;

			if (o.GetType() != type)
			{
				var convertMethod = typeof(Convert).GetMethod("To" + type.Name, new Type[] { typeof(object) });
				realObject = convertMethod.Invoke(null, new object[] { o });
			}

			if (realObject == null) return;
			this.Value = (T)realObject;
		}
	}
}
