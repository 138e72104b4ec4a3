/*
 * Drives SetupForm through its private fields and methods by reflection, against a fresh game tree
 * that the steam.sh script builds for each test. The constructor shows the form and pumps messages
 * until startup logging is done, and Dispose removes the tree. Click and Pump run the form's
 * message loop on the test thread until a button is enabled again, then read the newest log line.
 * Expected file contents come from the game and translation copies in the stubs folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// One window at a time: each test's form is shown and pumped on the test's own thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SetupFormTests : IDisposable
{
    /// <summary>
    /// Walks up from the test output folder until a directory contains stubs; if none does up to
    /// the root, the walk throws instead of returning.
    /// </summary>
    static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);
    const string Welcome = "مرحباً بك في مثبت تعريب lanrorio.", NotGame = "هذا المجلد لا يحتوي على اللعبة.";
    const string NotInstalled = "الحالة: التعريب غير مثبت.", Installed = "الحالة: التعريب مثبت.";
    const string SteamKey = @"HKEY_CURRENT_USER\Software\Valve\Steam";

    readonly SetupForm form = new SetupForm();
    // A stand-in Steam from stubs/steam.sh; the game copy lies in its second library.
    readonly string steam = Sh("steam.sh"), game;

    public SetupFormTests()
    {
        game = Path.Combine(steam, "Library", "steamapps", "common", "4249110_Biohazard2");
        form.Show();
        // Tests read the log at once, so startup output must be in place before any test body
        // runs.
        Pump(() => Lines().Length > 1);
    }

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets and deletes its own tree.
    /// </summary>
    public void Dispose() { form.Dispose(); Directory.Delete(steam, true); }

    static string FindStubs(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/', '\\')));

    static string Sh(string script)
    {
        using (var p = Process.Start(new ProcessStartInfo("sh", Path.Combine(Stubs, script)) { RedirectStandardOutput = true, UseShellExecute = false }))
            return p.StandardOutput.ReadToEnd().Trim();
    }

    static void Pump(Func<bool> until)
    {
        // Loops until the condition holds or 30 seconds pass, sleeping 10 ms between passes; a
        // timeout throws nothing, so the assertions that follow report it. The last DoEvents
        // handles messages posted after the condition turned true.
        for (var end = DateTime.Now.AddSeconds(30); !until() && DateTime.Now < end; System.Threading.Thread.Sleep(10)) Application.DoEvents();
        Application.DoEvents();
    }

    /// <summary>
    /// A renamed private member makes GetField or GetMethod return null and the call fail with a
    /// NullReferenceException.
    /// </summary>
    T Field<T>(string name) => (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    void Call(string method) => typeof(SetupForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
    /// <summary>
    /// Blank lines are dropped, so Lines()[0] and Last() count text lines only.
    /// </summary>
    string[] Lines() => Field<RichTextBox>("log").Lines.Where(l => l != "").ToArray();
    void Choose(string folder) => Field<TextBox>("path").Text = folder;

    /// <summary>Clicks Install or Remove and waits until the worker gives the buttons back.</summary>
    string Click(string button)
    {
        var b = Field<Button>(button);
        b.PerformClick();
        Pump(() => b.Enabled);
        return Lines().Last();
    }

    string Game(string rel) => Path.Combine(game, "english", rel);
    static byte[] Stub(string folder, string rel) => File.ReadAllBytes(Path.Combine(Stubs, folder, "english", rel));
    /// <summary>
    /// Files are replaced by the translation; Added exists only in the translation, so Install
    /// creates it.
    /// </summary>
    static readonly string[] Files = { "Pl0/Rdu/ROOM1000.MSG", "Pl0/Rdu/ROOM1010.MSG" };
    const string Added = "Pl0/Rdu/FONT_AR.DAT";

    [Fact]
    public void StartLogsTheWelcomeLine()
    {
        Assert.Equal(Welcome, Lines()[0]);
    }

    [Fact]
    public void AutoSearchFindsTheGameThroughSteamOrLogsNotFound()
    {
        // HKEY_CURRENT_USER is written directly, so SteamPath points into the tree and the key
        // tree is deleted afterwards even when an assertion fails.
        Registry.SetValue(SteamKey, "SteamPath", Path.Combine(steam, "Steam"));
        try
        {
            Call("AutoFind");
            var text = Field<TextBox>("path").Text;
            Assert.True(File.Exists(Path.Combine(text, "english", "LeonU.exe")), text);
            Assert.StartsWith(Path.Combine(steam, "Library"), text);
            Assert.Equal(new[] { "تم العثور على اللعبة: " + text, NotInstalled }, Lines().Skip(Lines().Length - 2));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve\Steam", false); }
        // With the key gone, AutoFind must log the not-found line.
        Call("AutoFind");
        Assert.Equal("لم أجد اللعبة تلقائياً. اضغط \"استعراض\" واختر مجلدها.", Lines().Last());
    }

    [Fact]
    public void BrowseChecksTheChosenFolder()
    {
        // OK is clicked in the folder dialog once it is open; its folder holds no game.
        var timer = new Timer { Interval = 500 };
        // Browse opens its dialog modally, so PerformClick below blocks; this timer fires on the
        // same thread inside the dialog's loop, finds the other open Form, picks the first child
        // of the first tree node and clicks OK.
        timer.Tick += (s, e) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
            if (dialog == null) return;
            timer.Stop();
            var tree = Descendants(dialog).OfType<TreeView>().First();
            tree.SelectedNode = tree.Nodes[0].Nodes[0];
            Descendants(dialog).OfType<Button>().First(b => b.Text == "OK").PerformClick();
        };
        timer.Start();
        form.Controls.OfType<Button>().First(b => b.Text == "استعراض...").PerformClick();
        Assert.NotEqual("", Field<TextBox>("path").Text);
        Assert.Equal(NotGame, Lines().Last());
    }

    static System.Collections.Generic.IEnumerable<Control> Descendants(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));

    [Fact]
    public void CheckTellsNotAGameInstalledOrNot()
    {
        // An empty path and the tree's root are both rejected as not a game.
        foreach (var p in new[] { "", steam })
        {
            Choose(p); Call("Check");
            Assert.Equal(NotGame, Lines().Last());
        }
        // The english folder itself is accepted as well as the game folder.
        Choose(Path.Combine(game, "english")); Call("Check");
        Assert.Equal(NotInstalled, Lines().Last());
        // Only a _pelvolor_backup folder is added here, yet the status turns to installed, so that
        // folder alone marks an install.
        Directory.CreateDirectory(Game("_pelvolor_backup"));
        Choose(game); Call("Check");
        Assert.Equal(Installed, Lines().Last());
    }

    [Fact]
    public void InstallPatchesEachFileAndKeepsBackups()
    {
        Choose(game);
        Assert.Equal("تعريب: lanrorio V1", Click("bInstall"));
        // Three files: the two in Files plus Added.
        Assert.Contains("تم تعريب 3 ملف.", Lines());
        foreach (var f in Files.Concat(new[] { Added })) Assert.Equal(Stub("translation", f), File.ReadAllBytes(Game(f)));
        foreach (var f in Files) Assert.Equal(Stub("game", f), File.ReadAllBytes(Game("_pelvolor_backup/" + f)));
        // Added had no original, so its backup is an empty file with .__new appended; the Remove
        // test expects Added deleted afterwards.
        Assert.Empty(File.ReadAllBytes(Game("_pelvolor_backup/" + Added + ".__new")));
        Assert.Equal(100, Field<ProgressBar>("bar").Value);
    }

    [Fact]
    public void InstallSkipsAFileOfAnotherGameVersion()
    {
        // Appending makes this file differ from the version the translation expects; it must then
        // stay as it is and get no backup, while the other file is still patched.
        File.AppendAllText(Game(Files[1]), "v2");
        var other = File.ReadAllBytes(Game(Files[1]));
        Choose(game);
        Click("bInstall");
        Assert.Contains("تم تعريب 2 ملف (تخطيت 1 ملف لا يطابق إصدار اللعبة).", Lines());
        Assert.Equal(other, File.ReadAllBytes(Game(Files[1])));
        Assert.False(File.Exists(Game("_pelvolor_backup/" + Files[1])));
        Assert.Equal(Stub("translation", Files[0]), File.ReadAllBytes(Game(Files[0])));
    }

    [Fact]
    public void InstallRefusesNoGameFolderOrARunningGame()
    {
        Choose("");
        Assert.Equal("اختر مجلد اللعبة أولاً.", Click("bInstall"));
        Choose(game);
        var leon = Path.Combine(steam, "LeonU");
        // A copy of sleep named LeonU runs for 30 seconds while Install is clicked; the test
        // expects a refusal, no backup folder and the original file. Kill in finally stops it even
        // when the assertion fails.
        File.Copy("/bin/sleep", leon);
        using (var p = Process.Start(leon, "30"))
            try { Assert.Equal("أغلق اللعبة أولاً ثم أعد المحاولة.", Click("bInstall")); }
            finally { p.Kill(); }
        Assert.False(Directory.Exists(Game("_pelvolor_backup")));
        Assert.Equal(Stub("game", Files[0]), File.ReadAllBytes(Game(Files[0])));
    }

    [Fact]
    public void RemoveRestoresTheOriginals()
    {
        Choose(game);
        Click("bInstall");
        // Three files restored matches the three Install touched; the second Remove finds nothing
        // installed.
        Assert.Equal("تمت إزالة التعريب (استُعيد 3 ملف). اللعبة عادت كما كانت.", Click("bRemove"));
        foreach (var f in Files) Assert.Equal(Stub("game", f), File.ReadAllBytes(Game(f)));
        Assert.False(File.Exists(Game(Added)));
        Assert.False(Directory.Exists(Game("_pelvolor_backup")));
        Assert.Equal("التعريب غير مثبت.", Click("bRemove"));
    }
}
