/*
 * Disposable source of typed characters, delivered one at a time through the KeyPress event.
 */
using System;

namespace DallaLio.Link
{
	public interface ITextInputHandler : IDisposable
	{
		event Action<char> KeyPress;
	}
}
