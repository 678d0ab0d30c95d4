/*
 * A desktop form that collects customer details, a product choice, requested models, add-ons, the
 * interface and Windows version, and three hardware IDs, then turns them into one text report that
 * can be copied or saved as a TXT file. Every input field is read live by BuildInfoText, and each
 * SetInfo call rebuilds the read-only preview box from that report, so the preview always matches
 * what would be saved. Hardware IDs are loaded by RefreshHwids once the form is first shown, and
 * again when Refresh is clicked. Button work runs through RunWithProgress, which shows a bottom
 * progress strip around a synchronous action on the UI thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
namespace NordeTiaLicenseTools
{
/// <summary>
/// Single window that owns all of its controls as readonly fields; the layout is built once in the
/// constructor and never rebuilt.
/// </summary>
internal sealed class HwidForm : Form
{
    /// <summary>
    /// Model groups used by the selection buttons and by the product choice. Entries are matched
    /// case-insensitively against the items of _requestedModels, and an entry with no matching item
    /// is simply skipped.
    /// </summary>
    private static readonly string[] SdcModels = new string[] { "348 H", "348 TB/TS", "MONDIAL t", "512TR", "F355", "F50", "456 GT", "456 M", "F133" };
    private static readonly string[] Wsdc32Models = new string[] { "Mondial", "512TR", "F355", "F50", "360", "360 Challenge", "456 GT", "456 GT RY", "456 MY2002", "456 M", "550 Maranello", "575MM", "ENZO" };
    private static readonly string[] SdxNetModels = new string[] { "Mondial", "512TR", "F355", "F50", "575MM", "ENZO", "612 Scaglietti", "F430", "F430 Spider", "F430 Challenge", "F430 MY08", "F430 MY08 Spider", "F430 Scuderia", "F430 Scuderia Spider", "F430 16M", "F430 ELP", "599 GTB Fiorano", "599 GTO", "California", "F458" };
    private static readonly string[] Sd3Models = new string[] { "612 Scaglietti", "F430 Challenge", "F430 MY08", "599 GTB Fiorano" };
    /// <summary>
    /// Master list and display order of the requested-model checklist; SourceSortKey uses the index
    /// of a model in this array as its sort key.
    /// </summary>
    private static readonly string[] FerrariModels = new string[] { "348 H", "348 TB/TS", "Mondial", "MONDIAL t", "512TR", "F355", "F50", "360", "360 Challenge", "456 GT", "456 GT RY", "456 MY2002", "456 M", "550 Maranello", "F133", "575MM", "ENZO", "612 Scaglietti", "F430", "F430 Spider", "F430 Challenge", "F430 MY08", "F430 MY08 Spider", "F430 Scuderia", "F430 Scuderia Spider", "F430 16M", "F430 ELP", "599 GTB Fiorano", "599 GTO", "California", "F458" };

    private const string SupportEmail = "support@vendor.example";
    /// <summary>
    /// Free-text inputs; their trimmed Text goes straight into both sections of BuildInfoText.
    /// </summary>
    private readonly TextBox _customer = new TextBox();
    private readonly TextBox _email = new TextBox();
    private readonly TextBox _phone = new TextBox();
    private readonly TextBox _country = new TextBox();
    private readonly ComboBox _product = new ComboBox();
    private readonly CheckedListBox _requestedModels = new CheckedListBox();
    private readonly CheckedListBox _addons = new CheckedListBox();
    private readonly ComboBox _vci = new ComboBox();
    private readonly ComboBox _windows = new ComboBox();
    private readonly TextBox _arch = new TextBox();
    /// <summary>
    /// Read-only boxes filled by RefreshHwids. The main box is left empty on failure, while the CPU
    /// and storage boxes hold an error string instead.
    /// </summary>
    private readonly TextBox _hwidBox = new TextBox();
    private readonly TextBox _cpuHwidBox = new TextBox();
    private readonly TextBox _storageHwidBox = new TextBox();
    private readonly TextBox _notes = new TextBox();
    private readonly TextBox _infoBox = new TextBox();
    /// <summary>
    /// Progress strip docked at the bottom of the form, hidden except while RunWithProgress is
    /// running an action.
    /// </summary>
    private readonly Panel _progressPanel = new Panel();
    private readonly ProgressBar _progressBar = new ProgressBar();
    private readonly Label _progressLabel = new Label();

    /// <summary>
    /// Builds a 3-column, 19-row table: a fixed label column, a stretching input column and a fixed
    /// 180-pixel button column. Most inputs span the last two columns.
    /// </summary>
    public HwidForm()
    {
        Text = "SelsaNex Ferrari SDx J2534 - HWID / Customer Info Tool";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 1000);
        MinimumSize = new Size(1180, 900);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        BackColor = Color.White;
        AutoScroll = true;

        // A missing or unreadable icon file is ignored, and the form keeps the default icon.
        try
        {
            Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ferrari.ico"));
        }
        catch
        {
        }

        // Each row's RowStyle is added in the same order as the row numbers 0 through 18, because
        // RowStyles are applied by index. Inserting a row means adding its style in sequence and
        // shifting every later row number.
        TableLayoutPanel root = new TableLayoutPanel();
        root.Dock = DockStyle.Fill;
        root.Padding = new Padding(18, 14, 18, 14);
        root.ColumnCount = 3;
        root.RowCount = 19;
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        Controls.Add(root);
        InstallProgressBar();

        Label title = new Label();
        title.Text = "SelsaNex Ferrari SDx Customer / HWID Information";
        title.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
        title.Dock = DockStyle.Fill;
        title.TextAlign = ContentAlignment.MiddleLeft;
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        root.Controls.Add(title, 0, 0);
        root.SetColumnSpan(title, 3);

        Label subtitle = new Label();
        subtitle.Text = "Use this on the customer PC. Save the TXT and send it to SelsaNex Support: " + SupportEmail;
        subtitle.Dock = DockStyle.Fill;
        subtitle.TextAlign = ContentAlignment.MiddleLeft;
        subtitle.ForeColor = Color.DimGray;
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        root.Controls.Add(subtitle, 0, 1);
        root.SetColumnSpan(subtitle, 3);

        AddRow(root, 2, "Customer name", _customer, 32);
        AddRow(root, 3, "Email", _email, 32);
        AddRow(root, 4, "Phone / WhatsApp", _phone, 32);
        AddRow(root, 5, "Country", _country, 32);

        // DropDownList limits the product to the shared product list, so the text parsed by
        // ApplyProductChoiceToRequest is always one of those entries.
        _product.DropDownStyle = ComboBoxStyle.DropDownList;
        _product.Items.AddRange(LicenseCommon.ProductList);
        _product.SelectedIndex = 0;
        // The handler is attached after SelectedIndex is set to 0, so the initial product does not
        // pre-check any models or add-ons.
        _product.SelectedIndexChanged += delegate { ApplyProductChoiceToRequest(); };
        AddRow(root, 6, "Product", _product, 34);

        // A 205-pixel column width with MultiColumn lays the 31 models out in several columns
        // inside the fixed 205-pixel row.
        ConfigureCheckList(_requestedModels, FerrariModels, 205);
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 205));
        root.Controls.Add(new Label() { Text = "Requested Models", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 7);
        root.Controls.Add(_requestedModels, 1, 7);
        root.Controls.Add(MakeModelButtons(), 2, 7);

        ConfigureCheckList(_addons, new string[]
        {
			"AddOn Help",
			"AddOn Actuators",
			"AddOn Cycles",
			"AddOn Models",
			"AddOn Actuators + Cycles Bundle"
        }, 255);
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
        root.Controls.Add(new Label() { Text = "Requested AddOns / License options", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 8);
        root.Controls.Add(_addons, 1, 8);
        root.SetColumnSpan(_addons, 2);

        // DropDown, unlike DropDownList, lets the user type an interface that is not in the list;
        // BuildInfoText reads whatever Text holds.
        _vci.DropDownStyle = ComboBoxStyle.DropDown;
        _vci.Items.AddRange(new object[] { "Scanmatik 2 Pro", "OpenPort 2.0", "VNCI / PT3G", "VAS6154", "SDconnect C4/C5", "Other J2534" });
        AddRow(root, 9, "VCI / Interface", _vci, 32);

        _windows.DropDownStyle = ComboBoxStyle.DropDown;
        AddWindowsChoices();
        AddRow(root, 10, "Windows", _windows, 32);

        _arch.ReadOnly = true;
        // This reflects the OS bitness, so a 32-bit process on 64-bit Windows still reports
        // 64-bit.
        _arch.Text = Environment.Is64BitOperatingSystem ? "64-bit Windows" : "32-bit Windows";
        AddRow(root, 11, "Architecture", _arch, 32);

        AddHwidRow(root, 12, "Ferrari SDx HWID", _hwidBox);
        AddHwidRow(root, 13, "CPU HWID", _cpuHwidBox);
        AddHwidRow(root, 14, "HDD / SSD HWID", _storageHwidBox);

        FlowLayoutPanel hwidButtons = new FlowLayoutPanel();
        hwidButtons.Dock = DockStyle.Fill;
        hwidButtons.FlowDirection = FlowDirection.LeftToRight;
        hwidButtons.WrapContents = false;
        Button copyBtn = MakeButton("Copy Main HWID", 125);
        Button copyAllIdsBtn = MakeButton("Copy All IDs", 105);
        Button refreshBtn = MakeButton("Refresh", 90);
        // Copies only the main HWID. The CPU and storage IDs go through Copy All IDs.
        copyBtn.Click += delegate
        {
            RunWithProgress("Copying main HWID...", () => {
                // Clipboard.SetText rejects empty text, and the box is empty when the main HWID
                // failed to load.
                if (string.IsNullOrEmpty(_hwidBox.Text))
                {
                    SetInfo("No Ferrari SDx HWID to copy.");
                    return;
                }
                Clipboard.SetText(_hwidBox.Text);
                SetInfo("Ferrari SDx HWID copied to clipboard.");
            });
        };
        // BuildMachineIdText always contains its labels, so the clipboard text is never empty,
        // even when the boxes are.
        copyAllIdsBtn.Click += delegate
        {
            RunWithProgress("Copying machine IDs...", () => {
                Clipboard.SetText(BuildMachineIdText());
                SetInfo("All machine IDs copied to clipboard.");
            });
        };
        // A failed main HWID message replaces the default status; CPU and storage failures show up
        // only inside their boxes.
        refreshBtn.Click += delegate
        {
            RunWithProgress("Refreshing HWID information...", () => {
                SetInfo(RefreshHwids() ?? "HWID information refreshed.");
            });
        };
        hwidButtons.Controls.Add(copyBtn);
        hwidButtons.Controls.Add(copyAllIdsBtn);
        hwidButtons.Controls.Add(refreshBtn);
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        root.Controls.Add(new Label(), 0, 15);
        root.Controls.Add(hwidButtons, 1, 15);
        root.SetColumnSpan(hwidButtons, 2);

        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
        root.Controls.Add(new Label() { Text = "Notes", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft }, 0, 16);
        _notes.Multiline = true;
        _notes.ScrollBars = ScrollBars.Vertical;
        _notes.Dock = DockStyle.Fill;
        root.Controls.Add(_notes, 1, 16);
        root.SetColumnSpan(_notes, 2);

        FlowLayoutPanel actionButtons = new FlowLayoutPanel();
        actionButtons.Dock = DockStyle.Fill;
        actionButtons.FlowDirection = FlowDirection.LeftToRight;
        actionButtons.WrapContents = false;
        Button saveBtn = MakeButton("Save it, and Send to Support", 255);
        Button copyAllBtn = MakeButton("Copy All", 105);
        Button closeBtn = MakeButton("Close", 95);
        saveBtn.Click += SaveInformation;
        copyAllBtn.Click += delegate
        {
            RunWithProgress("Copying all information...", () => {
                Clipboard.SetText(BuildInfoText());
                SetInfo("All information copied to clipboard.");
            });
        };
        // Close runs inside the progress wrapper, so HideProgress still runs in the finally block
        // after the form starts closing.
        closeBtn.Click += delegate { RunWithProgress("Closing HWID tool...", () => Close()); };
        actionButtons.Controls.Add(saveBtn);
        actionButtons.Controls.Add(copyAllBtn);
        actionButtons.Controls.Add(closeBtn);
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        root.Controls.Add(new Label(), 0, 17);
        root.Controls.Add(actionButtons, 1, 17);
        root.SetColumnSpan(actionButtons, 2);

        _infoBox.Dock = DockStyle.Fill;
        _infoBox.Font = new Font("Consolas", 8.5F);
        _infoBox.Multiline = true;
        _infoBox.ReadOnly = true;
        _infoBox.ScrollBars = ScrollBars.Vertical;
        // The only percentage row, so the info box takes all vertical space left over by the
        // fixed-height rows above it.
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(_infoBox, 0, 18);
        root.SetColumnSpan(_infoBox, 3);

        // Gives the info box its content right away. The HWID boxes are still empty at this point,
        // so their report lines are blank.
        SetInfo("Loading HWID information...");
        // The HWIDs are loaded on Shown rather than in the constructor, so the window and its
        // progress strip are visible while the IDs are read.
        Shown += delegate
        {
            RunWithProgress("Loading HWID information...", () => {
                // The default message is used only when RefreshHwids returns null, which means the
                // main HWID was read.
                SetInfo(RefreshHwids() ?? "Send this HWID TXT to SelsaNex Support: " + SupportEmail + ". License file: FerrariSDxJ2534.lic next to NordeTiaSDxJ2534.App.exe.");
            });
        };
    }

    /// <summary>
    /// Fills the Windows combo with the detected name first, then fixed choices. Distinct keeps
    /// first occurrences in order and ignores case, so a detected name equal to a fixed choice
    /// appears once, at the top.
    /// </summary>
    private void AddWindowsChoices()
    {
        string cur = LicenseCommon.CurrentWindowsName();
        foreach (string w in new string[] {
            cur,
            "Windows XP",
            "Windows 7",
            "Windows 8.1",
            "Windows 10",
            "Windows 11",
            "Microsoft Windows NT 6.1.7601.0",
            "Microsoft Windows NT 10.0.19045.0",
            "Microsoft Windows NT 10.0.22000.0",
            "Microsoft Windows NT 10.0.22631.0"
        }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            _windows.Items.Add(w);
        }
        // Setting Text rather than SelectedIndex also works when the combo is editable and the
        // user later types a different value.
        _windows.Text = cur;
    }

    /// <summary>
    /// CheckOnClick toggles an item on a single click. IntegralHeight is false, so the list fills
    /// its docked cell exactly instead of snapping to whole item heights.
    /// </summary>
    private static void ConfigureCheckList(CheckedListBox box, string[] items, int columnWidth)
    {
        box.CheckOnClick = true;
        box.MultiColumn = true;
        box.ColumnWidth = columnWidth;
        box.Dock = DockStyle.Fill;
        box.IntegralHeight = false;
        box.HorizontalScrollbar = false;
        foreach (string item in items)
        {
            box.Items.Add(item, false);
        }
    }

    /// <summary>
    /// Builds the vertical button column beside the model list. Each group button only adds checks
    /// for its group and never unchecks models outside it.
    /// </summary>
    private Control MakeModelButtons()
    {
        FlowLayoutPanel p = new FlowLayoutPanel();
        p.Dock = DockStyle.Fill;
        p.FlowDirection = FlowDirection.TopDown;
        p.WrapContents = false;
        Button selectAll = MakeButton("Select all", 150);
        Button clear = MakeButton("Clear", 150);
        Button common = MakeButton("Common", 150);
        Button sdcBtn = MakeButton("Select Classic", 150);
        Button wsdcBtn = MakeButton("Select OBD2", 150);
        Button sdxNetBtn = MakeButton("Select SDx", 150);
        Button sd3Btn = MakeButton("Select extra", 150);

        // Checks every model, then asks CheckAddon for the named entries; a name that matches no
        // add-on item leaves the add-on list unchanged.
        selectAll.Click += delegate
        {
            SetAll(_requestedModels, true);
            CheckAddon("SDC vehicles source-pack");
            CheckAddon("WSDC32 vehicles source-pack");
            CheckAddon("SDx_NET vehicles source-pack");
            CheckAddon("SD3 vehicles source-pack");
        };
        // Clear is the only model button that also unchecks every add-on.
        clear.Click += delegate
        {
            SetAll(_requestedModels, false);
            SetAll(_addons, false);
        };
        common.Click += delegate
        {
            SelectCommonModels(_requestedModels);
        };
        sdcBtn.Click += delegate
        {
            SelectModelGroup(_requestedModels, SdcModels, true);
            CheckAddon("SDC vehicles source-pack");
        };
        wsdcBtn.Click += delegate
        {
            SelectModelGroup(_requestedModels, Wsdc32Models, true);
            CheckAddon("WSDC32 vehicles source-pack");
        };
        sdxNetBtn.Click += delegate
        {
            SelectModelGroup(_requestedModels, SdxNetModels, true);
            CheckAddon("SDx_NET vehicles source-pack");
        };
        sd3Btn.Click += delegate
        {
            SelectModelGroup(_requestedModels, Sd3Models, true);
            CheckAddon("SD3 vehicles source-pack");
        };

        p.Controls.Add(selectAll);
        p.Controls.Add(clear);
        p.Controls.Add(common);
        p.Controls.Add(sdcBtn);
        p.Controls.Add(wsdcBtn);
        p.Controls.Add(sdxNetBtn);
        p.Controls.Add(sd3Btn);
        return p;
    }

    /// <summary>
    /// Replaces the current selection instead of adding to it. Everything is unchecked first, then
    /// only the five listed names are checked, matched case-insensitively.
    /// </summary>
    private static void SelectCommonModels(CheckedListBox box)
    {
        SetAll(box, false);
        string[] common = new string[] { "360", "360 Challenge", "F355", "550 Maranello", "575MM" };
        for (int i = 0; i < box.Items.Count; i++)
        {
            string item = Convert.ToString(box.Items[i]);
            if (common.Any(x => string.Equals(x, item, StringComparison.OrdinalIgnoreCase)))
            {
                box.SetItemChecked(i, true);
            }
        }
    }

    private static void SetAll(CheckedListBox box, bool state)
    {
        for (int i = 0; i < box.Items.Count; i++)
            box.SetItemChecked(i, state);
    }

    /// <summary>
    /// Sets every item whose text appears in the group to the given state, ignoring case. Items
    /// outside the group keep their state, so repeated calls accumulate.
    /// </summary>
    private static void SelectModelGroup(CheckedListBox box, string[] group, bool state)
    {
        for (int i = 0; i < box.Items.Count; i++)
        {
            string item = Convert.ToString(box.Items[i]);
            if (group.Any(x => string.Equals(x, item, StringComparison.OrdinalIgnoreCase)))
                box.SetItemChecked(i, state);
        }
    }

    /// <summary>
    /// Returns the position of the model in FerrariModels, ignoring case, or 9999 for an unknown
    /// name so unknowns sort after every listed model. For example, "f355" gives 5.
    /// </summary>
    private static int SourceSortKey(string model)
    {
        for (int i = 0; i < FerrariModels.Length; i++)
        {
            if (string.Equals(FerrariModels[i], model, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return 9999;
    }

    /// <summary>
    /// Maps the chosen product text to model and add-on checks by lowercase substring tests.
    /// Several tests can match one product, and each match adds its own checks.
    /// </summary>
    private void ApplyProductChoiceToRequest()
    {
        string p = (_product.Text ?? string.Empty).ToLowerInvariant();
        // Only the add-ons are reset here. Models checked by an earlier product or by hand stay
        // checked, so switching products adds model groups on top of the current selection.
        SetAll(_addons, false);
        if (p.Contains("sdc vehicles"))
        {
            SelectModelGroup(_requestedModels, SdcModels, true);
            CheckAddon("SDC vehicles source-pack");
        }
        if (p.Contains("wsdc32 vehicles"))
        {
            SelectModelGroup(_requestedModels, Wsdc32Models, true);
            CheckAddon("WSDC32 vehicles source-pack");
        }
        if (p.Contains("sdx_net vehicles") || p.Contains("sdx net vehicles"))
        {
            SelectModelGroup(_requestedModels, SdxNetModels, true);
            CheckAddon("SDx_NET vehicles source-pack");
        }
        if (p.Contains("sd3 vehicles"))
        {
            SelectModelGroup(_requestedModels, Sd3Models, true);
            CheckAddon("SD3 vehicles source-pack");
        }
        if (p.Contains("help"))
            CheckAddon("AddOn Help");
        // The bundle test comes first because "actuators + cycles" also contains "actuators" and
        // "cycles". The else branch keeps the single add-ons from being checked a second time on
        // their own.
        if (p.Contains("actuators + cycles"))
        {
            CheckAddon("AddOn Actuators + Cycles Bundle");
            CheckAddon("AddOn Actuators");
            CheckAddon("AddOn Cycles");
        }
        else
        {
            if (p.Contains("actuators"))
                CheckAddon("AddOn Actuators");
            if (p.Contains("cycles"))
                CheckAddon("AddOn Cycles");
        }
        if (p.Contains("addon models"))
            CheckAddon("AddOn Models");
        // Runs last and checks every model. Any product text containing "pro" anywhere, for
        // example "Product PRO" lowercased to "product pro", reaches this branch and widens every
        // earlier selection.
        if (p.Contains("pro"))
        {
            SetAll(_requestedModels, true);
            CheckAddon("SDC vehicles source-pack");
            CheckAddon("WSDC32 vehicles source-pack");
            CheckAddon("SDx_NET vehicles source-pack");
            CheckAddon("AddOn Help");
            CheckAddon("AddOn Actuators");
            CheckAddon("AddOn Cycles");
            CheckAddon("AddOn Models");
        }
    }

    /// <summary>
    /// Checks, and never unchecks, every add-on whose text equals the name, ignoring case. A name
    /// with no matching item leaves the list unchanged.
    /// </summary>
    private void CheckAddon(string name)
    {
        for (int i = 0; i < _addons.Items.Count; i++)
        {
            if (string.Equals(Convert.ToString(_addons.Items[i]), name, StringComparison.OrdinalIgnoreCase))
                _addons.SetItemChecked(i, true);
        }
    }

    private static Button MakeButton(string text, int width)
    {
        Button b = new Button();
        b.Text = text;
        b.Width = width;
        b.Height = 26;
        b.FlatStyle = FlatStyle.System;
        b.Margin = new Padding(0, 1, 8, 1);
        return b;
    }

    /// <summary>
    /// Adds the row's RowStyle and then its controls, so the caller must pass rows in increasing
    /// order for styles and rows to line up by index.
    /// </summary>
    private static void AddRow(TableLayoutPanel root, int row, string label, Control control, int height)
    {
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        root.Controls.Add(new Label() { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        control.Dock = DockStyle.Fill;
        root.Controls.Add(control, 1, row);
        root.SetColumnSpan(control, 2);
    }

    /// <summary>
    /// Same layout as AddRow, but the box is made read-only with a bold monospace font so IDs can
    /// be read character by character.
    /// </summary>
    private static void AddHwidRow(TableLayoutPanel root, int row, string label, TextBox box)
    {
        box.ReadOnly = true;
        box.Font = new Font("Consolas", 10F, FontStyle.Bold);
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        root.Controls.Add(new Label() { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        box.Dock = DockStyle.Fill;
        root.Controls.Add(box, 1, row);
        root.SetColumnSpan(box, 2);
    }

    /// <summary>
    /// Builds the strip once. It starts hidden, and a marquee speed of 0 keeps the bar from
    /// animating while it is not shown.
    /// </summary>
    private void InstallProgressBar()
    {
        _progressPanel.Dock = DockStyle.Bottom;
        _progressPanel.Height = 34;
        _progressPanel.Visible = false;
        _progressPanel.Padding = new Padding(8, 5, 8, 5);
        _progressPanel.BackColor = Color.WhiteSmoke;
        _progressLabel.Dock = DockStyle.Left;
        _progressLabel.Width = 260;
        _progressLabel.TextAlign = ContentAlignment.MiddleLeft;
        _progressBar.Dock = DockStyle.Fill;
        _progressBar.Style = ProgressBarStyle.Marquee;
        _progressBar.MarqueeAnimationSpeed = 0;
        _progressPanel.Controls.Add(_progressBar);
        _progressPanel.Controls.Add(_progressLabel);
        Controls.Add(_progressPanel);
        _progressPanel.BringToFront();
    }

    /// <summary>
    /// The action that follows runs synchronously on the UI thread, so the explicit Refresh calls
    /// and DoEvents make the strip paint before the UI thread gets busy.
    /// </summary>
    private void ShowProgress(string message)
    {
        _progressLabel.Text = message;
        _progressBar.MarqueeAnimationSpeed = 35;
        _progressPanel.Visible = true;
        _progressPanel.BringToFront();
        UseWaitCursor = true;
        _progressPanel.Refresh();
        _progressLabel.Refresh();
        _progressBar.Refresh();
        Application.DoEvents();
    }

    /// <summary>
    /// Stops the marquee and restores the cursor. DoEvents lets the hidden strip repaint before
    /// control returns to the caller.
    /// </summary>
    private void HideProgress()
    {
        _progressBar.MarqueeAnimationSpeed = 0;
        _progressPanel.Visible = false;
        UseWaitCursor = false;
        Application.DoEvents();
    }

    /// <summary>
    /// The finally block hides the strip even when the action throws; the exception still reaches
    /// the caller, which is how SaveInformation gets to its catch.
    /// </summary>
    private void RunWithProgress(string message, Action action)
    {
        ShowProgress(message);
        try
        {
            action();
        }
        finally
        {
            HideProgress();
        }
    }

    /// <summary>
    /// Returns the main HWID failure message, or null when the main HWID was read.
    /// </summary>
    private string RefreshHwids()
    {
        string error = null;
        try
        {
            _hwidBox.Text = LicenseCommon.CurrentHwid();
        }
        catch (Exception ex)
        {
            _hwidBox.Text = string.Empty;
            // The caller shows this in place of its own status, once all three boxes are read.
            error = "Failed to generate main HWID: " + ex.Message;
        }

        // Each ID is read in its own try, so a CPU or disk failure does not stop the other reads.
        // The error text is kept in the box, so it appears in the copied and saved report.
        try
        {
            _cpuHwidBox.Text = LicenseCommon.CurrentCpuHwid();
        }
        catch (Exception ex)
        {
            _cpuHwidBox.Text = "CPU-HWID-ERROR: " + ex.Message;
        }

        try
        {
            _storageHwidBox.Text = LicenseCommon.CurrentStorageHwid();
        }
        catch (Exception ex)
        {
            _storageHwidBox.Text = "DISK-HWID-ERROR: " + ex.Message;
        }
        return error;
    }

    /// <summary>
    /// Three labelled lines with no trailing newline; an empty box still gives its label.
    /// </summary>
    private string BuildMachineIdText()
    {
        return "Ferrari SDx HWID: " + _hwidBox.Text.Trim() + Environment.NewLine
             + "CPU HWID: " + _cpuHwidBox.Text.Trim() + Environment.NewLine
             + "HDD / SSD HWID: " + _storageHwidBox.Text.Trim();
    }

    /// <summary>
    /// Builds the report as a readable section followed by an [AUTOFILL] section of key=value
    /// lines, from the same trimmed field values.
    /// </summary>
    private string BuildInfoText()
    {
        // CheckedItems follows list order, so the models come out in FerrariModels order, joined
        // with ", ".
        string requested = string.Join(", ", _requestedModels.CheckedItems.Cast<object>().Select(x => Convert.ToString(x)).ToArray());
        string addons = string.Join(", ", _addons.CheckedItems.Cast<object>().Select(x => Convert.ToString(x)).ToArray());

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("SelsaNex Ferrari SDx Customer / HWID Information");
        sb.AppendLine("Support email: " + SupportEmail);
        sb.AppendLine("Send saved HWID TXT to: " + SupportEmail);
        sb.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine();
        sb.AppendLine("Customer name: " + _customer.Text.Trim());
        sb.AppendLine("Email: " + _email.Text.Trim());
        sb.AppendLine("Phone / WhatsApp: " + _phone.Text.Trim());
        sb.AppendLine("Country: " + _country.Text.Trim());
        sb.AppendLine("Product: " + _product.Text.Trim());
        sb.AppendLine("Requested Models: " + requested);
        sb.AppendLine("Requested AddOns / License options / PRO included features: " + addons);
        sb.AppendLine("VCI / Interface: " + _vci.Text.Trim());
        sb.AppendLine("Windows: " + _windows.Text.Trim());
        sb.AppendLine("Architecture: " + _arch.Text.Trim());
        sb.AppendLine("Ferrari SDx HWID: " + _hwidBox.Text.Trim());
        sb.AppendLine("CPU HWID: " + _cpuHwidBox.Text.Trim());
        sb.AppendLine("HDD / SSD HWID: " + _storageHwidBox.Text.Trim());
        // The notes are written after the header line, keeping their own line breaks, and are left
        // out when they are blank.
        sb.AppendLine("Notes:");
        if (!string.IsNullOrWhiteSpace(_notes.Text))
            sb.AppendLine(_notes.Text.Trim());

        sb.AppendLine();
        // One key=value per line; Notes is last in this section, so multi-line notes cannot break
        // the key lines before it.
        sb.AppendLine("[AUTOFILL]");
        sb.AppendLine("SupportEmail=" + SupportEmail);
        sb.AppendLine("CustomerName=" + _customer.Text.Trim());
        sb.AppendLine("Email=" + _email.Text.Trim());
        sb.AppendLine("PhoneWhatsApp=" + _phone.Text.Trim());
        sb.AppendLine("Country=" + _country.Text.Trim());
        sb.AppendLine("Product=" + _product.Text.Trim());
        // LicenseRequest repeats the product text under a second key.
        sb.AppendLine("LicenseRequest=" + _product.Text.Trim());
        sb.AppendLine("RequestedModels=" + requested);
        sb.AppendLine("RequestedAddOns=" + addons);
        sb.AppendLine("VCIInterface=" + _vci.Text.Trim());
        sb.AppendLine("Windows=" + _windows.Text.Trim());
        sb.AppendLine("Architecture=" + _arch.Text.Trim());
        sb.AppendLine("FerrariSDxHWID=" + _hwidBox.Text.Trim());
        sb.AppendLine("CPUHWID=" + _cpuHwidBox.Text.Trim());
        sb.AppendLine("HddSsdHWID=" + _storageHwidBox.Text.Trim());
        sb.AppendLine("Notes:");
        if (!string.IsNullOrWhiteSpace(_notes.Text))
            sb.AppendLine(_notes.Text.Trim());
        return sb.ToString();
    }

    /// <summary>
    /// Suggests a file name from the customer name, the first eight HWID characters and the current
    /// minute, then writes the report as UTF-8.
    /// </summary>
    private void SaveInformation(object sender, EventArgs e)
    {
        using (SaveFileDialog sfd = new SaveFileDialog())
        {
            sfd.Title = "Save it, and Send to SelsaNex Support";
            sfd.Filter = "Text file (*.txt)|*.txt|All files (*.*)|*.*";
            // Keeps only letters, digits, '-' and '_'. For example, "Jo Ann!" becomes "JoAnn",
            // while "!!!" filters to empty and falls back to "Customer" on the next check.
            string customer = string.IsNullOrWhiteSpace(_customer.Text) ? "Customer" : new string(_customer.Text.Trim().Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray());
            if (string.IsNullOrWhiteSpace(customer))
                customer = "Customer";
            // Keeps letters and digits and cuts to 8. For example, "AB12-CD34-EF56" becomes
            // "AB12CD34EF56" and then "AB12CD34"; an empty main box leaves an empty part between
            // the underscores.
            string shortHwid = new string((_hwidBox.Text ?? string.Empty).Where(ch => char.IsLetterOrDigit(ch)).ToArray()).Trim();
            if (shortHwid.Length > 8)
                shortHwid = shortHwid.Substring(0, 8);
            sfd.FileName = "FerrariSDx_HwidInfo_" + customer + "_" + shortHwid + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".txt";

            // Cancel returns before anything is written.
            if (sfd.ShowDialog(this) != DialogResult.OK)
                return;

            // The success box is inside the try, so a write failure skips it and shows the error
            // box instead.
            try
            {
                RunWithProgress("Saving HWID information...", () => {
                    File.WriteAllText(sfd.FileName, BuildInfoText(), Encoding.UTF8);
                    SetInfo("Information saved: " + sfd.FileName);
                });
                MessageBox.Show(this, "Saved:" + Environment.NewLine + sfd.FileName + Environment.NewLine + Environment.NewLine + "Send this TXT to SelsaNex Support:" + Environment.NewLine + SupportEmail, "Save it, and Send to SelsaNex Support", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                SetInfo("Save failed: " + ex.Message);
                MessageBox.Show(this, ex.Message, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Rewrites the whole preview box with a timestamped status line, a blank line and the full
    /// current report, so every status change also refreshes the report.
    /// </summary>
    private void SetInfo(string message)
    {
        string time = DateTime.Now.ToString("HH:mm:ss");
        _infoBox.Text = time + "  " + message + Environment.NewLine + Environment.NewLine + BuildInfoText();
        // Clearing the selection at position 0 keeps the box scrolled to the status line at the
        // top.
        _infoBox.SelectionStart = 0;
        _infoBox.SelectionLength = 0;
    }
}
}
