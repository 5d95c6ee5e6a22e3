using System;
using System.Collections.Generic;

namespace ObnoTec.Shared;

// Named per-creature resets, run at round points.
internal static class RoundReset
{
    /// <summary>
    /// Pairs a reset action with the name used to replace or report it.
    /// </summary>
    private readonly struct Entry
    {
        internal readonly string Name;

        internal readonly System.Action Reset;

        internal Entry(string name, System.Action reset)
        {
            Name = name;
            Reset = reset;
        }
    }

    // One slot per RoundPoint value, index-aligned.
    private const int PointCount = 5;

    private static readonly List<Entry>[] Entries = NewTable();

    // Reporting is delegated, so one faulted reset is reported where the caller looks.
    private static Action<string> _reportFailure;

    internal static void ReportFailuresTo(Action<string> report)
    {
        _reportFailure = report;
    }

    // Names are unique per point. Registering an existing name replaces that entry's action
    // and keeps its place in the order.
    internal static void Register(RoundPoint point, string name, System.Action reset)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("A round reset needs a name.", nameof(name));
        }

        if (reset == null)
        {
            throw new ArgumentNullException(nameof(reset));
        }

        var list = EntriesAt(point);
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i].Name == name)
            {
                list[i] = new Entry(name, reset);
                return;
            }
        }

        // New names append, so resets run in the order their names were first registered.
        list.Add(new Entry(name, reset));
    }

    // Both points, under one name.
    internal static void RegisterRoundAndSession(string name, System.Action reset)
    {
        Register(RoundPoint.PlayersRevived, name, reset);
        Register(RoundPoint.SessionStarted, name, reset);
    }

    internal static int Count(RoundPoint point) => EntriesAt(point).Count;

    // Isolated per entry: a faulting reset must not stop the resets that follow it.
    internal static int Raise(RoundPoint point)
    {
        var list = EntriesAt(point);
        var failures = 0;
        // Count is read on every pass, so a reset registered during Raise at the same point also
        // runs in that pass.
        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            try
            {
                entry.Reset();
            }
            catch (Exception error)
            {
                failures++;
                Report($"Round reset '{entry.Name}' failed at {point}; the other resets still ran: {error}");
            }
        }

        // The number of resets that threw; 0 means every reset completed.
        return failures;
    }

    internal static void ClearRegistrations()
    {
        for (var index = 0; index < Entries.Length; index++)
        {
            Entries[index].Clear();
        }

        // Also drops the reporter. Until ReportFailuresTo is called again, failures are counted
        // but not reported.
        _reportFailure = null;
    }

    private static List<Entry>[] NewTable()
    {
        var table = new List<Entry>[PointCount];
        for (var index = 0; index < table.Length; index++)
        {
            table[index] = new List<Entry>();
        }

        return table;
    }

    private static List<Entry> EntriesAt(RoundPoint point)
    {
        var index = (int)point;
        if (index < 0 || index >= PointCount)
        {
            throw new ArgumentOutOfRangeException(nameof(point), point, "Unknown round point.");
        }

        return Entries[index];
    }

    private static void Report(string message)
    {
        var report = _reportFailure;
        if (report == null)
        {
            return;
        }

        try
        {
            report(message);
        }
        catch (Exception)
        {
            // The reporter must not turn one failed reset into a thrown Raise.
        }
    }
}
