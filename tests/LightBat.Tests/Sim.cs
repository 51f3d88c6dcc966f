using System;
using Example;
using UnityEngine;
using Xunit;

// The host is process-wide (one scene, one NetworkManager, the plug-in's statics): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LightBat.Tests;

// Small drivers over the example's host.
internal static class Sim
{
    internal const string Nodes = "node 0 0 0\nnode 10 0 0\nnode -10 0 0\nnode 0 0 10\n";

    // Runs frames until done() holds or the seconds pass; returns done().
    internal static bool Until(Host h, Func<bool> done, float seconds)
    {
        float end = h.Time + seconds;
        while (!done() && h.Time < end)
        {
            h.Step();
        }
        return done();
    }

    internal static string State(Host h, string bat) => Host.StateName(h.Bat(bat));

    internal static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

    internal static UnityEngine.Light Bulb(Component c) => c.GetComponentInChildren<UnityEngine.Light>(true);

    internal static void NoErrors() => Assert.Empty(StandIn.Errors);
}
