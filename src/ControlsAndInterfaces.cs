/*
 * Provides layout and grid controls for a WinForms interface, plus abstractions for Modbus reads,
 * a serial line and a clock. ScrollableBodyLayout sets a vertical scroll minimum so that one
 * chosen child is never squeezed below a floor. MinimumContentHeight derives that floor by
 * recursing through tab controls, tab pages and table layouts down to grids. ContentFlowPanel
 * reports a preferred height that fits its tallest visible child. ReadableGrid rescales padding,
 * row height and column widths to the screen DPI whenever its handle, columns, font or styles
 * change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ModbusTool
{
    sealed class ScrollableBodyLayout : TableLayoutPanel
    {
        /// <summary>
        /// Set while AutoScrollMinSize is assigned, because that assignment can start another
        /// layout pass; the nested OnLayout then returns early instead of recursing.
        /// </summary>
        bool updatingMinimum;

        /// <summary>
        /// The child whose row absorbs spare height; it is ignored unless it is a direct child of
        /// this panel.
        /// </summary>
        internal Control FlexibleContent { get; set; }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (updatingMinimum || FlexibleContent == null || FlexibleContent.Parent != this) return;

            int row = GetRow(FlexibleContent);
            int[] heights = GetRowHeights();
            if (row < 0 || row >= heights.Length) return;

            // Sums the padding, the child's minimum content height and margin, and the current
            // height of every other row. Example: padding 10, other rows 40 and 30, grid minimum
            // 120 with margin 6 gives 206, so a panel shorter than 206 scrolls.
            int required = Padding.Vertical + MinimumContentHeight(FlexibleContent)
                + FlexibleContent.Margin.Vertical;
            for (int i = 0; i < heights.Length; i++)
                if (i != row) required += heights[i];

            // Skipping an unchanged value avoids an extra layout pass on every layout.
            if (AutoScrollMinSize.Height == required) return;
            updatingMinimum = true;
            try { AutoScrollMinSize = new Size(0, required); }
            finally { updatingMinimum = false; }
        }

        /// <summary>
        /// Returns at least MinimumSize.Height in every branch; control types not handled here fall
        /// back to exactly that value.
        /// </summary>
        static int MinimumContentHeight(Control control)
        {
            int minimum = control.MinimumSize.Height;
            DataGridView grid = control as DataGridView;
            if (grid != null)
                return Math.Max(minimum, (grid.ColumnHeadersVisible ? grid.ColumnHeadersHeight : 0)
                    + 3 * grid.RowTemplate.Height + SystemInformation.HorizontalScrollBarHeight);

            TabControl tabs = control as TabControl;
            if (tabs != null)
            {
                int required = 0;
                foreach (TabPage page in tabs.TabPages)
                    required = Math.Max(required, MinimumContentHeight(page));
                // Tab strip and border size is the control height minus the display area, clamped
                // at zero; the tallest page is added to it.
                return Math.Max(minimum, required + Math.Max(0,
                    tabs.Height - tabs.DisplayRectangle.Height));
            }

            TableLayoutPanel table = control as TableLayoutPanel;
            if (table != null)
            {
                int required = table.Padding.Vertical;
                int[] heights = table.GetRowHeights();
                for (int row = 0; row < heights.Length; row++)
                {
                    // Percent rows take the recursive minimum of their tallest child; fixed,
                    // auto-size and unstyled rows count at their current height, and an empty
                    // percent row adds zero.
                    if (row < table.RowStyles.Count
                        && table.RowStyles[row].SizeType == SizeType.Percent)
                    {
                        int rowRequired = 0;
                        foreach (Control child in table.Controls)
                            if (table.GetRow(child) == row)
                                rowRequired = Math.Max(rowRequired,
                                    MinimumContentHeight(child) + child.Margin.Vertical);
                        required += rowRequired;
                    }
                    else required += heights[row];
                }
                return Math.Max(minimum, required);
            }

            // A tab page needs its tallest child plus that child's margin, plus the page padding.
            if (control is TabPage)
            {
                int required = 0;
                foreach (Control child in control.Controls)
                    required = Math.Max(required, MinimumContentHeight(child)
                        + child.Margin.Vertical);
                return Math.Max(minimum, required + control.Padding.Vertical);
            }
            return minimum;
        }
    }

    sealed class ContentFlowPanel : FlowLayoutPanel
    {
        /// <summary>
        /// Width comes from the base layout; height is raised to fit the tallest visible child,
        /// using the larger of its actual and preferred height.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            Size preferred = base.GetPreferredSize(proposedSize);
            int height = Padding.Vertical;
            foreach (Control control in Controls)
                if (control.Visible)
                {
                    int child = Math.Max(control.Height, control.GetPreferredSize(
                        Size.Empty).Height);
                    height = Math.Max(height, child + control.Margin.Vertical
                        + Padding.Vertical);
                }
            return new Size(preferred.Width, Math.Max(preferred.Height, height));
        }
    }

    sealed class ReadableGrid : DataGridView
    {
        /// <summary>
        /// Maps each column to the width it had when added, so that repeated measurements scale
        /// from that width instead of compounding the scale.
        /// </summary>
        readonly Dictionary<DataGridViewColumn, int> logicalWidths
            = new Dictionary<DataGridViewColumn, int>();
        /// <summary>
        /// Guards against re-entry, because setting styles and widths inside MeasureContent can
        /// raise the change events that call it again.
        /// </summary>
        bool measuring;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a one-pixel border inside the client area; Math.Max keeps the rectangle
            // non-negative when the grid has zero size.
            using (Pen border = new Pen(Branding.Border))
                e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, ClientSize.Width - 1),
                    Math.Max(0, ClientSize.Height - 1));
        }

        protected override void OnColumnAdded(DataGridViewColumnEventArgs e)
        {
            if (logicalWidths != null) logicalWidths[e.Column] = e.Column.Width;
            base.OnColumnAdded(e);
            // Measuring after the base call means the new column is already in Columns.
            MeasureContent();
        }

        protected override void OnColumnRemoved(DataGridViewColumnEventArgs e)
        {
            if (logicalWidths != null) logicalWidths.Remove(e.Column);
            base.OnColumnRemoved(e);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // CreateGraphics needs a window handle, so any measurement skipped before the handle
            // existed happens here.
            MeasureContent();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            MeasureContent();
        }

        protected override void OnDefaultCellStyleChanged(EventArgs e)
        {
            base.OnDefaultCellStyleChanged(e);
            MeasureContent();
        }

        protected override void OnColumnHeadersDefaultCellStyleChanged(EventArgs e)
        {
            base.OnColumnHeadersDefaultCellStyleChanged(e);
            MeasureContent();
        }

        void MeasureContent()
        {
            if (!IsHandleCreated || IsDisposed || measuring || logicalWidths == null) return;
            measuring = true;
            try
            {
                using (Graphics graphics = CreateGraphics())
                {
                    // Scale is relative to 96 DPI. Example: at 144 DPI the scale is 1.5, so
                    // padding becomes 12 horizontal and 11 vertical (ceil 10.5).
                    float scale = graphics.DpiX / 96F;
                    int horizontal = (int)Math.Ceiling(8F * scale);
                    int vertical = (int)Math.Ceiling(7F * scale);
                    ColumnHeadersDefaultCellStyle.Padding = new Padding(horizontal, vertical,
                        horizontal, vertical);
                    ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
                    DefaultCellStyle.Padding = new Padding(horizontal, vertical,
                        horizontal, vertical);
                    Font cellFont = DefaultCellStyle.Font ?? Font;
                    // "Ag" measures the full ascender and descender height; the padding is added
                    // above and below, plus 2.
                    RowTemplate.Height = TextRenderer.MeasureText(graphics, "Ag",
                        cellFont).Height + 2 * vertical + 2;

                    foreach (DataGridViewColumn column in Columns)
                    {
                        int logicalWidth;
                        if (!logicalWidths.TryGetValue(column, out logicalWidth))
                            logicalWidth = column.Width;
                        DataGridViewCellStyle headerStyle = column.HeaderCell.InheritedStyle;
                        Font headerFont = headerStyle.Font ?? Font;
                        Size headerText = TextRenderer.MeasureText(graphics, column.HeaderText,
                            headerFont, Size.Empty, TextFormatFlags.NoPrefix
                            | TextFormatFlags.SingleLine);
                        // Leaves room for the sort glyph; the result is compared with the grid's
                        // own preferred header width, and the larger value is used.
                        int sortAllowance = (int)Math.Ceiling(6F * scale);
                        int header = headerText.Width + headerStyle.Padding.Horizontal
                            + sortAllowance;
                        header = Math.Max(header,
                            column.GetPreferredWidth(DataGridViewAutoSizeColumnMode
                            .ColumnHeader, true));
                        // A column named "bits" must also fit two groups of eight digits, plus
                        // cell padding and 4.
                        int bits = column.Name == "bits"
                            ? TextRenderer.MeasureText(graphics, "11111111 11111111",
                                cellFont).Width + 2 * horizontal + 4 : 0;
                        column.MinimumWidth = Math.Max(
                            Math.Max((int)Math.Ceiling(50F * scale), header), bits);
                        // Fill columns are sized by the grid. Other columns get their logical
                        // width times the scale, not below the minimum; a logical width of 100
                        // becomes 150 at scale 1.5.
                        if (column.InheritedAutoSizeMode
                            != DataGridViewAutoSizeColumnMode.Fill)
                            column.Width = Math.Max(column.MinimumWidth,
                                (int)Math.Ceiling(logicalWidth * scale));
                    }
                    // Header and displayed row heights are refitted because the padding and row
                    // template changed above.
                    AutoResizeColumnHeadersHeight();
                    if (Rows.Count > 0)
                        AutoResizeRows(DataGridViewAutoSizeRowsMode.DisplayedCells);
                }
            }
            finally { measuring = false; }
        }
    }

    public interface IModbusReadClient : IDisposable
    {
        /// <summary>
        /// Takes a unit id, function code, start address, count, a timeout in milliseconds and a
        /// cancellation token; it returns register values or bit states.
        /// </summary>
        Task<ushort[]> ReadRegistersAsync(byte unitId, byte function, ushort startAddress, ushort count, int timeoutMs, CancellationToken cancellationToken);
        Task<bool[]> ReadBitsAsync(byte unitId, byte function, ushort startAddress, ushort count, int timeoutMs, CancellationToken cancellationToken);
    }

    interface ISerialLine : IDisposable
    {
        void Open();
        int BytesToRead { get; }
        /// <summary>
        /// Read and Write each take their own timeout in milliseconds; Read returns an int count.
        /// </summary>
        int Read(byte[] buffer, int offset, int count, int timeoutMs);
        void Write(byte[] buffer, int offset, int count, int timeoutMs);
    }

    interface IRtuClock
    {
        long Milliseconds { get; }
        void Wait(int milliseconds, CancellationToken cancellationToken);
    }
}
