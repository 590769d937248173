/*
 * Opens the Live View viewer from a Revit command, finds texture files for it, and keeps a
 * diagnostic log. The command checks that a project is active, calls LiveView.Open, and on failure
 * logs the exception and shows a dialog naming the log file. Texture lookup tries each fallback
 * name in turn: first as an absolute path, then beside the project file, then by file name in an
 * index of the shared material library folders. That index is built lazily on first use under a
 * lock and then cached for the life of the process. Logging serialises writes through one lock and
 * rotates the file past a size limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RalreTec
{
    /// <summary>
    /// Resolves a texture string (which can be a "a.jpg|b.jpg" fallback list) to the
    /// first file that actually exists — as an absolute path, next to the .rvt, or by
    /// file name anywhere inside the Autodesk material library folders.
    /// </summary>
    internal static class TexturePaths
    {
        // file-name -> full path, built once from the Autodesk library folders.
        private static Dictionary<string, string> index;
        /// <summary>
        /// Guards the lazy build of the index, so concurrent first callers do not scan the folders
        /// twice.
        /// </summary>
        private static readonly object lk = new object();

        /// <summary>
        /// Returns null when no candidate resolves; for example "a.jpg|\"b.jpg\"" tries a.jpg
        /// through all three lookups before trying b.jpg.
        /// </summary>
        public static string Resolve(string raw, string docPath)
        {
            foreach (var cand in raw.Split('|'))
            {
                // Quotes are stripped so that quoted paths from the fallback list compare as plain
                // paths.
                var c = cand.Trim().Trim('"');
                if (c.Length == 0) continue;

                // already a valid absolute path
                try { if (Path.IsPathRooted(c) && File.Exists(c)) return c; } catch { }

                // next to the .rvt
                try
                {
                    if (!string.IsNullOrEmpty(docPath))
                    {
                        // Relative candidates such as "tex\\wood.jpg" resolve against the folder
                        // holding the project file.
                        var next = Path.Combine(Path.GetDirectoryName(docPath), c);
                        if (File.Exists(next)) return next;
                    }
                }
                catch { }

                // anywhere in the known library folders, by file name
                string fn; try { fn = Path.GetFileName(c); } catch { continue; }
                if (Index().TryGetValue(fn, out var hit)) return hit;
            }
            return null;
        }

        private static Dictionary<string, string> Index()
        {
            lock (lk)
            {
                if (index != null) return index;
                // Case-insensitive keys let "Wood.JPG" match an indexed "wood.jpg".
                index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                var roots = new List<string>();
                // The 32-bit and native common folders are added in that order, which gives their
                // files priority when names collide.
                foreach (var f in new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                })
                {
                    if (!string.IsNullOrEmpty(f)) roots.Add(Path.Combine(f, "Autodesk Shared", "Materials"));
                }

                // per-user DLA paths from Revit.ini (can point anywhere)
                try
                {
                    var ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit");
                    if (Directory.Exists(ini))
                        foreach (var f in Directory.GetFiles(ini, "Revit.ini", SearchOption.AllDirectories))
                            foreach (var line in File.ReadAllLines(f))
                                if (line.StartsWith("AdditionalRenderAppearancePaths", StringComparison.OrdinalIgnoreCase))
                                    foreach (var p in line.Substring(line.IndexOf('=') + 1).Split('|'))
                                        if (p.Trim().Length > 0) roots.Add(Environment.ExpandEnvironmentVariables(p.Trim()));
                }
                catch { }

                // Duplicate roots are skipped, ignoring case, so the same tree is never enumerated
                // twice.
                foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // The try is per root, so an unreadable folder drops only that root and the
                    // scan continues.
                    try
                    {
                        if (!Directory.Exists(root)) continue;
                        foreach (var full in Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
                        {
                            var ext = Path.GetExtension(full).ToLowerInvariant();
                            // Only common raster image extensions are indexed; other material
                            // files are skipped.
                            if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".bmp"
                                && ext != ".tif" && ext != ".tiff") continue;
                            var name = Path.GetFileName(full);
                            // The first path found for a name is kept, so earlier roots win over
                            // later ones.
                            if (!index.ContainsKey(name)) index[name] = full;
                        }
                    }
                    catch { }
                }
                return index;
            }
        }
    }

    /// <summary>
    /// Append-only diagnostic log for Live View (LOCALAPPDATA\RALRETEC\logs\liveview.log).
    /// Every write is wrapped in a try/catch, so logging never throws.
    /// </summary>
    public static class LiveLog
    {
        public static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALRETEC", "logs");

        public static string FilePath => Path.Combine(Dir, "liveview.log");

        private static readonly object gate = new object();
        /// <summary>
        /// Set to 1 by the first HookProcess call; read and written only through Interlocked.
        /// </summary>
        private static int firstHooked;

        public static void Info(string msg) => Write("INFO ", msg);

        /// <summary>
        /// A null exception is logged as "(null)" rather than throwing.
        /// </summary>
        public static void Error(string where, Exception ex) =>
            Write("ERROR", where + ": " + (ex == null ? "(null)" : ex.ToString()));

        private static void Write(string level, string msg)
        {
            try
            {
                lock (gate)
                {
                    // Recreated on each write so logging still works if the folder was removed.
                    Directory.CreateDirectory(Dir);
                    var path = FilePath;
                    try
                    {
                        var fi = new FileInfo(path);
                        // Past 2 MiB (2,097,152 bytes) the log moves to liveview.log.old,
                        // overwriting any earlier copy, so at most one old generation is kept.
                        if (fi.Exists && fi.Length > 2 * 1024 * 1024)
                        {
                            File.Copy(path, path + ".old", true);
                            File.Delete(path);
                        }
                    }
                    catch { /* rotation is best-effort */ }

                    // Each line carries a millisecond timestamp, the level and the managed thread
                    // id, which helps order entries from the UI and worker threads.
                    File.AppendAllText(path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                        " [" + level + "] [t" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] " +
                        msg + Environment.NewLine);
                }
            }
            catch { /* never throw from logging */ }
        }

        /// <summary>Registers, once, a process-wide handler that logs unhandled exceptions
        /// coming from our code or the WebView2 stack.</summary>
        public static void HookProcess()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and registers
            // the handler; later calls return immediately.
            if (Interlocked.Exchange(ref firstHooked, 1) == 1)
                return;

            try
            {
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    var ex = e.ExceptionObject as Exception;
                    // Only record exceptions that come from our code / the WebView2 stack.
                    if (ex is not null && IsOurs(ex))
                        Error("Unhandled (terminating=" + e.IsTerminating + ")", ex);
                };
            }
            catch { }
        }

        private static bool IsOurs(Exception ex)
        {
            // ToString includes the stack trace and inner exceptions, so a match anywhere in them
            // counts, ignoring case.
            var s = ex.ToString();
            return s.IndexOf("RalreTec", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("WebView2", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// External Revit command that opens Live View.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class OpenLiveViewCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            var uiDoc = data.Application.ActiveUIDocument;
            // Family documents are refused as well as no open document; both return Cancelled
            // after the prompt.
            if (uiDoc == null || uiDoc.Document.IsFamilyDocument)
            {
                TaskDialog.Show("RALRETEC Live View", "Open a Revit project first.");
                return Result.Cancelled;
            }

            try
            {
                LiveView.Open(data.Application);
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the dialog shows only its message and
                // the log path.
                LiveLog.Error("Open Live View", ex);
                TaskDialog.Show("RALRETEC Live View",
                    "Live View could not start:\n" + ex.Message +
                    "\n\nIt needs the Microsoft Edge WebView2 Runtime (included with Windows 11)." +
                    "\nDetails: " + LiveLog.FilePath);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}
