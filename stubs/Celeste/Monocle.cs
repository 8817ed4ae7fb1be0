/*
 * Stand-in for Monocle, the engine under Celeste: scenes that hold entities, sprites and wigglers,
 * as far as the mod uses them.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public class Scene
    {
        public List<Entity> Entities { get; } = new();

        public void Add(Entity entity)
        {
            Entities.Add(entity);
            entity.Scene = this;
        }
    }

    public class Entity
    {
        public Vector2 Position;
        public Scene Scene;

        public float X
        {
            get => Position.X;
            set => Position.X = value;
        }

        public float Y
        {
            get => Position.Y;
            set => Position.Y = value;
        }
    }

    public class Sprite
    {
        public string LastAnimationID;

        public void Play(string id) => LastAnimationID = id;
    }

    /// <summary>
    /// Nothing is drawn here, so a wiggle has nothing to animate.
    /// </summary>
    public class Wiggler
    {
        public void Start()
        {
        }
    }
}
