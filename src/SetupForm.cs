/*
 * Builds the window that finds the game folder, patches files in its english subfolder from an
 * embedded payload, and can undo the patch. AutoFind or the browse dialog fills the path box and
 * calls Check. The two action buttons go through Run, which validates the folder, refuses while
 * game processes are running, and moves the work to a background thread that reports back only
 * through UI. Install keeps each verified original under _pelvolor_backup, and Remove restores
 * from that folder and then deletes it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal class SetupForm : Form
{
    private TextBox path;
    private RichTextBox log;
    private ProgressBar bar;
    private Button bInstall, bRemove;

    // ألوان الكواد الكحلي والذهبي
    static readonly Color Navy  = Color.FromArgb(11, 20, 38);
    static readonly Color Panel2 = Color.FromArgb(18, 30, 56);
    static readonly Color Gold  = Color.FromArgb(222, 178, 84);
    static readonly Color Gold2 = Color.FromArgb(160, 118, 40);
    static readonly Color Txt   = Color.FromArgb(225, 230, 240);
    static readonly Color Red   = Color.FromArgb(150, 40, 40);

    public SetupForm()
    {
        Text = "تعريب Resident Evil 2 - lanrorio V1";
        ClientSize = new Size(760, 560);
        BackColor = Navy;
        ForeColor = Txt;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = new Font("Segoe UI", 10);
        // Res throws when no embedded resource matches, so a missing icon or logo just leaves the
        // default.
        try { Icon = new Icon(Res("app.ico")); } catch {}

        // === الهيدر ===
        var header = new Panel { Dock = DockStyle.Top, Height = 190, BackColor = Navy };
        // Draws a 3-pixel gold gradient rule at y 186, just inside the 190-pixel header, as its
        // bottom border.
        header.Paint += (s, e) =>
        {
            using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 186, Width, 3), Gold2, Gold, 0f))
                e.Graphics.FillRectangle(b, 0, 186, Width, 3);
        };
        var logo = new PictureBox
        {
            Size = new Size(150, 154), Location = new Point(18, 18),
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent
        };
        try { logo.Image = Image.FromStream(Res("logo.png")); } catch {}
        var title = new Label
        {
            Text = "تعريب Resident Evil 2", Font = new Font("Segoe UI", 24, FontStyle.Bold),
            ForeColor = Gold, AutoSize = true, Location = new Point(190, 34), BackColor = Color.Transparent
        };
        var sub = new Label
        {
            Text = "1998  •  رسائل الفحص والأغراض والأسئلة", Font = new Font("Segoe UI", 12),
            ForeColor = Txt, AutoSize = true, Location = new Point(192, 88), BackColor = Color.Transparent
        };
        var cred = new Label
        {
            Text = "تعريب: lanrorio  —  الإصدار V1", Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            ForeColor = Gold, AutoSize = true, Location = new Point(192, 124), BackColor = Color.Transparent
        };
        header.Controls.AddRange(new Control[] { logo, title, sub, cred });

        // === المسار + الأزرار ===
        var lblPath = new Label { Text = "مجلد اللعبة:", AutoSize = true, Location = new Point(20, 208), ForeColor = Gold };
        // Left-to-right reading is forced here so file paths display correctly inside the
        // otherwise right-to-left form.
        path = new TextBox
        {
            Location = new Point(20, 234), Width = 480, BackColor = Panel2, ForeColor = Txt,
            BorderStyle = BorderStyle.FixedSingle, RightToLeft = RightToLeft.No
        };
        var bBrowse = Btn("استعراض...", Panel2, Txt, new Point(512, 231), 110);
        var bAuto   = Btn("بحث تلقائي", Panel2, Txt, new Point(630, 231), 110);
        bInstall = Btn("ثبّت التعريب", Gold, Navy, new Point(20, 280), 350);
        bInstall.Height = 50; bInstall.Font = new Font("Segoe UI", 14, FontStyle.Bold);
        bRemove = Btn("إزالة التعريب", Red, Color.White, new Point(390, 280), 350);
        bRemove.Height = 50; bRemove.Font = new Font("Segoe UI", 14, FontStyle.Bold);
        bar = new ProgressBar { Location = new Point(20, 342), Width = 720, Height = 10, Style = ProgressBarStyle.Continuous };
        log = new RichTextBox
        {
            Location = new Point(20, 362), Size = new Size(720, 180), BackColor = Panel2,
            ForeColor = Txt, BorderStyle = BorderStyle.None, ReadOnly = true, Font = new Font("Segoe UI", 10)
        };

        Controls.AddRange(new Control[] { header, lblPath, path, bBrowse, bAuto, bInstall, bRemove, bar, log });

        bBrowse.Click += (s, e) =>
        {
            // The picked folder is checked at once, so the log shows whether it holds the game and
            // whether the patch is present.
            using (var d = new FolderBrowserDialog { Description = "اختر مجلد اللعبة (الذي يحتوي مجلد english)" })
                if (d.ShowDialog(this) == DialogResult.OK) { path.Text = d.SelectedPath; Check(); }
        };
        bAuto.Click += (s, e) => AutoFind();
        bInstall.Click += (s, e) => Run(true);
        bRemove.Click += (s, e) => Run(false);
        // Searching on Shown lets the window appear before the search runs.
        Shown += (s, e) => { Log("مرحباً بك في مثبت تعريب lanrorio.", Gold); AutoFind(); };
    }

    private Button Btn(string t, Color bg, Color fg, Point p, int w)
    {
        var b = new Button { Text = t, BackColor = bg, ForeColor = fg, FlatStyle = FlatStyle.Flat, Location = p, Width = w, Height = 30, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = Gold2;
        return b;
    }

    /// <summary>
    /// Matches embedded resources by name suffix, so callers need not know the full manifest name;
    /// First throws InvalidOperationException when no name ends with n.
    /// </summary>
    static Stream Res(string n)
    {
        var a = System.Reflection.Assembly.GetExecutingAssembly();
        return a.GetManifestResourceStream(System.Linq.Enumerable.First(a.GetManifestResourceNames(), x => x.EndsWith(n)));
    }

    /// <summary>
    /// Moves the caret to the end before setting SelectionColor so that only the appended line
    /// takes the colour, then scrolls it into view; this must run on the UI thread, which is why
    /// the worker calls it through UI.
    /// </summary>
    void Log(string s, Color? c = null)
    {
        log.SelectionStart = log.TextLength;
        log.SelectionColor = c ?? Txt;
        log.AppendText(s + "\n");
        log.ScrollToCaret();
    }

    // The polite part: read Steam's own registry and libraryfolders.vdf
    // instead of only guessing at a few hard-coded folders.
    void AutoFind()
    {
        // Candidate roots come from three sources in turn: the registry, each found install's
        // libraryfolders.vdf, then guesses on fixed drives; duplicates are removed only at the
        // end.
        var roots = new System.Collections.Generic.List<string>();

        string[] keys = { @"HKEY_CURRENT_USER\Software\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam" };
        foreach (var k in keys)
        {
            foreach (var v in new[] { "SteamPath", "InstallPath" })
            {
                try
                {
                    var val = Microsoft.Win32.Registry.GetValue(k, v, null) as string;
                    // Registry values may use forward slashes, so they are normalised; a missing
                    // key gives null and is skipped, and any access error is swallowed.
                    if (val != null) roots.Add(val.Replace('/', '\\'));
                }
                catch { }
            }
        }

        // every Steam install also lists its *other* library folders here
        foreach (var r in roots.ToArray())
        {
            // The loop runs over a snapshot because it appends to roots, which would break an
            // enumerator over the live list.
            try
            {
                var vdf = Path.Combine(r, @"steamapps\libraryfolders.vdf");
                if (File.Exists(vdf))
                {
                    // The file stores backslashes doubled, so each captured path has every pair
                    // collapsed to one before it is added.
                    foreach (System.Text.RegularExpressions.Match m in
                        System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        roots.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                }
            }
            catch { }
        }

        // The brute part: a short list of common spots across every drive,
        // for the people who never bothered with Steam or moved it somewhere.
        foreach (var d in DriveInfo.GetDrives())
        {
            // Only fixed drives that report ready are probed.
            if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
            roots.Add(Path.Combine(d.RootDirectory.FullName, @"SteamLibrary"));
            roots.Add(Path.Combine(d.RootDirectory.FullName, @"Program Files (x86)\Steam"));
            roots.Add(Path.Combine(d.RootDirectory.FullName, "Games"));
        }

        // Each distinct root is tried both as a Steam library and as the direct parent of
        // GameFolder; the first folder containing Marker wins, and the path box gets the game
        // folder itself, not its english subfolder.
        foreach (var r in System.Linq.Enumerable.Distinct(roots, StringComparer.OrdinalIgnoreCase))
            foreach (var c in new[] { Path.Combine(r, @"steamapps\common\4249110_Biohazard2"), Path.Combine(r, GameFolder) })
                if (File.Exists(Path.Combine(c, Marker)))
                {
                    path.Text = c; Log("تم العثور على اللعبة: " + c, Color.LightGreen); Check(); return;
                }
        Log("لم أجد اللعبة تلقائياً. اضغط \"استعراض\" واختر مجلدها.", Color.Orange);
    }
    const string GameFolder = "4249110_Biohazard2";
    /// <summary>
    /// Marker is relative to the game folder, which is why AutoFind sets the path to the folder
    /// above english.
    /// </summary>
    const string Marker = @"english\LeonU.exe";

    /// <summary>
    /// Accepts either the english folder itself, with LeonU.exe directly inside, or its parent, and
    /// returns the english folder in both cases; an empty path yields just english, relative to the
    /// working directory.
    /// </summary>
    string English()
    {
        string p = path.Text.Trim();
        return File.Exists(Path.Combine(p, "LeonU.exe")) ? p : Path.Combine(p, "english");
    }

    /// <summary>
    /// A folder counts as the game only when both the executable and the Pl0\Rdu directory exist
    /// under the english folder.
    /// </summary>
    bool Valid()
    {
        return File.Exists(Path.Combine(English(), "LeonU.exe"))
            && Directory.Exists(Path.Combine(English(), @"Pl0\Rdu"));
    }

    void Check()
    {
        if (!Valid()) { Log("هذا المجلد لا يحتوي على اللعبة.", Color.Orange); return; }
        // The installed state is inferred solely from the backup folder, which Install creates
        // when it changes a file and Remove deletes.
        bool installed = Directory.Exists(Path.Combine(English(), "_pelvolor_backup"));
        Log(installed ? "الحالة: التعريب مثبت." : "الحالة: التعريب غير مثبت.");
    }

    void Run(bool install)
    {
        if (!Valid()) { Log("اختر مجلد اللعبة أولاً.", Color.Orange); return; }
        // Any running game or launcher process stops the run before anything is touched.
        if (Process.GetProcessesByName("LeonU").Length > 0 || Process.GetProcessesByName("ClaireU").Length > 0 || Process.GetProcessesByName("4249110_Launcher").Length > 0)
        { Log("أغلق اللعبة أولاً ثم أعد المحاولة.", Color.Orange); return; }
        bInstall.Enabled = bRemove.Enabled = false;
        bar.Value = 0;
        // The folder is resolved here on the UI thread because the worker must not read the
        // TextBox.
        string eng = English();
        new System.Threading.Thread(() =>
        {
            try { if (install) Install(eng); else Remove(eng); }
            catch (Exception ex) { UI(() => Log("خطأ: " + ex.Message + "\nلم يتضرر شيء، أعد المحاولة.", Color.Salmon)); }
            // Runs after success and failure alike, so the buttons are re-enabled either way.
            UI(() => bInstall.Enabled = bRemove.Enabled = true);
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// BeginInvoke queues the action on the form's UI thread without waiting, so the worker never
    /// blocks on the window.
    /// </summary>
    void UI(Action a) { BeginInvoke(a); }

    /// <summary>
    /// Standard reflected CRC-32, computed bit by bit with the initial value all ones and a final
    /// inversion; Install compares it with the checksum stored for each file in the payload.
    /// </summary>
    internal static uint Crc(byte[] d)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte b in d) { c ^= b; for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320 : c >> 1; }
        return ~c;
    }

    void Install(string eng)
    {
        string backup = Path.Combine(eng, "_pelvolor_backup");

        byte[] packed; using (var s = Res("payload.lzms")) using (var m = new MemoryStream()) { s.CopyTo(m); packed = m.ToArray(); }
        // The payload is one compressed blob; after Unpack it holds an int record count followed
        // by one record per file.
        var r = new BinaryReader(new MemoryStream(Lzms.Unpack(packed)));
        int n = r.ReadInt32();
        int done = 0, skipped = 0;
        UI(() => Log("جارٍ تثبيت التعريب..."));

        for (int k = 0; k < n; k++)
        {
            // Each record holds a ushort name length, a UTF-8 path relative to the english folder,
            // the original length, the new length, the original CRC, a chunk count, then chunks of
            // int offset, int length and bytes.
            string rel = System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
            int olen = r.ReadInt32(), nlen = r.ReadInt32();
            uint ocrc = r.ReadUInt32();
            int chunks = r.ReadInt32();
            var delta = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, byte[]>>();
            for (int i = 0; i < chunks; i++) { int off = r.ReadInt32(), len = r.ReadInt32(); delta.Add(new System.Collections.Generic.KeyValuePair<int, byte[]>(off, r.ReadBytes(len))); }

            string target = Path.Combine(eng, rel);
            string bk = Path.Combine(backup, rel);
            // A missing target is created only when its record declares original length 0;
            // otherwise the install lacks a file the patch expects, and the record is skipped.
            if (!File.Exists(target))
            {
                // this file did not exist at all before the translation; only ever new
                if (olen != 0) { skipped++; continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // New files are built from the chunks alone, so any byte that no chunk covers
                // stays zero.
                var whole = new byte[nlen];
                foreach (var d in delta) Buffer.BlockCopy(d.Value, 0, whole, d.Key, d.Value.Length);
                File.WriteAllBytes(target, whole);
                Directory.CreateDirectory(Path.GetDirectoryName(bk));
                // An empty marker with a .__new suffix tells Remove to delete this file rather
                // than restore it.
                File.WriteAllBytes(bk + ".__new", new byte[0]);
                done++;
                continue;
            }

            // the original bytes (the backup when one exists) are the base
            byte[] baseBytes = File.Exists(bk) ? File.ReadAllBytes(bk) : File.ReadAllBytes(target);
            // On a reinstall the base is the backup, so this check passes again and the original
            // is re-patched instead of the already patched file.
            if (baseBytes.Length != olen || Crc(baseBytes) != ocrc)
            {
                skipped++;     // a game update moved this file on; overwriting would be guesswork
                continue;
            }
            // The backup is written only when none exists, so later runs never overwrite it with
            // patched bytes.
            if (!File.Exists(bk)) { Directory.CreateDirectory(Path.GetDirectoryName(bk)); File.WriteAllBytes(bk, baseBytes); }

            var outb = new byte[nlen];
            // For example, olen 100 and nlen 120 copy all 100 original bytes and leave 20 zeros
            // for the chunks to fill; with nlen 80 the original is cut to 80 bytes before
            // patching.
            Buffer.BlockCopy(baseBytes, 0, outb, 0, Math.Min(olen, nlen));     // the original bytes, then patch each run
            foreach (var d in delta) Buffer.BlockCopy(d.Value, 0, outb, d.Key, d.Value.Length);
            File.WriteAllBytes(target, outb);
            done++;
            // pct is a fresh local on each pass, so the queued closure sees this record's value;
            // record 3 of 8 gives 4 * 100 / 8 = 50.
            int pct = (k + 1) * 100 / n;
            UI(() => bar.Value = pct);
        }
        UI(() => { bar.Value = 100; Log($"تم تعريب {done} ملف" + (skipped > 0 ? $" (تخطيت {skipped} ملف لا يطابق إصدار اللعبة)" : "") + ".", Color.LightGreen); Log("تعريب: lanrorio V1", Gold); });
    }

    void Remove(string eng)
    {
        string backup = Path.Combine(eng, "_pelvolor_backup");
        // Without the backup folder there is nothing to restore, so nothing is changed.
        if (!Directory.Exists(backup)) { UI(() => Log("التعريب غير مثبت.", Color.Orange)); return; }
        int n = 0;
        foreach (var f in Directory.GetFiles(backup, "*", SearchOption.AllDirectories))
        {
            // Paths under the backup mirror paths under the english folder, so stripping the
            // backup prefix gives the target.
            string rel = f.Substring(backup.Length).TrimStart('\\', Path.DirectorySeparatorChar);
            if (rel.EndsWith(".__new"))
            {
                // a file that did not exist before the translation is removed, not 'restored'
                string added = Path.Combine(eng, rel.Substring(0, rel.Length - 6));
                if (File.Exists(added)) File.Delete(added);
                n++;
            }
            else
            {
                // Overwrites the patched file with the saved original.
                File.Copy(f, Path.Combine(eng, rel), true);
                n++;
            }
        }
        // Deleting the backup last makes Check report the game as unpatched and lets a later
        // Install start afresh.
        Directory.Delete(backup, true);
        UI(() => { bar.Value = 100; Log($"تمت إزالة التعريب (استُعيد {n} ملف). اللعبة عادت كما كانت.", Color.LightGreen); });
    }
}
