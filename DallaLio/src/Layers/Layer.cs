/*
 * A screen layer whose virtual size and optional title-safe area are recomputed on every Tick.
 * Element adds and removes go through pooled request objects held in a queue. Tick applies them to
 * the update list, runs each request to change the draw list, returns each request to its static
 * pool, and then updates the elements. Draw does nothing until the first Tick. Layers chain
 * through Next and Prev.
 */
using DallaLio.Game;
using DallaLio.Utility;
using ProcyonPlatform.Math;
using System;
using System.Collections.Generic;
namespace DallaLio.Layers
{
	public class Layer
	{
		/// <summary>
		/// A queued request that appends its element to the owner's draw list when run. It is taken
		/// from the static push pool shared by all layers, and Tick returns it there.
		/// </summary>
		private class ElementPush : IThreadSyncItem, IPoolItem
		{
			public Element element;

			public Layer owner;

			public Pool<IThreadSyncItem> Owner
			{
				get
				{
					return Layer.elementPushPool;
				}
			}

			public void Run()
			{
				this.owner.drawElements.AddLast(this.element);
			}

			public int PoolIndex
			{
				get;
				set;
			}
		}

		private class ElementPop : IThreadSyncItem, IPoolItem
		{
			public Element element;

			public Layer owner;

			public Pool<IThreadSyncItem> Owner
			{
				get
				{
					return Layer.elementPopPool;
				}
			}

			public void Run()
			{
				this.owner.drawElements.Remove(this.element);
			}

			public int PoolIndex
			{
				get;
				set;
			}
		}

		[Flags]
		public enum LayerOptions
		{
			None = 0,
			TitleSafe = 1,
			LockHeight = 2
		}

		private Vector2 position;
		private Vector2 size;
		private Layer.LayerOptions options;
		private bool ticked;

		private LinkedList<Element> elements = new LinkedList<Element>();
		private LinkedList<Element> drawElements = new LinkedList<Element>();
		public bool Visible = true;

		/// <summary>
		/// Holds pending add and remove requests, drained in order at the next Tick. Calls made
		/// between ticks take effect together, in the order they were made.
		/// </summary>
		private Queue<IThreadSyncItem> ElementsForTick = new Queue<IThreadSyncItem>(50);

		private static Pool<IThreadSyncItem> elementPushPool = new Pool<IThreadSyncItem>(150, () => new Layer.ElementPush());
		private static Pool<IThreadSyncItem> elementPopPool = new Pool<IThreadSyncItem>(150, () => new Layer.ElementPop());

		public virtual bool NeedsBackbuffer
		{
			get
			{
				return true;
			}
		}

		public Layer Next
		{
			get;
			set;
		}

		public Layer Prev
		{
			get;
			set;
		}

		public bool BlockInput
		{
			get;
			set;
		}

		public bool BlockDisplay
		{
			get;
			set;
		}

		public bool BlockUpdate
		{
			get;
			set;
		}

		public float Width
		{
			get;
			private set;
		}

		public float Height
		{
			get;
			private set;
		}

		/// <summary>
		/// These values depend on size and position, which only Tick sets. With TitleSafe in
		/// landscape, size.X is 0.94375, so AdjustedWidth is 160 / 0.94375 ≈ 169.5 and
		/// AdjustedOriginX is 0.028125 × 169.5 ≈ 4.77.
		/// </summary>
		public float AdjustedWidth
		{
			get
			{
				return this.Width / this.size.X;
			}
		}

		public float AdjustedHeight
		{
			get
			{
				return this.Height / this.size.Y;
			}
		}

		public float AdjustedOriginX
		{
			get
			{
				return this.position.X * this.AdjustedWidth;
			}
		}

		public float AdjustedOriginY
		{
			get
			{
				return this.position.Y * this.AdjustedHeight;
			}
		}

		public Layer(Layer.LayerOptions options, bool blockInput, bool blockDisplay)
		{
			this.options = options;
			this.BlockDisplay = blockDisplay;
			this.BlockInput = blockInput;
			this.BlockUpdate = false;
		}

		public void Tick(float dt)
		{
			this.ticked = true;
			this.TickInternal(dt);
			// In portrait, LockHeight gives 90 wide by 160 high; otherwise the layer is 160 wide
			// and about 284.4 high. Landscape is always 160 by 90.
			if (ProcyonContext.Portrait)
			{
				if ((this.options & Layer.LayerOptions.LockHeight) != Layer.LayerOptions.None)
				{
					this.Height = 160f;
					this.Width = this.Height * 9f / 16f;
				}
				else
				{
					this.Width = 160f;
					this.Height = this.Width / 9f * 16f;
				}
			}
			else
			{
				this.Width = 160f;
				this.Height = 90f;
			}
			if ((this.options & Layer.LayerOptions.TitleSafe) != Layer.LayerOptions.None)
			{
				float margin = 0.05f;
				float marginScaleX = 1f;
				float marginScaleY = 1f;
				// The margin is scaled down on the longer axis so both margins are equal in layer
				// units. At 160 by 90, X uses 0.05 × 90/160 = 0.028125, which is 4.5 units per
				// side, matching 0.05 × 90 on Y.
				if (this.Width > this.Height)
				{
					marginScaleX = this.Height / this.Width;
				}
				else
				{
					marginScaleY = this.Width / this.Height;
				}
				this.position = new Vector2(margin * marginScaleX, margin * marginScaleY);
				this.size = new Vector2(1f - 2f * (margin * marginScaleX), 1f - 2f * (margin * marginScaleY));
			}
			else
			{
				this.position = default(Vector2);
				this.size = new Vector2(1f, 1f);
			}
			while (this.ElementsForTick.Count > 0)
			{
				IThreadSyncItem threadSyncItem = this.ElementsForTick.Dequeue();
				if (threadSyncItem is Layer.ElementPush)
				{
					Layer.ElementPush elementPush = threadSyncItem as Layer.ElementPush;
					// The update list skips an element that is already present and ignores removal
					// of one that is absent.
					if (!this.elements.Contains(elementPush.element))
					{
						this.elements.AddLast(elementPush.element);
					}
				}
				else
				{
					Layer.ElementPop elementPop = threadSyncItem as Layer.ElementPop;
					if (this.elements.Contains(elementPop.element))
					{
						this.elements.Remove(elementPop.element);
					}
				}
				threadSyncItem.Run();
				threadSyncItem.Owner.Return(threadSyncItem);
			}
			foreach (Element element in this.elements)
			{
				element.Update();
			}
		}

		protected virtual void TickInternal(float dt)
		{
		}

		public virtual void Start()
		{
		}

		public virtual void End()
		{
		}

		public void Draw()
		{
			// Nothing is drawn before the first Tick, because sizes and the draw list are only
			// filled there.
			if (!this.ticked)
			{
				return;
			}
			this.DrawInternal();
		}

		protected virtual void DrawInternal()
		{
			foreach (Element element in this.drawElements)
			{
				element.Draw();
			}
		}

		public void AddElement(Element e)
		{
			// The element is tied to this layer at once, but it is neither updated nor drawn until
			// the next Tick drains the queue.
			e.Layer = this;
			Layer.ElementPush elementPush = Layer.elementPushPool.Get() as Layer.ElementPush;
			elementPush.owner = this;
			elementPush.element = e;
			this.ElementsForTick.Enqueue(elementPush);
		}

		public void RemoveElement(Element e)
		{
			Layer.ElementPop elementPop = Layer.elementPopPool.Get() as Layer.ElementPop;
			elementPop.owner = this;
			elementPop.element = e;
			this.ElementsForTick.Enqueue(elementPop);
		}
	}
}
