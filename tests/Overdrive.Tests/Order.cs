using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Overdrive.Tests.EngineFirst", "Overdrive.Tests")]

namespace Overdrive.Tests
{
    /// <summary>
    /// The firewall wraps a method once per process, so the engine tests, which watch it wrap, run before the
    /// in-process tests that make mod components throw.
    /// </summary>
    public class EngineFirst : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName.EndsWith(".EngineTests") ? 0 : 1);
    }
}
