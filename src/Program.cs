/*
 * Draws a labeled 50-pixel grid over the client area of the foreground window, but only while that
 * window is the main window of a process in a set received over standard input. A background
 * thread reads one JSON command per line ("set", "status" or "stop") and passes each to the UI
 * thread with BeginInvoke. There GridForm applies the command, and Reply writes a JSON answer that
 * echoes the request id. GridForm repositions itself on foreground and location WinEvents and on a
 * 100 ms timer. It shuts down on "stop", at end of input, or when the given parent process exits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class TalnenexGridHelper
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Reply runs on both the reader thread and the UI thread, so this lock keeps their JSON lines
    /// from interleaving.
    /// </summary>
    private static readonly object OutputLock = new object();

    [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr window, out RECT rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr window, ref POINT point);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr SetWinEventHook(uint first, uint last, IntPtr module, WinEventProc callback, uint pid, uint thread, uint flags);
    [DllImport("user32.dll")] private static extern bool UnhookWinEvent(IntPtr hook);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    private delegate void WinEventProc(IntPtr hook, uint eventType, IntPtr window, int objectId, int childId, uint thread, uint time);

    /// <summary>
    /// Writes "id" and "ok" into the caller's dictionary, overwriting any keys of those names, and
    /// emits it as one line.
    /// </summary>
    private static void Reply(object id, bool ok, Dictionary<string, object> result)
    {
        result["id"] = id;
        result["ok"] = ok;
        lock (OutputLock)
        {
            Console.WriteLine(Json.Serialize(result));
            Console.Out.Flush();
        }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        Console.InputEncoding = System.Text.Encoding.UTF8;
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        // Per-monitor awareness keeps client rectangles and screen coordinates in physical pixels.
        // If that entry point throws, the older system-wide call is tried, and any failure there
        // is ignored.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { try { SetProcessDPIAware(); } catch { } }

        int parentPid = 0;
        // parentPid stays 0 unless exactly "--parent N" is given with a parsable N. A value of 0
        // disables parent watching.
        if (args.Length == 2 && args[0] == "--parent") int.TryParse(args[1], out parentPid);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The form is built before the reader starts because its constructor forces handle
        // creation, and BeginInvoke needs that handle.
        var form = new GridForm(parentPid);
        var reader = new Thread(delegate ()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Over-long lines are dropped without any reply.
                if (line.Length > 65536) continue;
                object id = null;
                try
                {
                    var payload = Json.DeserializeObject(line) as Dictionary<string, object>;
                    if (payload == null) continue;
                    // A missing id stays null and is echoed back as null.
                    payload.TryGetValue("id", out id);
                    string command = payload.ContainsKey("command") ? Convert.ToString(payload["command"]) : "";
                    form.BeginInvoke(new Action(delegate ()
                    {
                        try
                        {
                            // Accepts the array as either ArrayList or object[]. A null or
                            // non-array "pids" value throws, which produces an ok=false reply.
                            if (command == "set") form.SetPids(payload.ContainsKey("pids") ? payload["pids"] as ArrayList ?? new ArrayList((object[])payload["pids"]) : new ArrayList());
                            else if (command != "status" && command != "stop") throw new InvalidOperationException("Invalid grid command.");
                            // The status reply is written before Shutdown, so a "stop" caller
                            // still receives the final state.
                            Reply(id, true, form.Status());
                            if (command == "stop") form.Shutdown();
                        }
                        catch { Reply(id, false, new Dictionary<string, object>()); }
                    }));
                    // After queueing "stop", the reader thread stops reading.
                    if (command == "stop") return;
                }
                catch { Reply(id, false, new Dictionary<string, object>()); }
            }
            // When input closes, the form shuts down. The try covers a form that is already
            // disposed.
            try { form.BeginInvoke(new Action(form.Shutdown)); } catch { }
        }) { IsBackground = true };
        reader.Start();
        // Runs the loop with no main form, because the form is shown and hidden manually.
        // Application.ExitThread in GridForm ends the loop.
        Application.Run();
    }

    private sealed class GridForm : Form
    {
        /// <summary>
        /// Maps each pid to its process start time in UTC ticks, so a later process that reuses the
        /// pid does not match.
        /// </summary>
        private readonly Dictionary<int, long> targets = new Dictionary<int, long>();
        private readonly Process parent;
        private readonly WinEventProc eventCallback;
        private readonly IntPtr foregroundHook;
        private readonly IntPtr locationHook;
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private readonly Font labelFont = new Font(FontFamily.GenericMonospace, 11f, FontStyle.Bold, GraphicsUnit.Pixel);
        /// <summary>
        /// Holds 0 whenever the grid is hidden.
        /// </summary>
        private int visiblePid;
        private bool ending;

        public GridForm(int parentPid)
        {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Magenta;
            TransparencyKey = Color.Magenta;
            Text = "TalneNex Alignment Grid";
            // Starts off-screen at 1x1 until the first matching window is found.
            Bounds = new Rectangle(-32000, -32000, 1, 1);
            DoubleBuffered = true;
            SetStyle(ControlStyles.Selectable, false);
            // If the parent cannot be opened, ending is set, so the first timer tick exits.
            if (parentPid > 0) { try { parent = Process.GetProcessById(parentPid); } catch { ending = true; } }
            var unused = Handle;
            // The delegate is kept in a field so it is not collected while the native hooks still
            // call it.
            eventCallback = delegate (IntPtr hook, uint kind, IntPtr window, int objectId, int childId, uint thread, uint time)
            {
                if (window == Handle) return;
                // A foreground change always triggers an update. A location change triggers one
                // only when the moved window is the current foreground root.
                if (kind == 0x0003 || window == GetAncestor(GetForegroundWindow(), 2)) ScheduleUpdate();
            };
            // With pid 0, thread 0 and flags 0, the hooks watch every process out of context.
            // Callbacks arrive through this thread's message loop.
            foregroundHook = SetWinEventHook(0x0003, 0x0003, IntPtr.Zero, eventCallback, 0, 0, 0);
            locationHook = SetWinEventHook(0x800B, 0x800B, IntPtr.Zero, eventCallback, 0, 0, 0);
            timer.Interval = 100;
            timer.Tick += delegate { UpdateGuide(); };
            timer.Start();
        }

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // Adds no-activate, layered, tool-window and mouse-transparent extended styles, so
                // the overlay never takes focus or clicks.
                p.ExStyle |= 0x08000000 | 0x00080000 | 0x00000080 | 0x00000020;
                return p;
            }
        }

        protected override void WndProc(ref Message message)
        {
            // Hit tests report transparent, so clicks fall through to the window underneath.
            if (message.Msg == 0x0084) { message.Result = new IntPtr(-1); return; }
            // Clicking does not activate the overlay.
            if (message.Msg == 0x0021) { message.Result = new IntPtr(3); return; }
            base.WndProc(ref message);
        }

        private void ScheduleUpdate()
        {
            if (ending || IsDisposed) return;
            // BeginInvoke throws InvalidOperationException when the handle is gone. In that case
            // the update is skipped.
            try { BeginInvoke(new Action(UpdateGuide)); } catch (InvalidOperationException) { }
        }

        public void SetPids(ArrayList pids)
        {
            var next = new Dictionary<int, long>();
            foreach (object item in pids)
            {
                int pid;
                // Skips non-numeric ids, ids of 0 or less, and duplicates. Once 512 ids are kept,
                // the rest are skipped.
                if (!int.TryParse(Convert.ToString(item), out pid) || pid <= 0 || next.ContainsKey(pid) || next.Count >= 512) continue;
                long existing;
                // A pid that was already tracked keeps its first recorded start time, so it keeps
                // matching only the same process instance.
                if (targets.TryGetValue(pid, out existing)) { next[pid] = existing; continue; }
                // Processes that cannot be opened or read are dropped from the set.
                try { using (Process process = Process.GetProcessById(pid)) next[pid] = process.StartTime.ToUniversalTime().Ticks; }
                catch { }
            }
            // The readonly field is refilled in place, so the new set replaces the old one whole.
            targets.Clear();
            foreach (KeyValuePair<int, long> pair in next) targets[pair.Key] = pair.Value;
            UpdateGuide();
        }

        public Dictionary<string, object> Status()
        {
            // "step" reports the same 50-pixel spacing that OnPaint uses.
            return new Dictionary<string, object> { { "applied", targets.Count }, { "visible", Visible }, { "visiblePid", visiblePid }, { "step", 50 }, { "overlayHandle", Handle.ToInt64() }, { "x", Left }, { "y", Top }, { "width", Width }, { "height", Height } };
        }

        private void HideGuide() { visiblePid = 0; if (Visible) Hide(); }

        private void UpdateGuide()
        {
            if (ending) { HideGuide(); Application.ExitThread(); return; }
            // If HasExited throws, it is treated the same as the parent having exited.
            if (parent != null) { try { if (parent.HasExited) { Shutdown(); return; } } catch { Shutdown(); return; } }
            IntPtr foreground = GetForegroundWindow();
            if (foreground == IntPtr.Zero) { HideGuide(); return; }
            IntPtr root = GetAncestor(foreground, 2);
            uint pid;
            GetWindowThreadProcessId(root, out pid);
            long startTicks;
            // The window is hidden unless its root belongs to a tracked pid and that root is
            // visible and not minimized.
            if (pid == 0 || !targets.TryGetValue((int)pid, out startTicks) || !IsWindowVisible(root) || IsIconic(root)) { HideGuide(); return; }
            try
            {
                // A changed start time means the pid now belongs to another process. The grid
                // appears only over the process's main window.
                using (Process process = Process.GetProcessById((int)pid)) { if (process.StartTime.ToUniversalTime().Ticks != startTicks || process.MainWindowHandle != root) { HideGuide(); return; } }
            }
            catch { HideGuide(); return; }
            RECT client;
            POINT origin = new POINT();
            // The client size must be between 1 and 32768 in each dimension.
            if (!GetClientRect(root, out client) || !ClientToScreen(root, ref origin) || client.Right < 1 || client.Bottom < 1 || client.Right > 32768 || client.Bottom > 32768) { HideGuide(); return; }
            visiblePid = (int)pid;
            // For example, client origin (100,200) with client right 800 and bottom 600 gives
            // bounds (100,200,800,600).
            Rectangle next = new Rectangle(origin.X, origin.Y, client.Right, client.Bottom);
            if (Bounds != next) { Bounds = next; Invalidate(); }
            // Places the overlay topmost and shows it without activating it, every tick, so other
            // topmost windows cannot cover it for long.
            SetWindowPos(Handle, new IntPtr(-1), next.X, next.Y, next.Width, next.Height, 0x0010 | 0x0040);
            if (!Visible) Show();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            using (Pen line = new Pen(Color.FromArgb(255, 218, 103)))
            using (SolidBrush backdrop = new SolidBrush(Color.FromArgb(20, 18, 28)))
            using (SolidBrush foreground = new SolidBrush(Color.FromArgb(255, 243, 184)))
            {
                // The magenta background is the transparency key, so only the lines and labels
                // show. For width 120, vertical lines fall at 0, 50 and 100.
                for (int x = 0; x < Width; x += 50) e.Graphics.DrawLine(line, x, 0, x, Height);
                for (int y = 0; y < Height; y += 50) e.Graphics.DrawLine(line, 0, y, Width, y);
                for (int x = 0; x < Width; x += 50) DrawLabel(e.Graphics, x.ToString(), x + 2, 2, backdrop, foreground);
                // Row labels start at 50 so they do not overlap the "0" column label at the
                // origin.
                for (int y = 50; y < Height; y += 50) DrawLabel(e.Graphics, y.ToString(), 2, y + 2, backdrop, foreground);
            }
            base.OnPaint(e);
        }

        private void DrawLabel(Graphics graphics, string text, int x, int y, Brush background, Brush foreground)
        {
            SizeF size = graphics.MeasureString(text, labelFont);
            // The backdrop is 3 pixels wider than the measured text, so the text offset by 1 has
            // margin on both sides.
            graphics.FillRectangle(background, x, y, size.Width + 3, size.Height);
            graphics.DrawString(text, labelFont, foreground, x + 1, y);
        }

        public void Shutdown()
        {
            // A repeated call only exits the message loop and does no second cleanup.
            if (ending) { Application.ExitThread(); return; }
            ending = true;
            HideGuide();
            timer.Stop();
            if (foregroundHook != IntPtr.Zero) UnhookWinEvent(foregroundHook);
            if (locationHook != IntPtr.Zero) UnhookWinEvent(locationHook);
            labelFont.Dispose();
            timer.Dispose();
            // The form is disposed only after the hooks and timer stop, so no callback reaches a
            // disposed form.
            Dispose();
            Application.ExitThread();
        }
    }
}
