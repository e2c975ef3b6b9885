using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

// The driver's debug state and the console are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Wait
{
    public static void Until(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition()) {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(20);
        }
    }
}

/// <summary>
/// The events seen, one line each, in the order they came.
/// </summary>
internal class Seen
{
    private readonly List<string> _lines = new List<string>();

    public void Add(string line)
    {
        lock (_lines) {
            _lines.Add(line);
        }
    }

    public bool Has(string line)
    {
        lock (_lines) {
            return _lines.Contains(line);
        }
    }

    public void WaitFor(string line)
    {
        Wait.Until(() => Has(line));
    }

    /// <summary>
    /// Forgets what was seen, runs the action and waits for the line.
    /// </summary>
    public void After(Action action, string line)
    {
        lock (_lines) {
            _lines.Clear();
        }
        action();
        WaitFor(line);
    }
}

internal sealed class ConsoleCapture : IDisposable
{
    private readonly TextWriter _original = Console.Out;
    private readonly StringWriter _text = new StringWriter();

    public ConsoleCapture()
    {
        Console.SetOut(TextWriter.Synchronized(_text));
    }

    public string Text
    {
        get { return _text.ToString(); }
    }

    public void Dispose()
    {
        Console.SetOut(_original);
    }
}
