/*
 * Each test starts the helper as a child process, writes request lines to its input and parses
 * each output line as a JSON reply. Every wait is bounded, so a hang fails an assertion instead of
 * stalling the run. Start records each process in a shared list, which Dispose uses to kill any
 * still running. Send flushes before Read, so a reply is only awaited once its request has
 * actually been sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

// Each test drives the built Program.exe as its parent does: under Mono, with the user32 stand-in
// from stubs/, one JSON object a line in and one JSON reply a line out.
public sealed class GridHelperTests : IDisposable
{
    /// <summary>
    /// Four directories up from the test assembly's directory; src and stubs are expected directly
    /// under it.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
    /// <summary>
    /// One bound, 20 seconds, serves both for waiting on a reply and for waiting on an exit.
    /// </summary>
    private const int WaitMilliseconds = 20000;
    private readonly List<Process> started = new List<Process>();

    private Process Start(params string[] args)
    {
        var info = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(Root, "src", "bin", "Debug", "net48", "Program.exe"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        // Makes the native loader look in stubs, so the helper's native calls resolve there.
        info.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
        Process helper = Process.Start(info);
        // Recorded before any assertion runs, so Dispose cleans it up even when a test fails
        // midway.
        started.Add(helper);
        return helper;
    }

    private static JsonElement Send(Process helper, string line)
    {
        helper.StandardInput.WriteLine(line);
        // Redirected input is buffered; without the flush the helper never sees the line and Read
        // times out.
        helper.StandardInput.Flush();
        return Read(helper);
    }

    private static JsonElement Read(Process helper)
    {
        // Reading asynchronously lets the Wait below put a time limit on a blocking line read.
        var line = helper.StandardOutput.ReadLineAsync();
        Assert.True(line.Wait(WaitMilliseconds), "no reply in time");
        // A null line means the helper closed its output without replying.
        Assert.NotNull(line.Result);
        // Mono writes a byte-order mark before the first reply.
        return JsonDocument.Parse(line.Result.TrimStart('\uFEFF')).RootElement;
    }

    private static void AssertEnds(Process helper)
    {
        Assert.True(helper.WaitForExit(WaitMilliseconds), "the helper still runs");
        Assert.Equal(0, helper.ExitCode);
    }

    public void Dispose()
    {
        foreach (Process process in started)
        {
            // Only processes still running are killed, and every handle is then released.
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
    }

    [Fact]
    public void SetKeepsEachLiveTargetOnce()
    {
        Process helper = Start();
        int own = Environment.ProcessId;
        // Of the six entries, the duplicate of this test's own id, the non-number, zero, the
        // negative value and the nonexistent id are expected to be dropped, which leaves 1
        // applied.
        JsonElement reply = Send(helper, "{\"id\":7,\"command\":\"set\",\"pids\":[" + own + "," + own + ",\"abc\",0,-5,999999999]}");
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(7, reply.GetProperty("id").GetInt32());
        Assert.Equal(1, reply.GetProperty("applied").GetInt32());
        // An empty list replaces the earlier set, leaving 0 applied.
        Assert.Equal(0, Send(helper, "{\"id\":8,\"command\":\"set\",\"pids\":[]}").GetProperty("applied").GetInt32());
    }

    [Fact]
    public void StatusReportsTheHiddenGrid()
    {
        JsonElement reply = Send(Start(), "{\"id\":\"s\",\"command\":\"status\"}");
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("s", reply.GetProperty("id").GetString());
        foreach (string field in new[] { "applied", "overlayHandle", "x", "y", "width", "height" }) Assert.Equal(JsonValueKind.Number, reply.GetProperty(field).ValueKind);
        Assert.Equal(50, reply.GetProperty("step").GetInt32());
        // No window is ever in the foreground here, so the grid stays hidden.
        Assert.False(reply.GetProperty("visible").GetBoolean());
        Assert.Equal(0, reply.GetProperty("visiblePid").GetInt32());
    }

    [Fact]
    public void StopRepliesThenEndsWithoutReadingMore()
    {
        Process helper = Start();
        // Both requests go out in one write, but only the stop is expected to be answered.
        JsonElement reply = Send(helper, "{\"id\":3,\"command\":\"stop\"}\n{\"id\":4,\"command\":\"status\"}");
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(3, reply.GetProperty("id").GetInt32());
        Assert.Equal(0, reply.GetProperty("applied").GetInt32());
        AssertEnds(helper);
        // Empty remaining output proves the status request after the stop was never handled.
        Assert.Equal("", helper.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void BadRequestsAreAnsweredWithOkFalse()
    {
        Process helper = Start();
        JsonElement reply = Send(helper, "{\"id\":1,\"command\":\"jump\"}");
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(1, reply.GetProperty("id").GetInt32());
        reply = Send(helper, "not json");
        Assert.False(reply.GetProperty("ok").GetBoolean());
        // Input that cannot be parsed has no id to echo, so null comes back.
        Assert.Equal(JsonValueKind.Null, reply.GetProperty("id").ValueKind);
        reply = Send(helper, "{\"id\":2,\"command\":\"set\",\"pids\":\"12\"}");
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(2, reply.GetProperty("id").GetInt32());
        // An oversized line gets no reply, so the next reply is the following command's.
        helper.StandardInput.WriteLine("{\"id\":3,\"command\":\"status\",\"pad\":\"" + new string('x', 65536) + "\"}");
        reply = Send(helper, "{\"id\":4,\"command\":\"status\"}");
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(4, reply.GetProperty("id").GetInt32());
    }

    [Fact]
    public void EndsWithItsInputOrItsParent()
    {
        Process helper = Start();
        // Closing the input gives the helper end of input, and it should then exit with code 0.
        helper.StandardInput.Close();
        AssertEnds(helper);

        // A process that lives about three seconds serves as the parent; the helper should answer
        // while it runs and exit once it ends.
        Process parent = Process.Start("sleep", "3");
        started.Add(parent);
        helper = Start("--parent", parent.Id.ToString());
        Assert.True(Send(helper, "{\"id\":1,\"command\":\"status\"}").GetProperty("ok").GetBoolean());
        AssertEnds(helper);

        // A parent id with no running process should make the helper exit at once, with no request
        // sent.
        AssertEnds(Start("--parent", "999999999"));
    }
}
