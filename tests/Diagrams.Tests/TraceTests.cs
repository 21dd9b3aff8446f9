/*
 * Checks the library's trace helpers by attaching a recording listener to the process-wide
 * System.Diagnostics listener list, and checks that licence keys lose all whitespace. Both tests
 * change static state and restore it in finally blocks.
 */
using Northwoods.Go;
using Xunit;

namespace Diagrams.Tests;

// Trace logging and the licence key as the code has it.
public class TraceTests
{
    private sealed class Recorder : System.Diagnostics.TraceListener
    {
        public readonly List<string> Lines = new();
        public override void Write(string? message) { }
        /// <summary>
        /// Keeps only lines holding the test's marker, so trace output from other code is ignored.
        /// Debug messages arrive here, which is why they carry no type prefix.
        /// </summary>
        public override void WriteLine(string? message) { if (message != null && message.Contains("tlife")) Lines.Add(message); }
        public override void TraceEvent(System.Diagnostics.TraceEventCache? c, string source, System.Diagnostics.TraceEventType type, int id, string? message)
        {
            if (message != null && message.Contains("tlife")) Lines.Add(type + ": " + message);
        }
    }

    [Fact]
    public void DebugLogsOnlyInDebugModeAndErrorLogsThenThrows()
    {
        var rec = new Recorder();
        System.Diagnostics.Trace.Listeners.Add(rec);
        try
        {
            Trace.Debug("tlife hidden");
            Diagram.Debug = true;
            // The finally resets the static flag even if the call throws, so later tests don't run
            // in debug mode.
            try { Trace.Debug("tlife shown"); } finally { Diagram.Debug = false; }
            Trace.Info("tlife info");
            Trace.Warn("tlife warn");
            var ex = Assert.Throws<InvalidOperationException>(() => Trace.Error("tlife error"));
            Assert.Equal("tlife error", ex.Message);
            Assert.Equal(new[] { "tlife shown", "Information: tlife info", "Warning: tlife warn", "Error: tlife error" }, rec.Lines);
        }
        finally
        {
            System.Diagnostics.Trace.Listeners.Remove(rec);
        }
    }

    [Fact]
    public void LicenseKeysLoseTheirWhitespace()
    {
        var old = Diagram.LicenseKey;
        try
        {
            Diagram.LicenseKey = " ab\tcd\n ef ";
            Assert.Equal("abcdef", Diagram.LicenseKey);
        }
        finally
        {
            if (old != null) Diagram.LicenseKey = old;
        }
        // Carriage returns and newlines are stripped as well: " x y\r\nz " becomes "xyz".
        Assert.Equal("xyz", Diagram.LicenseKeyForDLL(" x y\r\nz "));
    }
}
