/*
 * Implements a single-window plain-text editor whose AI Tools menu sends the whole document,
 * prefixed by an instruction, to a chat-completions endpoint and replaces the editor text with the
 * reply. The constructor builds every menu, wires the editor events and optionally opens a file.
 * File I/O goes through LoadFromPath and SaveFile, which add or strip two leading colour-header
 * lines. Those methods share two fields: `_currentPath` and `_isDirty`. ConfirmDiscardIfDirty
 * guards New, Open, drag-drop and closing. A key file under the user's application-data folder
 * gates the AI menu and is read again on every AI request.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;

namespace SimplePad
{
    public class MainForm : Form
    {
        // Custom AI actions saved for this session
        private List<(string Name, string Prompt)> customAiActions = new();
        /// <summary>
        /// The editor starts with word wrap on and only a vertical scrollbar; the Word Wrap menu
        /// item later keeps WordWrap and ScrollBars in step.
        /// </summary>
        private readonly TextBox _editor = new TextBox
        {
            Multiline = true,
            AcceptsTab = true,
            WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None
        };
        private readonly StatusStrip _status = new StatusStrip();
        /// <summary>
        /// Refreshed by UpdateStatus after text changes, key releases and mouse releases, so it
        /// follows the caret.
        /// </summary>
        private readonly ToolStripStatusLabel _posLabel = new ToolStripStatusLabel { Text = "Ln 1, Col 1" };
        /// <summary>
        /// Spring lets this label take the strip's leftover width, and right alignment then pushes
        /// the length count to the far edge.
        /// </summary>
        private readonly ToolStripStatusLabel _lenLabel = new ToolStripStatusLabel
        {
            Text = "Len 0",
            Spring = true,
            TextAlign = ContentAlignment.MiddleRight
        };

        /// <summary>
        /// Null means the document has never been saved or opened. SaveFile then prompts for a
        /// path, and the title shows "Untitled".
        /// </summary>
        private string? _currentPath;
        /// <summary>
        /// Set by every TextChanged, including programmatic text assignments, so each loader and
        /// saver must clear it after writing the text.
        /// </summary>
        private bool _isDirty;

        /// <summary>
        /// fileToOpen is loaded only when it is non-blank and exists on disk. In a remote session
        /// it is ignored along with all other setup.
        /// </summary>
        public MainForm(string? fileToOpen = null)
        {
            // In a terminal-server session only a black panel with a message is added, and the
            // constructor returns. No menus, handlers or status updates are wired in that case.
            if (SystemInformation.TerminalServerSession)
            {
                var denyPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.Black
                };
                var denyLabel = new Label
                {
                    Text = "Access Denied: Remote session detected.",
                    ForeColor = Color.White,
                    BackColor = Color.Black,
                    Font = new Font("Segoe UI", 16, FontStyle.Bold),
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Dock = DockStyle.Fill
                };
                denyPanel.Controls.Add(denyLabel);
                Controls.Add(denyPanel);
                _editor.Visible = false;
                _status.Visible = false;
                return;
            }
            // Window setup
            Text = "SimplePad AI";
            Width = 900;
            Height = 600;

            // Fallback icon load if you added appicon.ico to the project
            try { Icon = new Icon("appicon.ico"); } catch { /* ignore */ }

            // Consolas is fixed-width, so the column shown in the status bar lines up with what
            // the user sees.
            _editor.Font = new Font("Consolas", 10f, FontStyle.Regular);

            var menu = new MenuStrip();

            var fileMenu = new ToolStripMenuItem("&File");
            var editMenu = new ToolStripMenuItem("&Edit");
            var formatMenu = new ToolStripMenuItem("F&ormat");
            var helpMenu = new ToolStripMenuItem("&Help");




            // AI Tools Menu with many actions
            var aiMenu = new ToolStripMenuItem("AI Tools");
            // Shown alone in the AI menu while the key file is missing or blank. Whatever is typed
            // is written to the file as is, and readers trim it later.
            ToolStripMenuItem enableAiItem = new ToolStripMenuItem("Enable AI");
            enableAiItem.Click += (_, __) => {
                // Enable AI, Change API Key, the menu builder and RunAiAction each rebuild this
                // same path, so all four must agree on the file name.
                string keyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SimplePad_openai.key");
                string currentKey = File.Exists(keyPath) ? File.ReadAllText(keyPath) : "";
                using var keyForm = new Form() { Width = 400, Height = 150, Text = "Enable AI" };
                var label = new Label() { Left = 10, Top = 20, Text = "Enter your activation Key:", Width = 360 };
                var textBox = new TextBox() { Left = 10, Top = 50, Width = 360, Text = currentKey, UseSystemPasswordChar = true };
                var okBtn = new Button() { Text = "OK", Left = 220, Width = 70, Top = 80, DialogResult = DialogResult.OK };
                var cancelBtn = new Button() { Text = "Cancel", Left = 300, Width = 70, Top = 80, DialogResult = DialogResult.Cancel };
                keyForm.Controls.Add(label);
                keyForm.Controls.Add(textBox);
                keyForm.Controls.Add(okBtn);
                keyForm.Controls.Add(cancelBtn);
                keyForm.AcceptButton = okBtn;
                keyForm.CancelButton = cancelBtn;
                // Cancel leaves the key file untouched. OK with an empty box writes an empty file,
                // which hides the AI actions again on the next menu open.
                if (keyForm.ShowDialog() == DialogResult.OK)
                {
                    File.WriteAllText(keyPath, textBox.Text);
                }
            };
            // Each fixed action passes only its instruction. RunAiAction appends a blank line and
            // the whole editor text, then overwrites the editor with the reply.
            var rewriteItem = new ToolStripMenuItem("✍️ Rewrite") { ToolTipText = "Improve clarity and flow" };
            rewriteItem.Click += (_, __) => {
                RunAiAction("Rewrite the following text to improve clarity and flow, keeping all information.");
            };
            var cleanItem = new ToolStripMenuItem("🧹 Clean") { ToolTipText = "Fix typos, grammar, and formatting" };
            cleanItem.Click += (_, __) => {
                RunAiAction("Clean the following text: fix typos, grammar, and formatting, but do not change meaning.");
            };
            var taskListItem = new ToolStripMenuItem("✅ Task List") { ToolTipText = "Convert to actionable tasks" };
            taskListItem.Click += (_, __) => {
                RunAiAction("Convert the following text into a clear, actionable task list. Format the output as a numbered or bulleted list, with each task on its own line and separated by a blank line.");
            };
            var conciseItem = new ToolStripMenuItem("🔻 Concise") { ToolTipText = "Make text concise and clear" };
            conciseItem.Click += (_, __) => {
                RunAiAction("Rewrite the following text to be concise and clear, preserving all important information.");
            };
            var summarizeItem = new ToolStripMenuItem("📝 Summarize") { ToolTipText = "Summarize main points" };
            summarizeItem.Click += (_, __) => {
                RunAiAction("Summarize the following text in a few sentences, capturing the main points.");
            };
            var expandItem = new ToolStripMenuItem("➕ Expand") { ToolTipText = "Add detail and context" };
            expandItem.Click += (_, __) => {
                RunAiAction("Expand the following text, adding detail and context where appropriate.");
            };
            // The target language depends on a stopword count. Text judged English asks for a
            // language, and anything else is sent for translation to English.
            var translateItem = new ToolStripMenuItem("🌐 Translate") { ToolTipText = "Translate to another language" };
            translateItem.Click += (_, __) => {
                // When the trimmed text is empty or whitespace, likelyEnglish stays false, so the
                // request goes out as a translation to English.
                string text = _editor.Text.Trim();
                bool likelyEnglish = false;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Simple check: if common English stopwords are present, assume English
                    string[] commonStopwords = new[] { "the", "and", "is", "are", "to", "of", "in", "that", "it", "for" };
                    // Only whole words count, so "is" does not hit "this" nor "in" hit "bin". Two
                    // hits out of ten are enough.
                    string lowerText = text.ToLower();
                    int matchCount = 0;
                    foreach (var word in commonStopwords)
                    {
                        // Example: "this is the end" lowercases to text where "is" and "the" match
                        // as whole words. That gives two hits, so the language dialog opens.
                        if (Regex.IsMatch(lowerText, $@"\b{word}\b")) matchCount++;
                    }
                    likelyEnglish = (matchCount >= 2); // Heuristic: at least two stopwords match
                }

                // The language box defaults to Spanish. Cancel, or a blank entry, sends nothing.
                if (likelyEnglish)
                {
                    using var langForm = new Form() { Width = 350, Height = 150, Text = "Translate to..." };
                    var label = new Label() { Left = 10, Top = 20, Text = "Enter target language:", Width = 300 };
                    var txtLang = new TextBox() { Left = 10, Top = 50, Width = 300, Text = "Spanish" };
                    var ok = new Button() { Text = "OK", Left = 170, Width = 60, Top = 80, DialogResult = DialogResult.OK };
                    var cancel = new Button() { Text = "Cancel", Left = 250, Width = 60, Top = 80, DialogResult = DialogResult.Cancel };
                    langForm.Controls.Add(label);
                    langForm.Controls.Add(txtLang);
                    langForm.Controls.Add(ok);
                    langForm.Controls.Add(cancel);
                    langForm.AcceptButton = ok;
                    langForm.CancelButton = cancel;
                    if (langForm.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(txtLang.Text))
                    {
                        RunAiAction($"Translate the following text to {txtLang.Text.Trim()}.");
                    }
                }
                else
                {
                    // Example: "hola mundo" matches none of the ten stopwords, so no dialog
                    // appears and the English translation is requested at once.
                    RunAiAction("Translate the following text to English.");
                }
            };
            var bulletPointsItem = new ToolStripMenuItem("• Bullet Points") { ToolTipText = "Convert to bullet points" };
            bulletPointsItem.Click += (_, __) => {
                RunAiAction("Convert the following text into clear bullet points, each on its own line.");
            };
            var actionItemsItem = new ToolStripMenuItem("📋 Action Items") { ToolTipText = "Extract actionable items" };
            actionItemsItem.Click += (_, __) => {
                RunAiAction("Extract all actionable items from the following text and list them clearly.");
            };
            var prioritizeTasksItem = new ToolStripMenuItem("🔝 Prioritize Tasks") { ToolTipText = "Reorder by importance" };
            prioritizeTasksItem.Click += (_, __) => {
                RunAiAction("Reorder the following task list by importance or urgency.");
            };
            var extractDatesItem = new ToolStripMenuItem("📅 Extract Dates/Deadlines") { ToolTipText = "List all dates and deadlines" };
            extractDatesItem.Click += (_, __) => {
                RunAiAction("List all dates and deadlines mentioned in the following text.");
            };
            var emailDraftItem = new ToolStripMenuItem("✉️ Email Draft") { ToolTipText = "Generate email draft" };
            emailDraftItem.Click += (_, __) => {
                RunAiAction("Turn the following note into a professional email draft.");
            };
            var makeFriendlyItem = new ToolStripMenuItem("😊 Make Friendly") { ToolTipText = "Rewrite to be polite and friendly" };
            makeFriendlyItem.Click += (_, __) => {
                RunAiAction("Rewrite the following text to be more polite and friendly.");
            };
            var correctFormattingItem = new ToolStripMenuItem("🔤 Correct Formatting") { ToolTipText = "Fix formatting issues" };
            correctFormattingItem.Click += (_, __) => {
                RunAiAction("Fix inconsistent spacing, capitalization, and punctuation in the following text.");
            };
            // Runs an ad-hoc prompt. It can also add that prompt to the AI menu for the rest of
            // this session.
            var customItem = new ToolStripMenuItem("✨ Custom...") { ToolTipText = "Create and run your own AI prompt" };
            customItem.Click += (_, __) => {
                using var customForm = new Form() { Width = 400, Height = 260, Text = "Custom AI Action" };
                var lblName = new Label() { Left = 10, Top = 20, Text = "Action Name:", Width = 360 };
                var txtName = new TextBox() { Left = 10, Top = 45, Width = 360, Text = "Custom" };
                var lblPrompt = new Label() { Left = 10, Top = 80, Text = "Prompt for AI:", Width = 360 };
                var txtPrompt = new TextBox() { Left = 10, Top = 105, Width = 360, Height = 40, Multiline = true, Text = "" };
                var chkSave = new CheckBox() { Left = 10, Top = 155, Width = 360, Text = "Save to AI Tools menu" };
                var ok = new Button() { Text = "Run", Left = 220, Width = 70, Top = 190, DialogResult = DialogResult.OK };
                var cancel = new Button() { Text = "Cancel", Left = 300, Width = 70, Top = 190, DialogResult = DialogResult.Cancel };
                customForm.Controls.Add(lblName);
                customForm.Controls.Add(txtName);
                customForm.Controls.Add(lblPrompt);
                customForm.Controls.Add(txtPrompt);
                customForm.Controls.Add(chkSave);
                customForm.Controls.Add(ok);
                customForm.Controls.Add(cancel);
                customForm.AcceptButton = ok;
                customForm.CancelButton = cancel;
                // A blank prompt or Cancel runs nothing. The save checkbox is then ignored too.
                if (customForm.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(txtPrompt.Text))
                {
                    // The prompt runs untrimmed, but a saved copy is trimmed. RunAiAction is async
                    // void, so this call returns before the reply arrives and the list add happens
                    // right away.
                    RunAiAction(txtPrompt.Text);
                    if (chkSave.Checked && !string.IsNullOrWhiteSpace(txtName.Text))
                    {
                        // Duplicate names are accepted. Each becomes its own menu entry, but
                        // Remove on any one deletes every entry with that name.
                        customAiActions.Add((txtName.Text.Trim(), txtPrompt.Text.Trim()));
                    }
                }
            };
            // The drop-down is rebuilt each time it opens, so a key written by Enable AI or Change
            // API Key, and any saved custom action, show up without a restart.
            aiMenu.DropDownOpening += (_, __) =>
            {
                // Clearing first stops the same item instances from piling up across openings.
                aiMenu.DropDownItems.Clear();
                string keyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SimplePad_openai.key");
                string key = File.Exists(keyPath) ? File.ReadAllText(keyPath).Trim() : "";
                // A whitespace-only file counts as no key here because the text is trimmed before
                // the check.
                if (string.IsNullOrWhiteSpace(key))
                {
                    aiMenu.DropDownItems.Add(enableAiItem);
                }
                else
                {
                    // The fixed actions are added in this order, followed by a separator and then
                    // Custom.... The Enable AI item is not shown while a key exists.
                    foreach (var item in new ToolStripItem[] { rewriteItem, cleanItem, taskListItem, conciseItem, summarizeItem, expandItem, translateItem, bulletPointsItem, actionItemsItem, prioritizeTasksItem, extractDatesItem, emailDraftItem, makeFriendlyItem, correctFormattingItem })
                        aiMenu.DropDownItems.Add(item);
                    aiMenu.DropDownItems.Add(new ToolStripSeparator());
                    aiMenu.DropDownItems.Add(customItem);
                    // The deconstructed name and prompt are fresh variables on each iteration, so
                    // each menu entry's lambdas capture their own pair.
                    foreach (var (name, prompt) in customAiActions)
                    {
                        var customMenu = new ToolStripMenuItem(name);
                        customMenu.Click += (_, __) => RunAiAction(prompt);
                        var removeItem = new ToolStripMenuItem("Remove");
                        // Removal edits only the list. The menu shows the change the next time it
                        // opens.
                        removeItem.Click += (_, __) => { customAiActions.RemoveAll(x => x.Name == name); };
                        customMenu.DropDownItems.Add(removeItem);
                        aiMenu.DropDownItems.Add(customMenu);

                    }
                }
            };

            // Open and New both ask about unsaved changes before anything is replaced.
            fileMenu.DropDownItems.Add(MakeItem("&New", Keys.Control | Keys.N, (_, __) => NewFile()));
            fileMenu.DropDownItems.Add(MakeItem("&Open...", Keys.Control | Keys.O, (_, __) => OpenFile()));
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(MakeItem("&Save", Keys.Control | Keys.S, (_, __) => SaveFile(false)));
            fileMenu.DropDownItems.Add(MakeItem("Save &As...", Keys.Control | Keys.Shift | Keys.S, (_, __) => SaveFile(true)));
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            // Close raises FormClosing, so the unsaved-changes prompt also covers exit from the
            // menu.
            fileMenu.DropDownItems.Add(MakeItem("E&xit", Keys.Alt | Keys.F4, (_, __) => Close()));

            // CanUndo stops Undo from being called when the TextBox has no undo state.
            editMenu.DropDownItems.Add(MakeItem("&Undo", Keys.Control | Keys.Z, (_, __) => { if (_editor.CanUndo) _editor.Undo(); }));
            editMenu.DropDownItems.Add(new ToolStripSeparator());
            editMenu.DropDownItems.Add(MakeItem("Cu&t", Keys.Control | Keys.X, (_, __) => _editor.Cut()));
            editMenu.DropDownItems.Add(MakeItem("&Copy", Keys.Control | Keys.C, (_, __) => _editor.Copy()));
            editMenu.DropDownItems.Add(MakeItem("&Paste", Keys.Control | Keys.V, (_, __) => _editor.Paste()));
            editMenu.DropDownItems.Add(new ToolStripSeparator());
            editMenu.DropDownItems.Add(MakeItem("Select &All", Keys.Control | Keys.A, (_, __) => _editor.SelectAll()));

            // Word Wrap toggle menu item
            var wordWrapItem = new ToolStripMenuItem("&Word Wrap")
            {
                Checked = true,
                CheckOnClick = true
            };
            // With wrapping off, long lines run past the right edge, so a horizontal scrollbar is
            // added. Turning wrap back on drops it to vertical only.
            wordWrapItem.CheckedChanged += (_, __) => {
                _editor.WordWrap = wordWrapItem.Checked;
                _editor.ScrollBars = wordWrapItem.Checked ? ScrollBars.Vertical : ScrollBars.Both;
            };
            formatMenu.DropDownItems.Add(wordWrapItem);

            // Colors submenu under Format
            var colorsMenu = new ToolStripMenuItem("&Colors");
            var bgColorItem = new ToolStripMenuItem("🪣 Background Color...");
            bgColorItem.Click += (_, __) => {
                // The dialog opens on the current colour. Cancel leaves it unchanged. The chosen
                // colour is saved into the file's #BG header on the next save.
                using var colorDialog = new ColorDialog();
                colorDialog.Color = _editor.BackColor;
                if (colorDialog.ShowDialog() == DialogResult.OK)
                    _editor.BackColor = colorDialog.Color;
            };
            var fontColorItem = new ToolStripMenuItem("🅰️ Font Color...");
            fontColorItem.Click += (_, __) => {
                using var colorDialog = new ColorDialog();
                colorDialog.Color = _editor.ForeColor;
                if (colorDialog.ShowDialog() == DialogResult.OK)
                    _editor.ForeColor = colorDialog.Color;
            };
            colorsMenu.DropDownItems.Add(bgColorItem);
            colorsMenu.DropDownItems.Add(fontColorItem);
            formatMenu.DropDownItems.Add(new ToolStripSeparator());
            formatMenu.DropDownItems.Add(colorsMenu);

            helpMenu.DropDownItems.Add(MakeItem("&About", Keys.None, (_, __) =>
                MessageBox.Show("SimplePad AI\nA tiny clean editor with AI features.\n\nUTF-8 text files.\n© 2011–2025\nvendor.example\ninfo@vendor.example", "About SimplePad AI", MessageBoxButtons.OK, MessageBoxIcon.Information)));

            // Uses the same key file and dialog shape as Enable AI. It is reachable even while no
            // key is set.
            var changeKeyItem = new ToolStripMenuItem("Change API Key");
            changeKeyItem.Click += (_, __) => {
                string keyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SimplePad_openai.key");
                string currentKey = File.Exists(keyPath) ? File.ReadAllText(keyPath) : "";
                using var keyForm = new Form() { Width = 400, Height = 150, Text = "Change API Key" };
                var label = new Label() { Left = 10, Top = 20, Text = "Enter your new activiation Key:", Width = 360 };
                var textBox = new TextBox() { Left = 10, Top = 50, Width = 360, Text = currentKey, UseSystemPasswordChar = true };
                var okBtn = new Button() { Text = "OK", Left = 220, Width = 70, Top = 80, DialogResult = DialogResult.OK };
                var cancelBtn = new Button() { Text = "Cancel", Left = 300, Width = 70, Top = 80, DialogResult = DialogResult.Cancel };
                keyForm.Controls.Add(label);
                keyForm.Controls.Add(textBox);
                keyForm.Controls.Add(okBtn);
                keyForm.Controls.Add(cancelBtn);
                keyForm.AcceptButton = okBtn;
                keyForm.CancelButton = cancelBtn;
                if (keyForm.ShowDialog() == DialogResult.OK)
                {
                    // The text is written untrimmed; RunAiAction and the menu builder trim it when
                    // they read.
                    File.WriteAllText(keyPath, textBox.Text);
                }
            };
            helpMenu.DropDownItems.Add(new ToolStripSeparator());
            helpMenu.DropDownItems.Add(changeKeyItem);

            menu.Items.Add(fileMenu);
            menu.Items.Add(editMenu);
            menu.Items.Add(formatMenu);
            menu.Items.Add(aiMenu);
            menu.Items.Add(helpMenu);
            MainMenuStrip = menu;

            _status.Items.Add(_posLabel);
            _status.Items.Add(_lenLabel);

            _editor.BackColor = Color.FromArgb(250, 245, 230); // Warm cream
            _editor.ForeColor = Color.Black; // Default font color

            // Docked controls are laid out from the last added to the first. The menu and status
            // strip therefore claim their edges first, and the Fill editor takes the rest.
            Controls.Add(_editor);
            Controls.Add(_status);
            Controls.Add(menu);

            // Track edits
            _editor.TextChanged += (_, __) =>
            {
                // Programmatic changes also land here. Loading a file, New and AI replies all set
                // the flag, so code that needs a clean state clears it afterwards.
                _isDirty = true;
                UpdateStatus();
                UpdateTitle();
            };
            // Caret moves by keyboard or mouse do not raise TextChanged, so these hooks keep the
            // line and column current.
            _editor.KeyUp += (_, __) => UpdateStatus();
            _editor.MouseUp += (_, __) => UpdateStatus();

            // Drag & drop open
            AllowDrop = true;
            // Setting Copy only for file drops leaves the effect at None for other data, so the
            // form refuses to accept it.
            DragEnter += (_, e) =>
            {
                if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
                    e.Effect = DragDropEffects.Copy;
            };
            DragDrop += (_, e) =>
            {
                var files = e.Data?.GetData(DataFormats.FileDrop) as string[];
                // Only the first dropped file is opened. Like Open, this path asks about unsaved
                // changes first.
                if (files is { Length: > 0 } && ConfirmDiscardIfDirty())
                    LoadFromPath(files[0]);
            };

            // Cancelling the save prompt, or a save that fails or is cancelled, keeps the window
            // open.
            FormClosing += (_, e) =>
            {
                if (!ConfirmDiscardIfDirty())
                    e.Cancel = true;
            };

            UpdateStatus();
            UpdateTitle();

            // Because File.Exists runs first, a bad path given at start-up is skipped silently
            // instead of showing the open-error box.
            if (!string.IsNullOrWhiteSpace(fileToOpen) && File.Exists(fileToOpen))
                LoadFromPath(fileToOpen);
        }

        // Helpers

        private ToolStripMenuItem MakeItem(string text, Keys shortcut, EventHandler onClick)
        {
            var item = new ToolStripMenuItem(text);
            // Keys.None means no shortcut; About is the only caller here that passes it.
            if (shortcut != Keys.None) item.ShortcutKeys = shortcut;
            item.Click += onClick;
            return item;
        }

        private void NewFile()
        {
            if (!ConfirmDiscardIfDirty()) return;
            // Clear raises TextChanged and sets the dirty flag. Resetting it after the clear
            // leaves a fresh document marked clean.
            _editor.Clear();
            _currentPath = null;
            _isDirty = false;
            UpdateTitle();
            UpdateStatus();
        }

        private void OpenFile()
        {
            // The prompt comes before the file dialog, so cancelling it skips the dialog entirely.
            if (!ConfirmDiscardIfDirty()) return;

            using var ofd = new OpenFileDialog
            {
                Filter = "Text Documents (*.txt)|*.txt|All Files (*.*)|*.*",
                CheckFileExists = true
            };
            // Cancel keeps the current document. Any open failure is reported inside LoadFromPath.
            if (ofd.ShowDialog(this) == DialogResult.OK)
                LoadFromPath(ofd.FileName);
        }

        /// <summary>
        /// Loads a file written by SaveFile. An optional "#BG: r,g,b" line comes first, then an
        /// optional "#FG: r,g,b" line, and the rest is the text. Any failure leaves the editor as
        /// it was and shows an error.
        /// </summary>
        private void LoadFromPath(string path)
        {
            try
            {
                // The decoder throws on invalid UTF-8 bytes, so a file in another encoding fails
                // with the error box instead of loading garbled text.
                var lines = File.ReadAllLines(path, new UTF8Encoding(false, true));
                Color? loadedBg = null;
                Color? loadedFg = null;
                int dataStart = 0;
                // The FG header is looked for only after a BG header, or on the first line when
                // there is none. Other lines starting with '#' stay in the text.
                if (lines.Length > 0 && lines[0].StartsWith("#BG: "))
                {
                    // Example: "#BG: 250,245,230" gives "250,245,230", which splits into three
                    // parts and parses as r=250, g=245, b=230.
                    var parts = lines[0].Substring(5).Split(',');
                    if (parts.Length == 3 &&
                        int.TryParse(parts[0], out int r) &&
                        int.TryParse(parts[1], out int g) &&
                        int.TryParse(parts[2], out int b))
                    {
                        // A value outside 0–255 makes FromArgb throw. The catch reports it, and
                        // the whole load is abandoned.
                        loadedBg = Color.FromArgb(r, g, b);
                    }
                    // The line is skipped even when it fails to parse, so a malformed header never
                    // shows up as document text.
                    dataStart++;
                }
                if (lines.Length > dataStart && lines[dataStart].StartsWith("#FG: "))
                {
                    var parts = lines[dataStart].Substring(5).Split(',');
                    if (parts.Length == 3 &&
                        int.TryParse(parts[0], out int r) &&
                        int.TryParse(parts[1], out int g) &&
                        int.TryParse(parts[2], out int b))
                    {
                        loadedFg = Color.FromArgb(r, g, b);
                    }
                    dataStart++;
                }
                // ReadAllLines drops the line endings, so the remaining lines are joined again
                // with the platform newline. Example: three lines after two headers join from
                // index 2 for a count of lines.Length - 2.
                _editor.Text = string.Join(Environment.NewLine, lines, dataStart, lines.Length - dataStart);
                if (loadedBg.HasValue)
                    _editor.BackColor = loadedBg.Value;
                if (loadedFg.HasValue)
                    _editor.ForeColor = loadedFg.Value;
                _currentPath = path;
                // This must come after the Text assignment above, because that assignment's
                // TextChanged set the flag again.
                _isDirty = false;
                UpdateTitle();
                UpdateStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to open file:\n{ex.Message}", "Open Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void SaveFile(bool forceChoosePath)
        {
            // Save As always prompts. A plain Save prompts only when there is no current path yet.
            if (forceChoosePath || string.IsNullOrWhiteSpace(_currentPath))
            {
                using var sfd = new SaveFileDialog
                {
                    Filter = "Text Documents (*.txt)|*.txt|All Files (*.*)|*.*",
                    FileName = Path.GetFileName(_currentPath ?? "Untitled.txt")
                };
                // Cancelling the dialog returns before anything is written and leaves the dirty
                // flag as it was. ConfirmDiscardIfDirty relies on that.
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                // The path changes before the write, so a failed write still leaves the newly
                // chosen path as the current one.
                _currentPath = sfd.FileName;
            }

            try
            {
                var bg = _editor.BackColor;
                var fg = _editor.ForeColor;
                var sb = new StringBuilder();
                // The colour headers are always written, so LoadFromPath can restore both colours.
                // Alpha is not stored.
                sb.AppendLine($"#BG: {bg.R},{bg.G},{bg.B}");
                sb.AppendLine($"#FG: {fg.R},{fg.G},{fg.B}");
                sb.Append(_editor.Text);
                // The UTF-8 encoding writes no byte-order mark, so the file starts directly with
                // the "#BG: " text that LoadFromPath checks for.
                File.WriteAllText(_currentPath!, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                _isDirty = false;
                UpdateTitle();
                UpdateStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save file:\n{ex.Message}", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns true when the caller may throw away the current text. The choices are: the text
        /// is clean, the user chose No, or the user chose Yes and the save succeeded.
        /// </summary>
        private bool ConfirmDiscardIfDirty()
        {
            if (!_isDirty) return true;
            var name = string.IsNullOrEmpty(_currentPath) ? "Untitled" : Path.GetFileName(_currentPath);
            var result = MessageBox.Show($"Save changes to {name}?", "SimplePad", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            // The result is read from the dirty flag. A cancelled save dialog or a failed write
            // leaves it true, which returns false so the caller stops.
            if (result == DialogResult.Yes) { SaveFile(false); return !_isDirty; }
            if (result == DialogResult.No) return true;
            return false; // Cancel
        }

        private void UpdateTitle()
        {
            var name = string.IsNullOrEmpty(_currentPath) ? "Untitled" : Path.GetFileName(_currentPath);
            Text = $"{name}{(_isDirty ? "*" : "")} - SimplePad AI";
        }

        private void UpdateStatus()
        {
            int idx = _editor.SelectionStart;
            // Counted from the line of index 0, because Mono numbers the lines from 1 and .NET
            // from 0.
            int line = _editor.GetLineFromCharIndex(idx) - _editor.GetLineFromCharIndex(0);
            // A line past the end returns -1 here, and the fallback below then uses the raw index
            // as the column.
            int lineStartIdx = _editor.GetFirstCharIndexFromLine(line);
            // Example: with text "ab\r\ncd" and the caret at index 5, line is 1 and lineStartIdx
            // is 4, so col is 1 and the label reads "Ln 2, Col 2".
            int col = (lineStartIdx >= 0) ? (idx - lineStartIdx) : idx;

            // Line and column are zero-based here, so 1 is added. The caret at index
            // 0 shows "Ln 1, Col 1".
            _posLabel.Text = $"Ln {line + 1}, Col {col + 1}";
            _lenLabel.Text = $"Len {_editor.TextLength}";
        }

        // AI Action Runner
        private async void RunAiAction(string promptPrefix)
        {
            // Check for API key
            string keyPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SimplePad_openai.key"
            );
            // The key is read from disk on every call, so a key changed in a dialog applies to the
            // next request.
            if (!File.Exists(keyPath))
            {
                MessageBox.Show("Activation key not set. Please set it in Enable AI.", "Activation Key Missing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Trimming removes the trailing whitespace or newline that the dialogs may have
            // written without trimming.
            var apiKey = File.ReadAllText(keyPath).Trim();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                MessageBox.Show("Activation key is empty. Please set it in Enable AI.", "Activation Key Missing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Prepare prompt
            // The instruction and the whole document are joined with a blank line between them.
            // The selection is ignored, and the entire editor text is sent.
            string fullPrompt = promptPrefix + "\n\n" + _editor.Text;

            // Show "Processing" popup
            var processingForm = new Form()
            {
                Width = 300,
                Height = 100,
                Text = "Processing...",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.Manual,
                ControlBox = false,
                TopMost = true
            };
            var processingLabel = new Label()
            {
                Text = "Processing AI request...",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            processingForm.Controls.Add(processingLabel);
            // Position the popup over the center of the main form
            processingForm.Location = new Point(
                this.Location.X + (this.Width - processingForm.Width) / 2,
                this.Location.Y + (this.Height - processingForm.Height) / 2
            );
            // The popup is modeless, so the window is disabled while the request runs, and no
            // edit made meanwhile is overwritten by the reply.
            processingForm.Show();
            // Refresh paints the popup at once, before the await below hands control back to the
            // message loop.
            processingForm.Refresh();

            // A new client is created for each request and disposed when the block ends. The
            // bearer header is therefore set only on this instance.
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
                // The body holds the chat model name, one user message containing the instruction
                // and the document, and a cap of 1024 reply tokens.
                var requestBody = new
                {
                    model = "gpt-3.5-turbo",
                    messages = new[]
                    {
                        new { role = "user", content = fullPrompt }
                    },
                    max_tokens = 1024
                };
                var jsonRequest = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");

                try
                {
                    Enabled = false;
                    // The SIMPLEPAD_OPENAI_URL environment variable, when set, replaces the
                    // default chat-completions endpoint.
                    var response = await client.PostAsync(Environment.GetEnvironmentVariable("SIMPLEPAD_OPENAI_URL") ?? "https://api.openai.com/v1/chat/completions", jsonRequest);
                    // A non-success status throws here, so the error body is never parsed and the
                    // editor keeps its text.
                    response.EnsureSuccessStatusCode();
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(jsonResponse);
                    // Only the first choice is used. A missing property or an empty choices array
                    // throws, and the catch reports it without touching the editor.
                    var aiResult = doc.RootElement.GetProperty("choices")[0]
                        .GetProperty("message")
                        .GetProperty("content")
                        .GetString();

                    // Lone "\n" breaks in the reply are turned into platform newlines so the
                    // multiline TextBox shows them as separate lines. A null content empties the
                    // editor, and either way the assignment marks the document dirty.
                    _editor.Text = aiResult?.Replace("\n", Environment.NewLine) ?? "";
                }
                catch (Exception ex)
                {
                    // Network, HTTP status and JSON failures all end here with their message
                    // shown. The editor text is left unchanged.
                    MessageBox.Show($"OpenAI API error:\n{ex.Message}", "API Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Closing in finally ensures the popup goes away, and the window is enabled
                    // again, on success, on an HTTP error status, and on a parse failure.
                    processingForm.Close();
                    Enabled = true;
                }
            }
        }
    }
}
