using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Agilent.TMFramework.InstrumentIO.Tracing.Tests.ClassNameOrderer", "TraceMonitor.Tests")]

namespace Agilent.TMFramework.InstrumentIO.Tracing.Tests
{
    /// <summary>
    /// Runs the test classes one after another in the order of their names: the trace helper is one
    /// per process, and once a coordinator has ended no read of it returns an event again.
    /// </summary>
    public class ClassNameOrderer : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(collection => collection.DisplayName, StringComparer.Ordinal);
        }
    }
}
