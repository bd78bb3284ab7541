/*
 * Holds a camera's position, direction, up vector, clip planes and horizontal field of view, and
 * builds view and projection matrices from them. CreateProj picks one of three projections
 * depending on whether portrait is allowed and whether the device is in portrait.
 * CreateProjNoPortrait always builds a landscape projection.
 */
using System;
using ProcyonPlatform.Math;
using DallaLio.Utility;
using RenmeFen.Graphics;


namespace DallaLio.Link
{
	public class Camera
	{
		public bool AllowPortrait { get; set; }
		public bool IsPortrait { get { return AllowPortrait && ProcyonContext.Portrait; } }
		public Vector3 Position { get; set; }
		public Vector3 Up { get; set; }
		public Vector3 Dir { get; set; }
		public Vector3 Right
		{
			// Up × Dir, normalized; CalculatedUp crosses back to give an up vector exactly
			// perpendicular to Dir.
			get { return Vector3.Normalize(Vector3.Cross(Up, Dir)); }
		}
		public float ZNear { get; set; }
		public float ZFar { get; set; }
		public float HorizontalFov { get; set; }

		public Matrix CreateView()
		{
			return Matrix.LookDir(Position, Dir, Up);
		}

		public Vector3 CalculatedUp()
		{
			return Vector3.Normalize(Vector3.Cross(Dir, Right));
		}

		public Matrix CreateProj(int screenWidth, int screenHeight)
		{
			float aspect = (float)screenWidth / (float)screenHeight;
			if (IsPortrait)
			{
				// Portrait allowed: a landscape-shaped projection is built and rotated about Z by
				// about a quarter turn (1.5708 rad).
				return Matrix.Perspective(HorizontalFov * aspect, 1 / aspect, ZNear, ZFar) * Matrix.CreateRotationZ(1.5708f);
			}
			if (ProcyonContext.Portrait)
			{
				// In portrait but not allowed: the 0.6 factor narrows the field of view.
				return Matrix.Perspective(HorizontalFov / aspect * 0.6f, aspect, ZNear, ZFar);
			}
			return Matrix.Perspective(HorizontalFov / aspect, aspect, ZNear, ZFar);
		}

		public Matrix CreateProjNoPortrait(int screenWidth, int screenHeight)
		{
			int temp;
			// Swaps the sides so the aspect is never below 1: 720x1280 is treated as 1280x720,
			// giving an aspect of about 1.78.
			if (screenHeight > screenWidth)
			{
				temp = screenHeight;
				screenHeight = screenWidth;
				screenWidth = temp;
			}
			float aspect = (float)screenWidth / (float)screenHeight;
			return Matrix.Perspective(HorizontalFov / aspect, aspect, ZNear, ZFar);
		}
	}
}
