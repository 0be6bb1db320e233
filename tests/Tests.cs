using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace SimplePad.Tests
{
    // Plain test program: each static method named Test* runs on the STA main thread, under Mono on a display.
    internal static class Tests
    {
        private static readonly string Temp = Path.Combine(Path.GetTempPath(), "simplepad-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly List<Timer> Timers = new();
        private static readonly List<string> Seen = new();

        [STAThread]
        private static int Main()
        {
            Directory.CreateDirectory(Temp);
            int passed = 0, failed = 0;
            foreach (var test in typeof(Tests).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Where(m => m.Name.StartsWith("Test")))
            {
                Seen.Clear();
                try { test.Invoke(null, null); passed++; }
                catch (TargetInvocationException ex)
                {
                    failed++;
                    Console.WriteLine($"FAIL {test.Name}: {ex.InnerException?.Message}");
                }
                foreach (var timer in Timers) timer.Dispose();
                Timers.Clear();
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            }
            Console.WriteLine($"{passed} passed, {failed} failed");
            return failed == 0 ? 0 : 1;
        }

        // Helpers

        private static void Check(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        private static void Equal<T>(T expected, T actual, string what) =>
            Check(Equals(expected, actual), $"{what}: expected <{expected}>, got <{actual}>");

        private static string TempFile(string name, string text)
        {
            var path = Path.Combine(Temp, name);
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        private static MainForm Start(string? path = null)
        {
            var form = new MainForm(path);
            form.Show();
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
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text == title && f.Modal);
                if (form == null) return;
                timer.Stop();
                Seen.Add(title);
                answer(form);
            };
            Timers.Add(timer);
            timer.Start();
        }

        private static void Press(Form dialog, string button) =>
            dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();

        // Start, open, save

        private static void TestStartArgumentOpensFileWithColours()
        {
            var path = TempFile("colours.txt", "#BG: 200,230,255\n#FG: 0,0,128\nhello\nworld");
            var form = Start(path);
            var editor = Editor(form);
            Equal("hello" + Environment.NewLine + "world", editor.Text, "text");
            Equal(Color.FromArgb(200, 230, 255).ToArgb(), editor.BackColor.ToArgb(), "background");
            Equal(Color.FromArgb(0, 0, 128).ToArgb(), editor.ForeColor.ToArgb(), "font colour");
            Equal("colours.txt - SimplePad AI", form.Text, "title");

            var malformed = Start(TempFile("malformed.txt", "#BG: x,y\ntext"));
            Equal("text", Editor(malformed).Text, "text after a malformed header");
            Equal(Color.FromArgb(250, 245, 230).ToArgb(), Editor(malformed).BackColor.ToArgb(), "kept background");
        }

        private static void TestOpenRefusesFileThatIsNotUtf8()
        {
            var path = Path.Combine(Temp, "latin1.txt");
            File.WriteAllBytes(path, Encoding.GetEncoding("ISO-8859-1").GetBytes("café au lait"));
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
            Check(form.Text.EndsWith("* - SimplePad AI"), $"title after an edit: {form.Text}");
            Menu(form, "File", "Save").PerformClick();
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
            When("SimplePad", dialog => Press(dialog, "Cancel"));
            Menu(form, "File", "New").PerformClick();
            Equal("draft", editor.Text, "text after New, Cancel");

            When("SimplePad", dialog => Press(dialog, "Cancel"));
            Menu(form, "File", "Exit").PerformClick();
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
            Equal(ScrollBars.Both, Editor(form).ScrollBars, "scroll bars");
        }
    }
}
