using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ModbusTool
{
    internal sealed class AboutForm : Form
    {
        internal AboutForm()
        {
            SuspendLayout();
            // Scaling stays off while the fixed pixel sizes below are assigned. At the end it
            // switches to DPI mode with a 96-DPI baseline, so those sizes count as 96-DPI values
            // and are scaled once when layout resumes.
            AutoScaleMode = AutoScaleMode.None;
            Name = "aboutForm";
            Text = "O aplikaci a licence · ModbusTool";
            Icon = Branding.LoadIcon();
            Font = new Font("Segoe UI", 10.0F);
            ForeColor = MainForm.Ink;
            BackColor = Color.White;
            ClientSize = new Size(740, 700);
            MinimumSize = new Size(580, 640);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Name = "aboutLayout",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 9,
                Padding = new Padding(18),
                AutoScroll = true
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F));
            // Rows 0 to 6 fit their content, and row 7 (the license box) takes all remaining
            // height through the 100% row. Row 8 (the close button) also fits its content, which
            // keeps it at the bottom; AutoScroll lets the content scroll when the window is too
            // small for the autosized rows.
            for (int index = 0; index < 7; index++)
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);

            layout.Controls.Add(Branding.CreateAboutBrand(), 0, 0);
            layout.Controls.Add(new Label
            {
                Name = "aboutProductLabel",
                Text = "ModbusTool " + AppInfo.Version,
                Font = new Font("Consolas", 16.0F, FontStyle.Bold),
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8)
            }, 0, 1);
            layout.Controls.Add(new Label
            {
                Name = "aboutCompanyLabel",
                Text = AppInfo.Company + Environment.NewLine + AppInfo.Copyright,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 10)
            }, 0, 2);
            layout.Controls.Add(new Label
            {
                Name = "aboutFeaturesLabel",
                Text = "Freeware pro osobní i firemní použití podle níže uvedených podmínek.\r\n" +
                    "Modbus TCP / RTU přes RS485 · pouze čtení FC01–FC04.",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8)
            }, 0, 3);
            layout.Controls.Add(new Label
            {
                Name = "aboutRuntimeLabel",
                Text = "Pro Windows s .NET Framework 4.8. Bez instalace.",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8)
            }, 0, 4);
            LinkLabel webLink = new LinkLabel
            {
                Name = "aboutWebsiteLink",
                Text = AppInfo.Website,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 12),
                LinkColor = MainForm.Blue
            };
            // Opens the link through the shell so the system's default handler receives the URL;
            // UseShellExecute is required for a URL, which is not an executable path. Any failure,
            // such as no registered handler, is shown to the user instead of escaping the click
            // handler.
            webLink.LinkClicked += (sender, e) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo(AppInfo.Website)
                    {
                        UseShellExecute = true
                    });
                }
                catch (Exception exception)
                {
                    MessageBox.Show(this,
                        "Webovou stránku se nepodařilo otevřít.\r\n" + exception.Message,
                        "ModbusTool", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            };
            layout.Controls.Add(webLink, 0, 5);
            layout.Controls.Add(new Label
            {
                Name = "aboutLicenseHeading",
                Text = "Podmínky použití – freeware",
                Font = new Font("Segoe UI", 10.0F, FontStyle.Bold),
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 6)
            }, 0, 6);
            // Normalises line endings. CRLF and lone CR become LF first, then every LF becomes
            // CRLF, because the multiline TextBox breaks lines only on CRLF. For example,
            // "a\rb\nc" becomes "a\r\nb\r\nc". Replacing CRLF first stops one "\r\n" from turning
            // into two breaks.
            string licenseText = AppInfo.LoadLicenseText()
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Replace("\n", "\r\n");
            TextBox licenseBox = new TextBox
            {
                Name = "aboutLicenseText",
                Text = licenseText,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                ForeColor = MainForm.Ink,
                Font = new Font("Segoe UI", 9.0F),
                Margin = Padding.Empty
            };
            layout.Controls.Add(licenseBox, 0, 7);

            FlowLayoutPanel actions = MainForm.Flow();
            actions.FlowDirection = FlowDirection.RightToLeft;
            actions.Margin = new Padding(0, 12, 0, 0);
            Button closeButton = MainForm.ActionButton("closeAboutButton", "Zavřít", 105, true);
            // With DialogResult set, a click closes the form when it is shown modally. Making the
            // same button both AcceptButton and CancelButton means Enter and Escape also close it.
            closeButton.DialogResult = DialogResult.Cancel;
            actions.Controls.Add(closeButton);
            layout.Controls.Add(actions, 0, 8);
            AcceptButton = closeButton;
            CancelButton = closeButton;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96.0F, 96.0F);
            ResumeLayout(true);
        }
    }
}
