/*
 * Runs the editor's tests as a console program: Main finds every static non-public method whose
 * name starts with Test and invokes each on the STA main thread. It prints a FAIL line for each
 * failure and returns 1 if any test failed, otherwise 0. Tests drive a real MainForm through its
 * menus and controls. When arms timers that answer the modal dialogs a blocking click opens, and
 * Until pumps messages while slower work finishes. Seen, Timers and the open forms are shared
 * state that Main resets between tests, and the AI tests send their requests to the stub server
 * that UseStub starts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace SimplePad.Tests
{
    // Plain test program: each static method named Test* runs on the STA main thread, under Mono on a display.
    internal static class Tests
    {
        /// <summary>
        /// Unique per run through a new GUID. The folder comes into existence when Main creates the
        /// key file's folder beneath it, which TempFile relies on, and Main deletes it recursively
        /// at the end.
        /// </summary>
        private static readonly string Temp = Path.Combine(Path.GetTempPath(), "simplepad-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Timers armed by When during the current test; Main disposes them after each test so an
        /// unfired one cannot answer a dialog in the next test.
        /// </summary>
        private static readonly List<Timer> Timers = new();
        /// <summary>
        /// Titles of the dialogs that When answered in the current test, cleared before each test;
        /// tests check it to prove that a dialog appeared.
        /// </summary>
        private static readonly List<string> Seen = new();
        /// <summary>
        /// Tests write, blank or delete this file to switch AI Tools between its states, since Main
        /// points XDG_CONFIG_HOME at its folder.
        /// </summary>
        private static readonly string KeyPath = Path.Combine(Temp, "config", "SimplePad_openai.key");
        /// <summary>
        /// Request URL of the stub server once UseStub has started it; it stays null until then,
        /// which limits the server to one start per run.
        /// </summary>
        private static string? _stubUrl;

        [STAThread]
        private static int Main()
        {
            // Under Mono the application data folder, where the key file lives, is $XDG_CONFIG_HOME.
            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath));
            // Set before any form is created, so every MainForm in the run uses the temporary
            // folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetDirectoryName(KeyPath));
            // A dialog that no test answers is cancelled at the watchdog's next tick, so a broken job fails its test
            // instead of blocking the run.
            var unanswered = new List<string>();
            // Modal forms already seen on an earlier tick. A dialog is cancelled only on a later
            // tick that still finds it, so it gets between three and six seconds to be answered.
            var waiting = new HashSet<Form>();
            var watchdog = new Timer { Interval = 3000 };
            watchdog.Tick += (_, __) =>
            {
                // ToList takes a snapshot, since cancelling a dialog can change OpenForms while
                // the loop runs.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    // Add returns true for a form not yet seen, so the first sighting only records
                    // it.
                    if (waiting.Add(dialog)) continue;
                    unanswered.Add(dialog.Text);
                    // Setting DialogResult on a modal form ends its ShowDialog with Cancel, which
                    // unblocks the test call that opened it.
                    dialog.DialogResult = DialogResult.Cancel;
                }
            };
            watchdog.Start();
            int passed = 0, failed = 0;
            // A new test needs only a static non-public method whose name begins with Test and
            // that takes no parameters, since Invoke passes none.
            foreach (var test in typeof(Tests).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Where(m => m.Name.StartsWith("Test")))
            {
                Seen.Clear();
                unanswered.Clear();
                string? failure = null;
                // Invoke wraps whatever the test throws in a TargetInvocationException; the inner
                // message, such as one from Check or Equal, becomes the failure text.
                try { test.Invoke(null, null); }
                catch (TargetInvocationException ex) { failure = ex.InnerException?.Message; }
                // An unanswered dialog fails the test even when the test itself passed, giving for
                // example "unanswered dialog 'API Error'; " followed by the test's own message, if
                // any.
                if (unanswered.Count > 0) failure = $"unanswered dialog '{unanswered[0]}'; {failure}";
                if (failure == null) passed++;
                else
                {
                    failed++;
                    Console.WriteLine($"FAIL {test.Name}: {failure}");
                }
                foreach (var timer in Timers) timer.Dispose();
                Timers.Clear();
                // Disposing every open form, dialogs included, keeps windows from one test out of
                // the next test's OpenForms searches.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            }
            Directory.Delete(Temp, true);
            Console.WriteLine($"{passed} passed, {failed} failed");
            return failed == 0 ? 0 : 1;
        }

        // Helpers

        private static void Check(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Uses object.Equals, so colours are compared as ToArgb integers, where only the channel
        /// values count.
        /// </summary>
        private static void Equal<T>(T expected, T actual, string what) =>
            Check(Equals(expected, actual), $"{what}: expected <{expected}>, got <{actual}>");

        private static string TempFile(string name, string text)
        {
            var path = Path.Combine(Temp, name);
            // UTF8Encoding(false) writes no byte order mark, so the bytes on disk are exactly the
            // text; a second call with the same name overwrites the file.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        private static MainForm Start(string? path = null)
        {
            var form = new MainForm(path);
            form.Show();
            // DoEvents processes the messages that Show queued before the test looks at the form.
            Application.DoEvents();
            return form;
        }

        private static TextBox Editor(Form form) => form.Controls.OfType<TextBox>().Single();

        // Finds a menu item by the texts on its path from the menu bar, ignoring the '&' marks.
        private static ToolStripMenuItem Menu(Form form, params string[] path)
        {
            ToolStripItemCollection items = form.MainMenuStrip.Items;
            ToolStripMenuItem? item = null;
            foreach (var text in path)
            {
                // Each text is matched among the items of the level before, so ("AI Tools",
                // "Shout", "Remove") goes from the menu bar into a submenu, and a label such as
                // "&File" matches "File".
                item = items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text.Replace("&", "") == text)
                    ?? throw new Exception($"no menu item '{text}'");
                items = item.DropDownItems;
            }
            return item!;
        }

        // Answers the next modal dialog with this title from a timer, since the click that opens it blocks.
        private static void When(string title, Action<Form> answer)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (_, __) =>
            {
                // LastOrDefault picks the most recently opened matching modal form; until one
                // appears the tick just returns, and the timer keeps polling every 50 ms.
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text == title && f.Modal);
                if (form == null) return;
                // Stopping first means one When answers only one dialog; a second dialog with the
                // same title needs a second When.
                timer.Stop();
                // The title is recorded before answering, so it stays in Seen even if the answer
                // throws.
                Seen.Add(title);
                answer(form);
            };
            Timers.Add(timer);
            timer.Start();
        }

        /// <summary>
        /// First throws when no button carries exactly that text; PerformClick runs the button's
        /// click handling as a user's click would.
        /// </summary>
        private static void Press(Form dialog, string button) =>
            dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();

        // Raises a protected On... event method, where no public call reaches it.
        private static void Raise(Control control, string method, EventArgs e) =>
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });

        /// <summary>
        /// Fills only the dialog's first TextBox; dialogs with several boxes are filled directly,
        /// as the custom action test does.
        /// </summary>
        private static void Type(Form dialog, string text, string button)
        {
            dialog.Controls.OfType<TextBox>().First().Text = text;
            Press(dialog, button);
        }

        // Pumps the message loop until the condition holds, for at most ten seconds.
        private static void Until(Func<bool> condition, string what)
        {
            // Each round pumps the message loop so that timers and queued UI work can run, then
            // sleeps 10 ms instead of spinning.
            var end = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.Now > end) throw new Exception("timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose an unused loopback port. The listener is stopped at
            // once so the number can be given to the stub server, or used as a port where nothing
            // listens.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Starts the API stand-in once, in this process, and points the program at it.
        private static void UseStub()
        {
            if (_stubUrl == null)
            {
                int port = FreePort();
                // The server's Main loops forever, so it runs on a background thread that does not
                // keep the process alive after the tests end.
                new Thread(() => OpenAiStub.Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
                _stubUrl = $"http://127.0.0.1:{port}/v1/chat/completions";
                // Waits until a TCP connection to the port succeeds, so no request goes out before
                // the listener has started.
                Until(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, "the stand-in");
            }
            // Set on every call, not only the first, because a test may point the variable
            // elsewhere, as TestAiActionErrors does with an unused port.
            Environment.SetEnvironmentVariable("SIMPLEPAD_OPENAI_URL", _stubUrl);
        }

        // Opens AI Tools, which rebuilds its items, and returns their texts.
        private static string[] AiTools(Form form)
        {
            var aiMenu = Menu(form, "AI Tools");
            aiMenu.ShowDropDown();
            // Hidden again at once so no dropdown stays open for later clicks.
            aiMenu.HideDropDown();
            return aiMenu.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
        }

        private static MainForm StartWithKey(string text)
        {
            UseStub();
            // Written before Start so the new form finds a stored key; the stub server reads only
            // the request body and never checks the key.
            File.WriteAllText(KeyPath, "test-key");
            var form = Start();
            Editor(form).Text = text;
            // Rebuilding the menu here creates the action items, so Menu can find them right away.
            AiTools(form);
            return form;
        }

        // Start, open, save

        private static void TestStartArgumentOpensFileWithColours()
        {
            // Headers take the form "#BG: r,g,b" and "#FG: r,g,b". The expected text shows that
            // they are removed from the document and that the file's "\n" breaks appear as
            // Environment.NewLine.
            var path = TempFile("colours.txt", "#BG: 200,230,255\n#FG: 0,0,128\nhello\nworld");
            var form = Start(path);
            var editor = Editor(form);
            Equal("hello" + Environment.NewLine + "world", editor.Text, "text");
            Equal(Color.FromArgb(200, 230, 255).ToArgb(), editor.BackColor.ToArgb(), "background");
            Equal(Color.FromArgb(0, 0, 128).ToArgb(), editor.ForeColor.ToArgb(), "font colour");
            Equal("colours.txt - SimplePad AI", form.Text, "title");

            // A header whose values are not numbers is still removed from the text, but the
            // background keeps its value from before any header, 250,245,230.
            var malformed = Start(TempFile("malformed.txt", "#BG: x,y\ntext"));
            Equal("text", Editor(malformed).Text, "text after a malformed header");
            Equal(Color.FromArgb(250, 245, 230).ToArgb(), Editor(malformed).BackColor.ToArgb(), "kept background");
        }

        private static void TestOpenRefusesFileThatIsNotUtf8()
        {
            var path = Path.Combine(Temp, "latin1.txt");
            // "é" encoded as ISO-8859-1 is a single byte that is not valid UTF-8.
            File.WriteAllBytes(path, Encoding.GetEncoding("ISO-8859-1").GetBytes("café au lait"));
            // Armed before Start because the error dialog opens inside Start's call.
            When("Open Error", dialog => Press(dialog, "OK"));
            var form = Start(path);
            Check(Seen.Contains("Open Error"), "no Open Error message");
            Equal("", Editor(form).Text, "text");
            Equal("Untitled - SimplePad AI", form.Text, "title");
        }

        private static void TestSaveWritesHeadersAndTextWithoutBom()
        {
            var path = TempFile("save.txt", "#BG: 1,2,3\n#FG: 4,5,6\nfirst");
            var form = Start(path);
            var editor = Editor(form);
            editor.AppendText(Environment.NewLine + "second");
            // An edit puts an asterisk before the title suffix, as in "save.txt* - SimplePad AI".
            Check(form.Text.EndsWith("* - SimplePad AI"), $"title after an edit: {form.Text}");
            Menu(form, "File", "Save").PerformClick();
            // Decoding the raw bytes would keep a byte order mark as a U+FEFF character, so a file
            // with one fails this comparison; the headers are written back in front of the text.
            Equal("#BG: 1,2,3" + Environment.NewLine + "#FG: 4,5,6" + Environment.NewLine + "first" + Environment.NewLine + "second",
                Encoding.UTF8.GetString(File.ReadAllBytes(path)), "saved file");
            Equal("save.txt - SimplePad AI", form.Text, "title after save");

            var reopened = Editor(Start(path));
            Equal(editor.Text, reopened.Text, "reopened text");
            Equal(Color.FromArgb(1, 2, 3).ToArgb(), reopened.BackColor.ToArgb(), "reopened background");
            Equal(Color.FromArgb(4, 5, 6).ToArgb(), reopened.ForeColor.ToArgb(), "reopened font colour");
        }

        // Unsaved changes

        private static void TestNewAndExitAskAboutUnsavedChanges()
        {
            var form = Start();
            var editor = Editor(form);
            editor.Text = "draft";
            // The unsaved-changes question is titled "SimplePad" and offers Cancel and No; each
            // When here answers exactly one prompt.
            When("SimplePad", dialog => Press(dialog, "Cancel"));
            Menu(form, "File", "New").PerformClick();
            Equal("draft", editor.Text, "text after New, Cancel");

            When("SimplePad", dialog => Press(dialog, "Cancel"));
            Menu(form, "File", "Exit").PerformClick();
            // Two entries in Seen show that both New and Exit asked before acting.
            Check(Seen.Count == 2 && form.Visible && !form.IsDisposed, "window closed after Exit, Cancel");

            When("SimplePad", dialog => Press(dialog, "No"));
            Menu(form, "File", "New").PerformClick();
            Equal("", editor.Text, "text after New, No");
            Equal("Untitled - SimplePad AI", form.Text, "title after New, No");
        }

        // Edit and Format

        private static void TestCutAndPasteThroughEditMenu()
        {
            var form = Start();
            var editor = Editor(form);
            editor.Text = "some text";
            Menu(form, "Edit", "Select All").PerformClick();
            Menu(form, "Edit", "Cut").PerformClick();
            Equal("", editor.Text, "text after Cut");
            Menu(form, "Edit", "Paste").PerformClick();
            Equal("some text", editor.Text, "text after Paste");
        }

        private static void TestWordWrapOffAddsHorizontalScrollBar()
        {
            var form = Start();
            Menu(form, "Format", "Word Wrap").PerformClick();
            Check(!Editor(form).WordWrap, "word wrap still on");
            // With wrapping off, long lines need a horizontal scroll bar as well as the vertical
            // one.
            Equal(ScrollBars.Both, Editor(form).ScrollBars, "scroll bars");
        }

        private static void TestStatusBarShowsLineAndColumn()
        {
            var form = Start();
            var labels = form.Controls.OfType<StatusStrip>().Single().Items;
            Equal("Ln 1, Col 1", labels[0].Text, "position in a new document");
            Equal("Len 0", labels[1].Text, "length in a new document");
            var editor = Editor(form);
            editor.Text = "ab" + Environment.NewLine + "cd";
            editor.SelectionStart = editor.Text.IndexOf('c') + 1;
            // Setting SelectionStart from code raises no key event, so OnKeyUp is raised to make
            // the status bar refresh.
            Raise(editor, "OnKeyUp", new KeyEventArgs(Keys.Right));
            Equal("Ln 2, Col 2", labels[0].Text, "position after \"c\"");
        }

        private static void TestDropOpensFileAskingAboutUnsavedChanges()
        {
            var path = TempFile("dropped.txt", "dropped text");
            // The same drop, carrying the file path as FileDrop data, is raised on both forms.
            var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
            var form = Start();
            Editor(form).Text = "draft";
            When("SimplePad", dialog => Press(dialog, "Cancel"));
            Raise(form, "OnDragDrop", drop);
            Check(Seen.Contains("SimplePad"), "no question about unsaved changes");
            Equal("draft", Editor(form).Text, "text after a drop, Cancel");

            // A form with no unsaved changes opens the dropped file without asking; an unexpected
            // question here would be cancelled by the watchdog and would fail the test.
            var clean = Start();
            Raise(clean, "OnDragDrop", drop);
            Equal("dropped text", Editor(clean).Text, "text after a drop");
        }

        // AI Tools

        private static void TestAiToolsShowActionsOnlyWithStoredKey()
        {
            // Deleting first keeps this test independent of key files left by earlier tests.
            File.Delete(KeyPath);
            var form = Start();
            Equal("Enable AI", string.Join("|", AiTools(form)), "AI Tools without a key file");
            File.WriteAllText(KeyPath, "   ");
            Equal("Enable AI", string.Join("|", AiTools(form)), "AI Tools with a blank key");

            When("Enable AI", dialog => Type(dialog, " typed key ", "OK"));
            Menu(form, "AI Tools", "Enable AI").PerformClick();
            // The key is stored exactly as typed, surrounding spaces included.
            Equal(" typed key ", File.ReadAllText(KeyPath), "key file after Enable AI");
            var items = AiTools(form);
            // Sixteen items: the actions start at index 0, the fourteenth is at 13, and Custom...
            // is the last one, at 15.
            Equal(16, items.Length, "AI Tools item count");
            Equal("✍️ Rewrite", items[0], "first action");
            Equal("🔤 Correct Formatting", items[13], "fourteenth action");
            Equal("✨ Custom...", items[15], "last item");

            When("Change API Key", dialog => Type(dialog, "changed", "OK"));
            Menu(form, "Help", "Change API Key").PerformClick();
            Equal("changed", File.ReadAllText(KeyPath), "key file after Change API Key");
        }

        private static void TestPresetActionReplacesDocumentWithReply()
        {
            var form = StartWithKey("one" + Environment.NewLine + "two");
            var editor = Editor(form);
            Menu(form, "AI Tools", "✍️ Rewrite").PerformClick();
            // The text changes only once the reply has arrived, so the test waits for the stub's
            // opening bracket instead of checking at once.
            Until(() => editor.Text.StartsWith("["), "the reply");
            // The stub echoes the instruction in brackets and then the document, so this checks
            // both the preset instruction and that the reply replaces the whole text.
            Equal("[Rewrite the following text to improve clarity and flow, keeping all information.]" + Environment.NewLine + "one" + Environment.NewLine + "two",
                editor.Text, "text after Rewrite");
            Check(form.Text.EndsWith("* - SimplePad AI"), $"title after Rewrite: {form.Text}");
        }

        private static void TestTranslateAsksForLanguageOfEnglishText()
        {
            var form = StartWithKey("the cat is in the garden");
            var editor = Editor(form);
            // Text that looks English makes Translate ask for a target language.
            When("Translate to...", dialog => Type(dialog, "German", "OK"));
            Menu(form, "AI Tools", "🌐 Translate").PerformClick();
            Until(() => editor.Text.StartsWith("["), "the reply");
            Equal("[Translate the following text to German.]" + Environment.NewLine + "the cat is in the garden", editor.Text, "text after Translate");
        }

        private static void TestTranslateSendsOtherTextToEnglish()
        {
            var form = StartWithKey("Ich bin heute im Büro und arbeite");
            var editor = Editor(form);
            // No When is armed, so if Translate asked for a language the watchdog would cancel the
            // dialog and fail the test.
            Menu(form, "AI Tools", "🌐 Translate").PerformClick();
            Until(() => editor.Text.StartsWith("["), "the reply");
            Equal("[Translate the following text to English.]" + Environment.NewLine + "Ich bin heute im Büro und arbeite", editor.Text, "text after Translate");
        }

        private static void TestCustomActionIsSavedToMenuAndRemoved()
        {
            var form = StartWithKey("note");
            var editor = Editor(form);
            When("Custom AI Action", dialog =>
            {
                // The first box holds the action's name and the second its instruction, which the
                // stub echoes; checking the box keeps the action in AI Tools.
                var boxes = dialog.Controls.OfType<TextBox>().ToArray();
                boxes[0].Text = "Shout";
                boxes[1].Text = "Make it loud.";
                dialog.Controls.OfType<CheckBox>().Single().Checked = true;
                Press(dialog, "Run");
            });
            Menu(form, "AI Tools", "✨ Custom...").PerformClick();
            Until(() => editor.Text.StartsWith("["), "the reply");
            Equal("[Make it loud.]" + Environment.NewLine + "note", editor.Text, "text after Custom");
            Equal("Shout", AiTools(form).Last(), "saved action in AI Tools");

            // A saved action becomes a submenu whose Remove item deletes it.
            Menu(form, "AI Tools", "Shout", "Remove").PerformClick();
            Equal("✨ Custom...", AiTools(form).Last(), "AI Tools after Remove");
        }

        private static void TestAiActionErrors()
        {
            var form = StartWithKey("unchanged");
            // A freed port where nothing listens makes the request fail, so the program shows API
            // Error.
            Environment.SetEnvironmentVariable("SIMPLEPAD_OPENAI_URL", $"http://127.0.0.1:{FreePort()}/v1/chat/completions");
            When("API Error", dialog => Press(dialog, "OK"));
            Menu(form, "AI Tools", "📝 Summarize").PerformClick();
            // Also waits for the "Processing..." popup to close, so the text check runs after the
            // request has ended.
            Until(() => Seen.Contains("API Error") && !Application.OpenForms.Cast<Form>().Any(f => f.Text == "Processing..."), "API Error and the popup closed");
            Equal("unchanged", Editor(form).Text, "text after an API error");

            // With the key file gone, choosing an action that is still listed in the menu reports
            // Activation Key Missing.
            File.Delete(KeyPath);
            When("Activation Key Missing", dialog => Press(dialog, "OK"));
            Menu(form, "AI Tools", "✍️ Rewrite").PerformClick();
            Check(Seen.Contains("Activation Key Missing"), "no Activation Key Missing message");
        }
    }
}
