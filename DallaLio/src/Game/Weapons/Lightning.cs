/*
 * Starts lightning only on the tick where Active turns from false to true, by comparing it with
 * the value saved on the previous tick.
 */
using System;
using System.Linq;
using ProcyonPlatform.Math;
using DallaLio.Assets;
using DallaLio.Layers;

namespace DallaLio.Game.Weapons
{
	public class Lightning
	{
		public bool Active { get; set; }
		public bool JustFired { get; set; }
		public const int MaxBolts = 9;

		LightningTester tester;
		Entities.Player owner;
		bool wasActive;
		public void Tick()
		{
			if (Active && !wasActive && tester != null)
			{
				tester.StartLightning(owner.Index);
			}
			// Saved after the check, so holding Active true fires once and not on every tick.
			wasActive = Active;
		}

		public Lightning(Entities.Player owner, LightningTester tester)
		{
			this.owner = owner;
			this.tester = tester;
		}
	}
}
