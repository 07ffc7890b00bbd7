using System;
using Xunit;

// Engine state is global: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spacefight.Tests
{
    /// <summary>Every test starts from an empty engine and leaves one behind.</summary>
    public abstract class GameTest : IDisposable
    {
        protected GameTest() => UnityEngine.Host.Reset();

        public void Dispose() => UnityEngine.Host.Reset();
    }
}
