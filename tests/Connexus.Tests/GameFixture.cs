using System;
using System.IO;
using Microsoft.Xna.Framework;
using Xunit;

namespace Connexus.Tests
{
    /// <summary>
    /// The real game, started once for every test that uses it: Initialize and LoadContent join
    /// Logic, Renderer and the managers as the program does. Needs a display (Xvfb).
    /// </summary>
    public class GameFixture : IDisposable
    {
        public TestGame Game;

        public GameFixture()
        {
            // Saved settings go to a folder of the test run's own, not the user's.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "connexus-tests-" + Environment.ProcessId));
            Game = new TestGame();
            Game.RunOneFrame();
        }

        public void Dispose()
        {
            Game.Dispose();
        }
    }

    public class TestGame : MainGame
    {
        public void Step(double elapsedSeconds)
        {
            Update(new GameTime(TimeSpan.FromSeconds(100), TimeSpan.FromSeconds(elapsedSeconds)));
        }

        public void Select(MenuItem item)
        {
            typeof(MainGame).GetMethod("HandleMenuSelection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(this, new object[] { item, new GameTime() });
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
