using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Overdrive.Tests
{
    public class Thrower : MonoBehaviour
    {
        private void Update() => throw new InvalidOperationException("boom");
    }

    public class EngineTests
    {
        private readonly ITestOutputHelper o;
        public EngineTests(ITestOutputHelper o) { this.o = o; }

        [Fact]
        public void Probe()
        {
            InGame.Boot();
            var traces = new List<string>();
            Application.LogCallback cb = (c, s, t) => { if (t == LogType.Exception) traces.Add(c + "\n" + s); };
            Application.logMessageReceived += cb;
            var go = new GameObject("T", typeof(Thrower));
            InGame.Frames(30);
            Application.logMessageReceived -= cb;
            o.WriteLine(traces.Count + " " + string.Join("\n----\n", traces));
            o.WriteLine("wrapped " + ExceptionFirewall.WrappedCount + " swallowed " + ExceptionFirewall.TotalSwallowed + " supp " + LogGuard.TotalSuppressed);
        }
    }
}
