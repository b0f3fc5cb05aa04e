/*
 * Checks the gate the plugin puts on Unity diagnostics. Identical repeats under one context print
 * once and plain logs pass. Config can turn throttling off, and a repeat after the interval prints
 * with a suppressed count. RepeatedLogGate lets through keys it cannot track, as well as the first
 * call after time goes backwards.
 */
using System;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace DawnLandingCompatibility.Tests {
public class LogFloodTests {
    public LogFloodTests() {
        Host.Take();
    }

    [Fact]
    public void IdenticalRepeatsAreSuppressedWhileOtherDiagnosticsPass() {
        var first = new UnityEngine.Object { name = "First" };
        var second = new UnityEngine.Object { name = "Second" };
        for (int i = 0; i < 3; i++) {
            Debug.LogError("Flood", first);
            Debug.LogError("Flood", second);
            Debug.LogError(42, first);
            Debug.Log("Info", first);
            Debug.LogError(new Version(1, 0), first);
            Debug.LogException(new InvalidOperationException("Broken"), first);
        }
        try {
            throw new InvalidOperationException("Broken");
        } catch (Exception exception) {
            Debug.LogException(exception, first);
        }
        string output = Host.Take();
        // Out of three rounds, the same message under another context is counted apart and the int
        // error collapses to one line. Plain logs and the Version error print every time, and the
        // four exceptions give two lines.
        foreach ((string line, int count) in new[] {
            ("Flood (First)", 1), ("Flood (Second)", 1), ("42 (First)", 1), ("Info (First)", 3),
            ("1.0 (First)", 3), ("Broken (First)", 2)
        }) {
            Assert.Equal(count, Host.Count(output, line));
        }
    }

    [Fact]
    public void ThrottlingOffLetsEveryRepeatThrough() {
        // The key already exists, so Bind returns the plugin's own entry and this switches the
        // live setting; it is restored before the assertion.
        ConfigEntry<bool> throttle = Host.Config.Bind("Performance", "ThrottleRepeatedUnityDiagnostics", true, "");
        throttle.Value = false;
        for (int i = 0; i < 2; i++) {
            Debug.LogError("Unthrottled");
            Debug.LogException(new InvalidOperationException("Unthrottled"));
        }
        throttle.Value = true;
        Assert.Equal(4, Host.Count(Host.Take(), "Unthrottled"));
    }

    [Fact]
    public void AfterTheIntervalTheNextRepeatPassesWithTheSuppressedCount() {
        ConfigEntry<int> interval = Host.Config.Bind("Performance", "DiagnosticIntervalSeconds", 10, "");
        interval.Value = 0; // clamped to one second
        for (int i = 0; i < 3; i++) {
            Debug.LogError("Periodic");
        }
        Thread.Sleep(1100);
        Debug.LogError("Periodic");
        interval.Value = 10;
        string output = Host.Take();
        // The first call and the one after the wait print; the two in between are counted by the
        // summary line.
        Assert.Equal(2, Host.Count(output, "Periodic"));
        Assert.InRange(output.IndexOf("Log-flood protection suppressed 2 identical Unity diagnostics;"),
            output.IndexOf("Periodic"), output.LastIndexOf("Periodic"));
    }

    [Fact]
    public void GatePassesKeysItCannotTrackAndTheFirstAfterTheClockGoesBack() {
        var gate = new RepeatedLogGate(1);
        for (int i = 0; i < 2; i++) {
            // An empty key and a 16385-character key pass every time and take no slot, since
            // tracked still gets the only one.
            Assert.True(gate.Allow("", 0, 10, out _));
            Assert.True(gate.Allow(new string('x', 16385), 0, 10, out _));
        }
        Assert.True(gate.Allow("tracked", 10, 10, out _));
        // The one slot is held by tracked, so this key is never recorded and its repeat passes
        // too.
        Assert.True(gate.Allow("beyond capacity", 10, 10, out _));
        Assert.True(gate.Allow("beyond capacity", 10, 10, out _));
        Assert.False(gate.Allow("tracked", 15, 10, out _));
        // Time 5 is earlier than the last call at 15, so the call passes and reports the one
        // blocked call.
        Assert.True(gate.Allow("tracked", 5, 10, out int suppressed));
        Assert.Equal(1, suppressed);
    }
}
} // namespace DawnLandingCompatibility.Tests
