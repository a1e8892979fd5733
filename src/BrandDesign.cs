/*
 * Supplies the application's shared look: fixed palette colors, the icon and logo read from
 * embedded resources, factories that build header controls from nested TableLayoutPanels, a menu
 * color table, and two control subclasses. Both header factories call CreateLogo, which loads a
 * fresh bitmap each time and frees it with its PictureBox. BrandedTabControl owner-draws its tabs,
 * sizes them by DPI and redraws the pane outline after base painting. BrandedField frames one
 * input and colors its border by focus.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ModbusTool
{
    internal static class Branding
    {
        /// <summary>
        /// Each color is parsed once at type initialization and shared by the factories, the menu
        /// color table and the paint code. HeaderLabel picks Muted for regular text and Ink for any
        /// other style.
        /// </summary>
        internal static readonly Color Ink = ColorTranslator.FromHtml("#202B3B");
        internal static readonly Color Muted = ColorTranslator.FromHtml("#586779");
        internal static readonly Color Blue = ColorTranslator.FromHtml("#2457EC");
        internal static readonly Color Background = ColorTranslator.FromHtml("#F4F6F9");
        internal static readonly Color Border = ColorTranslator.FromHtml("#CDD6E3");
        internal static readonly Color CardBorder = ColorTranslator.FromHtml("#C3CDDD");
        internal static readonly Color Selection = ColorTranslator.FromHtml("#DFE8FF");
        internal static readonly Color Alternate = ColorTranslator.FromHtml("#F7F9FC");
        internal static readonly Color HeaderBackground = ColorTranslator.FromHtml("#F0F4F8");
        internal static readonly Color HeaderText = ColorTranslator.FromHtml("#50657E");

        /// <summary>
        /// Returns a clone so the icon outlives the resource stream and the source Icon, which the
        /// using blocks dispose. The caller owns the result.
        /// </summary>
        internal static Icon LoadIcon()
        {
            using (Stream stream = OpenResource("ModbusTool.Brand.Icon.ico"))
            using (Icon source = new Icon(stream))
            {
                return (Icon)source.Clone();
            }
        }

        /// <summary>
        /// Image.FromStream needs its stream open for the image's lifetime, so the pixels are
        /// copied into a new Bitmap that survives both disposals. Each call yields a separate
        /// bitmap that the caller must dispose.
        /// </summary>
        internal static Image LoadLogo()
        {
            using (Stream stream = OpenResource("ModbusTool.Brand.Logo.png"))
            using (Image source = Image.FromStream(stream))
            {
                return new Bitmap(source);
            }
        }

        /// <summary>
        /// Throws with the resource name instead of returning null, so a misnamed or missing
        /// embedded resource fails here rather than inside Icon or Image.FromStream.
        /// </summary>
        private static Stream OpenResource(string name)
        {
            Stream stream = typeof(Branding).Assembly.GetManifestResourceStream(name);
            if (stream == null)
            {
                throw new InvalidOperationException("V sestavení chybí původní firemní prostředek: " + name);
            }

            return stream;
        }

        internal static Control CreateHeader()
        {
            TableLayoutPanel host = new TableLayoutPanel
            {
                Name = "brandHeader",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 12)
            };
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            TableLayoutPanel headingLayout = new TableLayoutPanel
            {
                Name = "brandHeadingLayout",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                ColumnCount = 4,
                RowCount = 1,
                Margin = Padding.Empty
            };
            // The logo and brand titles take their natural widths. Empty column 2 takes all
            // remaining width as a 100 percent spacer, which pushes the product titles in column 3
            // to the right edge.
            headingLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headingLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headingLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            headingLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headingLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            headingLayout.Controls.Add(CreateLogo(), 0, 0);

            TableLayoutPanel brandTitles = TextStack("brandTitles");
            // A left-only anchor, without top or bottom, centers the stack vertically within its
            // row.
            brandTitles.Anchor = AnchorStyles.Left;
            brandTitles.Margin = new Padding(12, 0, 0, 0);
            brandTitles.Controls.Add(HeaderLabel(
                "brandNameLabel", "NOVA CONTROLS", "Segoe UI", 18F, FontStyle.Bold, false), 0, 0);
            brandTitles.Controls.Add(HeaderLabel(
                "brandTaglineLabel", "HARDWARE. ŘÍZENÍ. SOUVISLOSTI.", "Consolas", 9F, FontStyle.Regular, false), 0, 1);
            headingLayout.Controls.Add(brandTitles, 1, 0);

            TableLayoutPanel productTitles = TextStack("productTitles");
            productTitles.Anchor = AnchorStyles.Right;
            productTitles.Margin = new Padding(12, 0, 0, 0);
            productTitles.Controls.Add(HeaderLabel(
                "titleLabel", "MODBUS TOOL", "Consolas", 16F, FontStyle.Bold, true), 0, 0);
            productTitles.Controls.Add(HeaderLabel(
                "productSubtitleLabel", "TCP / RTU  ·  FC01–FC04  ·  POUZE ČTENÍ  ·  v" + AppInfo.Version,
                "Consolas", 9F, FontStyle.Regular, true), 0, 1);
            headingLayout.Controls.Add(productTitles, 3, 0);

            host.Controls.Add(headingLayout, 0, 0);
            // The rule is a plain panel filled by its BackColor. Top docking stretches it across
            // the cell while its height stays 2 pixels.
            host.Controls.Add(new Panel
            {
                Name = "brandRule",
                BackColor = Blue,
                Height = 2,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 12, 0, 0)
            }, 0, 1);
            return host;
        }

        internal static Control CreateAboutBrand()
        {
            TableLayoutPanel host = new TableLayoutPanel
            {
                Name = "aboutLogoHeader",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 12)
            };
            host.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.Controls.Add(CreateLogo(), 0, 0);
            Label title = HeaderLabel(
                "brandNameLabel", "NOVA CONTROLS", "Segoe UI", 18F, FontStyle.Bold, false);
            title.Anchor = AnchorStyles.Left;
            // HeaderLabel docks to Fill, and Dock overrides Anchor, so Dock is cleared here to let
            // the left-only anchor center the label vertically beside the logo.
            title.Dock = DockStyle.None;
            title.Margin = new Padding(12, 0, 0, 0);
            host.Controls.Add(title, 1, 0);
            return host;
        }

        /// <summary>
        /// The 66 by 64 picture at (0, 1) inside the fixed 70 by 66 frame leaves one pixel above
        /// and below it and four to its right. Zoom fits the logo into that box without distorting
        /// its aspect ratio.
        /// </summary>
        private static Control CreateLogo()
        {
            Panel frame = new Panel
            {
                Name = "brandLogoFrame",
                MinimumSize = new Size(70, 66),
                Size = new Size(70, 66),
                Margin = Padding.Empty,
                Anchor = AnchorStyles.Left
            };
            PictureBox logo = new PictureBox
            {
                Name = "brandLogo",
                Image = LoadLogo(),
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(0, 1),
                Size = new Size(66, 64),
                Margin = Padding.Empty,
                TabStop = false,
                AccessibleName = "Logo NOVA CONTROLS"
            };
            // A PictureBox does not dispose an Image assigned to it, and LoadLogo returns a new
            // Bitmap per call, so this handler frees that bitmap when the PictureBox is disposed.
            logo.Disposed += delegate
            {
                if (logo.Image != null)
                {
                    logo.Image.Dispose();
                    logo.Image = null;
                }
            };
            frame.Controls.Add(logo);
            return frame;
        }

        private static TableLayoutPanel TextStack(string name)
        {
            TableLayoutPanel stack = new TableLayoutPanel
            {
                Name = name,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty
            };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            return stack;
        }

        /// <summary>
        /// Each label gets its own Font. The right flag picks bottom-right over bottom-left
        /// alignment, so text sits at the bottom of its cell on the chosen side. Setting
        /// UseMnemonic to false shows an ampersand literally.
        /// </summary>
        private static Label HeaderLabel(
            String name,
            String text,
            String family,
            Single size,
            FontStyle style,
            Boolean right)
        {
            return new Label
            {
                Name = name,
                Text = text,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Font = new Font(family, size, style),
                ForeColor = style == FontStyle.Regular ? Muted : Ink,
                TextAlign = right ? ContentAlignment.BottomRight : ContentAlignment.BottomLeft,
                Margin = new Padding(0, 0, 0, 1),
                UseMnemonic = false
            };
        }

        /// <summary>
        /// Replaces the renderer so hover, pressed and drop-down colors come from BrandMenuColors
        /// rather than system colors. All three gradient stops of each state share one color, which
        /// gives flat fills.
        /// </summary>
        internal static void StyleMenu(MenuStrip menu)
        {
            menu.BackColor = Background;
            menu.ForeColor = Ink;
            menu.Font = new Font("Segoe UI", 10F);
            menu.Renderer = new ToolStripProfessionalRenderer(new BrandMenuColors());
        }

        private sealed class BrandMenuColors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return Color.White; } }
            public override Color ImageMarginGradientBegin { get { return Color.White; } }
            public override Color ImageMarginGradientMiddle { get { return Color.White; } }
            public override Color ImageMarginGradientEnd { get { return Color.White; } }
            public override Color MenuItemSelected { get { return Branding.Selection; } }
            public override Color MenuItemSelectedGradientBegin { get { return Branding.Selection; } }
            public override Color MenuItemSelectedGradientEnd { get { return Branding.Selection; } }
            public override Color MenuItemPressedGradientBegin { get { return Branding.Selection; } }
            public override Color MenuItemPressedGradientMiddle { get { return Branding.Selection; } }
            public override Color MenuItemPressedGradientEnd { get { return Branding.Selection; } }
            public override Color MenuBorder { get { return Branding.Border; } }
            public override Color MenuItemBorder { get { return Branding.Border; } }
        }
    }

    internal sealed class BrandedTabControl : TabControl
    {
        /// <summary>
        /// Owner-draw fixed mode gives every tab the ItemSize height set by UpdateMetrics. Here it
        /// runs with a scale of 1, since no handle exists yet, and it runs again once the handle is
        /// created.
        /// </summary>
        internal BrandedTabControl()
        {
            DrawMode = TabDrawMode.OwnerDrawFixed;
            Padding = new Point(12, 7);
            UpdateMetrics();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            UpdateMetrics();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UpdateMetrics();
        }

        /// <summary>
        /// The height is the font height plus 16 pixels scaled by vertical DPI, and the width is
        /// unchanged. With a Font.Height of 15 that gives 31 at 96 DPI and 15 + 24 = 39 at 144 DPI.
        /// CreateGraphics needs a handle, so without one the scale stays 1.
        /// </summary>
        private void UpdateMetrics()
        {
            float scale = 1F;
            if (IsHandleCreated)
            {
                using (Graphics graphics = CreateGraphics())
                {
                    scale = graphics.DpiY / 96F;
                }
            }
            ItemSize = new Size(
                ItemSize.Width,
                Font.Height + (Int32)Math.Ceiling(16F * scale));
        }

        /// <summary>
        /// Paints a white fill for the selected tab and a light fill for the others, then a
        /// one-pixel border, an accent strip, the centered caption and a focus rectangle.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            bool selected = e.Index == SelectedIndex;
            Rectangle rect = GetTabRect(e.Index);
            using (SolidBrush back = new SolidBrush(
                selected ? Color.White : ColorTranslator.FromHtml("#EDF1F7")))
            {
                e.Graphics.FillRectangle(back, rect);
            }
            using (Pen border = new Pen(Branding.Border))
            {
                e.Graphics.DrawRectangle(border, rect.X, rect.Y,
                    rect.Width - 1, rect.Height - 1);
            }
            // The strip is ceil(2 × DPI / 96) pixels tall and never below 2: 2 at 96 DPI, 3 at 144
            // DPI and 4 at 192 DPI.
            float scale = e.Graphics.DpiY / 96F;
            using (SolidBrush accent = new SolidBrush(
                selected ? Branding.Blue : Branding.Border))
            {
                e.Graphics.FillRectangle(accent, rect.X, rect.Y, rect.Width,
                    Math.Max(2, (Int32)Math.Ceiling(2F * scale)));
            }
            TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, rect,
                selected ? Branding.Blue : Branding.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPrefix);
            if (Focused && selected)
            {
                ControlPaint.DrawFocusRectangle(
                    e.Graphics, Rectangle.Inflate(rect, -4, -4));
            }
        }

        /// <summary>
        /// The base handles the message first so the pane outline is drawn over its painting. For
        /// 0x000F a Graphics is created from the control, while the two print messages draw into
        /// the device context they pass in WParam.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // A WPARAM device context is valid only during the WM_PRINT and
            // WM_PRINTCLIENT messages. Never retain or borrow it afterward.
            if (m.Msg == 0x000F && IsHandleCreated)
            {
                using (Graphics graphics = CreateGraphics())
                {
                    PaintPaneBorder(graphics);
                }
            }
            else if ((m.Msg == 0x0317 || m.Msg == 0x0318)
                && m.WParam != IntPtr.Zero)
            {
                using (Graphics graphics = Graphics.FromHdc(m.WParam))
                {
                    PaintPaneBorder(graphics);
                }
            }
        }

        /// <summary>
        /// A 4-pixel white pen erases about two pixels on either side of the default pane edge,
        /// then a one-pixel Border outline is drawn. The outline starts 4 pixels above
        /// DisplayRectangle.Top. For a 400 by 300 client area with DisplayRectangle.Top at 35, top
        /// is 31 and the pane is (1, 32, 397, 266).
        /// </summary>
        private void PaintPaneBorder(Graphics graphics)
        {
            if (TabCount == 0)
            {
                return;
            }
            int top = DisplayRectangle.Top - 4;
            if (top < 0 || ClientSize.Height <= top + 1)
            {
                return;
            }
            Rectangle pane = new Rectangle(
                1,
                top + 1,
                Math.Max(0, ClientSize.Width - 3),
                Math.Max(0, ClientSize.Height - top - 3));
            using (Pen erase = new Pen(Color.White, 4F))
            {
                graphics.DrawRectangle(erase, pane);
            }
            using (Pen border = new Pen(Branding.Border))
            {
                graphics.DrawRectangle(border, pane);
            }
        }
    }

    internal sealed class BrandedField : Panel
    {
        /// <summary>
        /// TextBox and NumericUpDown lose their own borders so only the frame's border shows. The
        /// top-docked input stretches across the padded width.
        /// </summary>
        internal BrandedField(Control input)
        {
            Name = input.Name + "Frame";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Padding = new Padding(7, 5, 7, 5);
            if (input is TextBox)
            {
                ((TextBox)input).BorderStyle = BorderStyle.None;
            }
            if (input is NumericUpDown)
            {
                ((NumericUpDown)input).BorderStyle = BorderStyle.None;
            }
            input.Dock = DockStyle.Top;
            input.Margin = Padding.Empty;
            Controls.Add(input);
            // Entering or leaving the input repaints the frame, so OnPaint can switch the border
            // color through ContainsFocus.
            input.Enter += delegate { Invalidate(); };
            input.Leave += delegate { Invalidate(); };
        }

        /// <summary>
        /// Returns the input's preferred width and the larger of its current and preferred height,
        /// each plus padding. An input preferring 100 by 20 yields 114 by 30. With no child, the
        /// Panel's own result is used.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            Control input = Controls.Count == 0 ? null : Controls[0];
            if (input == null)
            {
                return base.GetPreferredSize(proposedSize);
            }
            Size inner = input.GetPreferredSize(Size.Empty);
            return new Size(
                inner.Width + Padding.Horizontal,
                Math.Max(input.Height, inner.Height) + Padding.Vertical);
        }

        /// <summary>
        /// DrawRectangle covers width + 1 pixels, so one pixel is subtracted to keep the border
        /// inside the client area, with a floor of zero for an empty area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen border = new Pen(ContainsFocus
                ? Branding.Blue : Branding.Border))
            {
                e.Graphics.DrawRectangle(border, 0, 0,
                    Math.Max(0, ClientSize.Width - 1),
                    Math.Max(0, ClientSize.Height - 1));
            }
        }
    }
}
