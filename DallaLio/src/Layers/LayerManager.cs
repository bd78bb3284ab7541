/*
 * Keeps the active layers as a doubly linked stack from head (bottom) to end (top), plus one
 * AlwaysTopmost layer held outside the list. Push and Pop call Start and End on the layer they add
 * or remove. Tick walks from the top down until a layer blocks updates, and Draw starts at the
 * highest layer that blocks display and draws upward. AlwaysTopmost is ticked before the stack and
 * drawn after it.
 */
using System;
using DallaLio.Link;

namespace DallaLio.Layers
{
	public static class LayerManager
	{
		static Layer head = null;
		static Layer end = null;
		static Layer alwaysTopmost;
		public static Layer AlwaysTopmost
		{
			get
			{
				return alwaysTopmost;
			}
			set
			{
				// Assigning ends the old layer and starts the new one, even when the same layer is
				// assigned again.
				if (alwaysTopmost != null)
				{
					alwaysTopmost.End();
				}
				alwaysTopmost = value;
				if (alwaysTopmost != null)
				{
					alwaysTopmost.Start();
				}
			}
		}
		/// <summary>
		/// which is a zero-based index among layers of type T, counted from the bottom; null if
		/// there are not that many.
		/// </summary>
		public static T GetEntry<T>(int which) where T : Layer
		{
			int counter = 0;
			for (Layer l = head; l != null; l = l.Next)
			{
				if (l is T)
				{
					if (counter == which)
					{
						return (T)l;
					}
					counter++;
				}
			}
			return null;
		}
		public static bool Contains(Type t)
		{
			for (Layer l = head; l != null; l = l.Next)
			{
				if (t.IsAssignableFrom(l.GetType()))
				{
					return true;
				}
			}
			return false;
		}
		public static Layer Top()
		{
			return end;
		}
		public static void Push(Layer layer)
		{
			if (head == null)
			{
				layer.Next = null;
				layer.Prev = null;
				head = layer;
				end = layer;
			}
			else
			{
				layer.Prev = end;
				layer.Next = null;
				end.Next = layer;
				end = layer;
			}
			layer.Start();
		}
		public static void Pop()
		{
			// Requires a non-empty stack, since end is dereferenced at once.
			Layer popped = end;

			if (end.Prev == null)
			{
				end = null;
				head = null;
			}
			else
			{
				end.Prev.Next = null;
				end = end.Prev;
			}
			popped.Prev = null;
			popped.End();
		}
		public static void Tick(float dt)
		{
			Layer l = end;
			if (AlwaysTopmost != null)
			{
				AlwaysTopmost.Tick(dt);
			}
			while (l != null)
			{
				// Read before Tick because a layer that pops itself has its Prev cleared, and the
				// walk must still reach the layer below.
				Layer below = l.Prev;
				l.Tick(dt);
				if (l.BlockInput)
				{
					// Runs after this layer's own Tick, so only layers lower in the stack tick
					// after the lock.
					ProcyonContext.ControlManager.Lock();
				}
				if (l.BlockUpdate)
				{
					break;
				}
				else
				{
					l = below;
				}
			}
		}
		public static void Draw(IRenderer renderer, bool isRenderTarget)
		{
			Layer l = end;
			while (l != null)
			{
				if (l.BlockDisplay)
				{
					break;
				}
				l = l.Prev;
			}
			// No layer blocks display, so drawing starts from the bottom.
			if (l == null)
			{
				l = head;
			}
			while (l != null)
			{
				if (l.Visible)
				{
					if (l.NeedsBackbuffer)
					{
						// A layer that needs the backbuffer makes drawing go back to the default
						// target when the frame is being drawn into a render target.
						if (isRenderTarget) renderer.ResetRenderTarget();
					}
					l.Draw();
				}
				l = l.Next;
			}
			if (AlwaysTopmost != null)
			{
				AlwaysTopmost.Draw();
			}
		}


	}
}
