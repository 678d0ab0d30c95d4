/*
 * Tests drive HwidForm the way a user would: they find buttons by their exact text, click them,
 * and read the form's private fields through reflection to check the model and add-on lists, the
 * ID boxes, the clipboard and saved files. Test parallelization is turned off because the tests
 * share the clipboard and Application.OpenForms. Modal file and message dialogs are answered from
 * a WinForms timer, which still ticks while the dialog's loop runs. The last test runs the
 * program's own entry point on an STA thread to check that Close ends Application.Run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NordeTiaLicenseTools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test drives the form as the program creates it, by the texts of its buttons.
/// </summary>
public class HwidFormTests
{
    /// <summary>
    /// Looks up a non-public instance or static field of HwidForm by name; pass null as form for
    /// static fields such as the model arrays. A misspelt name makes GetField return null, so the
    /// call throws.
    /// </summary>
    private static T Field<T>(object form, string name)
    {
        return (T)typeof(HwidForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(form);
    }

    /// <summary>
    /// Depth-first search that returns the first ButtonBase whose Text equals text exactly, or null
    /// when there is none; each control is checked before its children.
    /// </summary>
    private static Control Find(Control parent, string text)
    {
        foreach (Control c in parent.Controls)
        {
            // A non-matching control is searched recursively, so buttons nested in panels are
            // found.
            Control found = c.Text == text && c is ButtonBase ? c : Find(c, text);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// The cast throws if the match is a check box or radio button, and PerformClick only raises
    /// Click on a visible, enabled button, which is why clicking tests use ShownForm.
    /// </summary>
    private static void Click(Control parent, string text)
    {
        ((Button)Find(parent, text)).PerformClick();
    }

    /// <summary>
    /// Returns the checked item texts in list order; every item must be a string or the cast
    /// throws.
    /// </summary>
    private static string[] Checked(HwidForm form, string list)
    {
        return Field<CheckedListBox>(form, list).CheckedItems.Cast<string>().ToArray();
    }

    /// <summary>
    /// Showing the form makes its controls visible so clicks take effect; callers dispose it
    /// through using.
    /// </summary>
    private static HwidForm ShownForm()
    {
        HwidForm form = new HwidForm();
        form.Show();
        return form;
    }

    [Fact]
    public void StartShowsFirstProductNothingTickedDetectedWindowsAndPreview()
    {
        // The form is never shown, so this checks only the state the constructor sets up.
        using (HwidForm form = new HwidForm())
        {
            ComboBox product = Field<ComboBox>(form, "_product");
            Assert.Equal(LicenseCommon.ProductList, product.Items.Cast<string>());
            Assert.Equal(0, product.SelectedIndex);
            Assert.Empty(Checked(form, "_requestedModels"));
            Assert.Empty(Checked(form, "_addons"));

            ComboBox windows = Field<ComboBox>(form, "_windows");
            string detected = LicenseCommon.CurrentWindowsName();
            Assert.Equal(detected, windows.Items[0]);
            Assert.Equal(detected, windows.Text);
            // Ignoring case, the detected name occurs just once, so it is not duplicated by any
            // preset entry.
            Assert.Single(windows.Items.Cast<string>(), w => string.Equals(w, detected, StringComparison.OrdinalIgnoreCase));

            TextBox info = Field<TextBox>(form, "_infoBox");
            TableLayoutPanel root = (TableLayoutPanel)info.Parent;
            Assert.True(info.ReadOnly);
            // The info box sits in a later row of the root table than the panel that holds Close.
            Assert.True(root.GetRow(info) > root.GetRow(Find(form, "Close").Parent));
            Assert.Contains("Product: " + LicenseCommon.ProductList[0], info.Text);
        }
    }

    [Fact]
    public void ProductChoiceTicksItsModelsAndAddons()
    {
        using (HwidForm form = ShownForm())
        {
            ComboBox product = Field<ComboBox>(form, "_product");
            // Clear runs before each product so ticks left by the previous product cannot satisfy
            // the check.
            foreach (string name in LicenseCommon.ProductList.Skip(1))
            {
                Click(form, "Clear");
                product.SelectedItem = name;
                Assert.True(Checked(form, "_requestedModels").Length + Checked(form, "_addons").Length > 0, name);
            }

            Click(form, "Clear");
            product.SelectedItem = "SDC vehicles source-pack";
            Assert.Equal(Field<string[]>(null, "SdcModels").OrderBy(m => m), Checked(form, "_requestedModels").OrderBy(m => m));
            // Nothing is cleared between these choices, so the add-on assertions show that each
            // product replaces the add-on ticks: the bundle entry from the previous step is gone
            // once PRO is chosen.
            product.SelectedItem = "AddOn Actuators + Cycles Bundle";
            Assert.Equal(new[] { "AddOn Actuators", "AddOn Cycles", "AddOn Actuators + Cycles Bundle" }, Checked(form, "_addons"));
            product.SelectedItem = "PRO license";
            Assert.Equal(Field<string[]>(null, "FerrariModels"), Checked(form, "_requestedModels"));
            Assert.Equal(new[] { "AddOn Help", "AddOn Actuators", "AddOn Cycles", "AddOn Models" }, Checked(form, "_addons"));
            product.SelectedIndex = 0;
            Assert.Empty(Checked(form, "_addons"));
        }
    }

    [Fact]
    public void IdsAreShownKeptOnRefreshAndCopied()
    {
        using (HwidForm form = ShownForm())
        {
            // The three IDs must all differ and each must be hex groups of four joined by dashes.
            string[] ids = { LicenseCommon.CurrentHwid(), LicenseCommon.CurrentCpuHwid(), LicenseCommon.CurrentStorageHwid() };
            Func<string[]> boxes = () => new[] { "_hwidBox", "_cpuHwidBox", "_storageHwidBox" }.Select(b => Field<TextBox>(form, b).Text).ToArray();
            Assert.Equal(ids, boxes());
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4})+$", ids[0]);
            Assert.Equal(3, ids.Distinct().Count());

            // Refresh recomputes from the same machine, so the boxes keep their values.
            Click(form, "Refresh");
            Assert.Equal(ids, boxes());
            Click(form, "Copy Main HWID");
            Assert.Equal(ids[0], Clipboard.GetText());
            Click(form, "Copy All IDs");
            // Three lines joined by Environment.NewLine, with no newline after the last.
            Assert.Equal("Ferrari SDx HWID: " + ids[0] + Environment.NewLine + "CPU HWID: " + ids[1] + Environment.NewLine + "HDD / SSD HWID: " + ids[2], Clipboard.GetText());

            // With the box emptied the copy reports a message instead, so Copy Main HWID reads the
            // box rather than recomputing.
            Field<TextBox>(form, "_hwidBox").Text = string.Empty;
            Click(form, "Copy Main HWID");
            Assert.Contains("No Ferrari SDx HWID to copy.", Field<TextBox>(form, "_infoBox").Text);
        }
    }

    [Fact]
    public void ModelButtonsAddTheirGroupsCommonAllAndClear()
    {
        using (HwidForm form = ShownForm())
        {
            string[] expected = new string[0];
            // Each button adds its group to what is already ticked, so the expected set is a
            // running union, compared sorted.
            foreach (string[] step in new[] { new[] { "Select extra", "Sd3Models" }, new[] { "Select Classic", "SdcModels" }, new[] { "Select OBD2", "Wsdc32Models" }, new[] { "Select SDx", "SdxNetModels" } })
            {
                Click(form, step[0]);
                expected = expected.Union(Field<string[]>(null, step[1])).ToArray();
                Assert.Equal(expected.OrderBy(m => m), Checked(form, "_requestedModels").OrderBy(m => m));
            }

            // The first add-on stays ticked after Common, so Common changes only the model list,
            // which it replaces with five models in list order.
            Field<CheckedListBox>(form, "_addons").SetItemChecked(0, true);
            Click(form, "Common");
            Assert.Equal(new[] { "F355", "360", "360 Challenge", "550 Maranello", "575MM" }, Checked(form, "_requestedModels"));
            Assert.Single(Checked(form, "_addons"));
            Click(form, "Select all");
            Assert.Equal(Field<string[]>(null, "FerrariModels"), Checked(form, "_requestedModels"));
            Click(form, "Clear");
            Assert.Empty(Checked(form, "_requestedModels"));
            Assert.Empty(Checked(form, "_addons"));
        }
    }

    [Fact]
    public void CopyAllPutsEachFieldInTheReportAndAutofillWithNotesLast()
    {
        using (HwidForm form = ShownForm())
        {
            // Leading and trailing spaces are expected to be trimmed in both parts of the report.
            Field<TextBox>(form, "_customer").Text = " Jo Ann ";
            Field<TextBox>(form, "_email").Text = "jo@example.com";
            Field<TextBox>(form, "_phone").Text = "+1 555";
            Field<TextBox>(form, "_country").Text = "Italy";
            Field<ComboBox>(form, "_product").SelectedItem = "AddOn Help";
            Click(form, "Common");
            Field<ComboBox>(form, "_vci").Text = "Other J2534";
            Field<TextBox>(form, "_notes").Text = "first" + Environment.NewLine + "second";
            Click(form, "Copy All");

            string[] lines = Clipboard.GetText().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // The line "[AUTOFILL]" splits the report into labelled lines before it and key=value
            // lines after it; each field must appear in both parts.
            int autofill = Array.IndexOf(lines, "[AUTOFILL]");
            string hwid = LicenseCommon.CurrentHwid();
            foreach (string[] f in new[]
            {
                new[] { "Customer name: ", "CustomerName=", "Jo Ann" }, new[] { "Email: ", "Email=", "jo@example.com" },
                new[] { "Phone / WhatsApp: ", "PhoneWhatsApp=", "+1 555" }, new[] { "Country: ", "Country=", "Italy" },
                new[] { "Product: ", "LicenseRequest=", "AddOn Help" }, new[] { "Requested Models: ", "RequestedModels=", "F355, 360, 360 Challenge, 550 Maranello, 575MM" },
                new[] { "Requested AddOns / License options / PRO included features: ", "RequestedAddOns=", "AddOn Help" },
                new[] { "VCI / Interface: ", "VCIInterface=", "Other J2534" }, new[] { "Ferrari SDx HWID: ", "FerrariSDxHWID=", hwid }
            })
            {
                Assert.Contains(f[0] + f[2], lines.Take(autofill));
                Assert.Contains(f[1] + f[2], lines.Skip(autofill));
            }
            // The final empty element comes from the newline that ends the report after the last
            // note line.
            Assert.Equal(new[] { "Notes:", "first", "second", "" }, lines.Skip(lines.Length - 4));

            // Whitespace-only notes leave just the "Notes:" heading and its newline at the end.
            Field<TextBox>(form, "_notes").Text = " \t ";
            Click(form, "Copy All");
            Assert.EndsWith(Environment.NewLine + "Notes:" + Environment.NewLine, Clipboard.GetText());
        }
    }

    /// <summary>
    /// Clicks Save and answers the file dialog from a timer: with folder null it cancels, else it
    /// saves the proposed name into folder and accepts the message box. Returns the proposed name.
    /// </summary>
    private static string Save(HwidForm form, string folder)
    {
        // Set from the first dialog; once it is set, every other open form on later ticks is taken
        // to be the message box and gets OK.
        string proposed = null;
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 200 };
        timer.Tick += delegate
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
            {
                if (proposed != null)
                {
                    Click(open, "OK");
                    continue;
                }
                // The file name box is the top-level combo box whose text ends in ".txt".
                ComboBox name = open.Controls.OfType<ComboBox>().First(c => c.Text.EndsWith(".txt"));
                proposed = name.Text;
                if (folder == null)
                {
                    Click(open, "Cancel");
                    continue;
                }
                // Typing the full path into the name box makes the dialog save into the given
                // folder.
                name.Text = Path.Combine(folder, proposed);
                Click(open, "Save");
            }
        };
        timer.Start();
        // Blocks until the dialogs close, so the timer can be disposed right after.
        Click(form, "Save it, and Send to Support");
        timer.Dispose();
        return proposed;
    }

    [Fact]
    public void SaveProposesTheNameAndWritesTheReportWithBom()
    {
        // A fresh temp folder per run, deleted recursively in finally even when an assertion
        // fails.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            using (HwidForm form = ShownForm())
            {
                // With the customer box empty the proposed name uses "Customer".
                Assert.StartsWith("FerrariSDx_HwidInfo_Customer_", Save(form, null));
                Field<TextBox>(form, "_customer").Text = "Jo Ann!";
                string name = Save(form, folder);
                // Spaces and punctuation are dropped from the customer text; the HWID part is its
                // first eight hex digits with dashes removed, e.g. "AB12-CD34-EF56-7890" gives
                // "AB12CD34", followed by groups of eight and four digits.
                Assert.Matches("^FerrariSDx_HwidInfo_JoAnn_" + LicenseCommon.CurrentHwid().Replace("-", "").Substring(0, 8) + @"_\d{8}_\d{4}\.txt$", name);
                string path = Path.Combine(folder, name);
                // The file starts with the UTF-8 byte order mark EF BB BF.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(path).Take(3));
                Assert.Contains("Customer name: Jo Ann!", File.ReadAllText(path));
                Assert.Contains("Information saved: " + path, Field<TextBox>(form, "_infoBox").Text);
            }
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void CloseEndsTheProgramsMessageLoop()
    {
        // Main runs on its own STA thread, as WinForms requires; the timer clicks Close from
        // inside that thread's message loop once the form is open.
        Thread program = new Thread(() =>
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 200 };
            timer.Tick += delegate
            {
                timer.Stop();
                Click(Application.OpenForms.OfType<HwidForm>().Single(), "Close");
            };
            timer.Start();
            // The entry point is Main, which takes no parameters, so it is invoked with null
            // arguments and returns only when Application.Run ends.
            typeof(HwidForm).Assembly.EntryPoint.Invoke(null, null);
            timer.Dispose();
        });
        // As a background thread, a hung loop cannot keep the test process alive after the
        // 30-second Join fails the test.
        program.IsBackground = true;
        program.SetApartmentState(ApartmentState.STA);
        program.Start();
        Assert.True(program.Join(TimeSpan.FromSeconds(30)), "Application.Run did not return after Close.");
    }
}
