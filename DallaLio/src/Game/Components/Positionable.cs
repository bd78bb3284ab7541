using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// Where the owner is and which way it faces. Movement components write Position, Forward and
    /// Roll; a transform component (StandardTransform, PositionTranslation) builds Transform from
    /// them each tick, and renderables and collisions follow Transform.
    /// </summary>
    public class Positionable : Component
    {
        private Vector3 position;

        /// <summary>
        /// Setting the 2D position keeps the depth of Position3.
        /// </summary>
        public Vector2 Position
        {
            get { return new Vector2(position.X, position.Y); }
            set
            {
                position.X = value.X;
                position.Y = value.Y;
            }
        }

        public Vector3 Position3
        {
            get { return position; }
            set { position = value; }
        }

        /// <summary>
        /// Models face -X, so the default (-1, 0) gives an unrotated transform.
        /// </summary>
        public Vector2 Forward { get; set; }

        public float Roll { get; set; }

        public Matrix Transform { get; set; }

        public override void Reset()
        {
            position = new Vector3();
            Forward = new Vector2(-1, 0);
            Roll = 0;
            Transform = Matrix.Identity;
        }

        public Positionable(ComponentEnemy e) : base(e)
        {
            Reset();
        }

        /// <summary>
        /// World position after every transform, parents included.
        /// </summary>
        public Vector3 GetFullPosition()
        {
            return Transform.Translation;
        }

        /// <summary>
        /// World angle of the nose (local -X), so spins and parent transforms count, e.g. pi for
        /// an unrotated enemy.
        /// </summary>
        public float GetFullAngle()
        {
            Vector3 nose = Vector3.TransformNormal(new Vector3(-1, 0, 0), Transform);
            return (float)System.Math.Atan2(nose.Y, nose.X);
        }
    }
}
