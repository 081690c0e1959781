/*
 * Collects each callback as an operation name and its arguments, in arrival order and across
 * threads, for tests to take.
 */
using System;
using System.Collections.Concurrent;

namespace Kiosko.Tests
{
    // Stands where the window's page would be: records each callback.
    public class Recorder : Melsalio.Callback
    {
        public readonly BlockingCollection<Tuple<string, object[]>> Calls = new BlockingCollection<Tuple<string, object[]>>();

        public void Callback(string op, params object[] args)
        {
            Calls.Add(Tuple.Create(op, args));
        }

        public Tuple<string, object[]> Next()
        {
            Tuple<string, object[]> call;
            // Waits up to ten seconds, then returns null.
            return Calls.TryTake(out call, 10000) ? call : null;
        }
    }
}
