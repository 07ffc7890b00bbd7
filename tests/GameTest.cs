using System;
using System.Linq;
using UnityEngine;
using Xunit;

// Engine state is global: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spacefight.Tests
{
    /// <summary>Every test starts from an empty engine and leaves one behind.</summary>
    public abstract class GameTest : IDisposable
    {
        protected GameTest() => Host.Reset();

        public void Dispose() => Host.Reset();

        /// <summary>The battle as the game's own start builds it, a few frames in; returns the player ship.</summary>
        protected static GameObject StartBattle()
        {
            Host.Start(typeof(Game.BattleFlow).Assembly);
            Host.Step(3);
            return GameObject.FindGameObjectWithTag("Player");
        }

        protected static void Tap(KeyCode key)
        {
            Host.KeyDown(key);
            Host.KeyUp(key);
            Host.Step(2);
        }

        /// <summary>Shield and hull the ship has lost.</summary>
        protected static float Lost(GameObject ship) =>
            ship.GetComponent<Core.Shield>().Max - ship.GetComponent<Core.Shield>().Current + ship.GetComponent<Core.Health>().Max - ship.GetComponent<Core.Health>().Current;

        protected static bool Drawn(string text) => Host.DrawnText.Any(t => t.Value.Contains(text));
    }
}
