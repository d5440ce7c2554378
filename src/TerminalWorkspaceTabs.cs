/*
 * A tab strip control that hosts Panel pages, draws its own header band and shows only the
 * selected page in _contentHost below it. CalculateLayout works out the tab, arrow and plus
 * rectangles from the client width, page count and _scrollOffset. Paint, mouse, resize and
 * selection code all call it, and it also writes a clamped offset back. Mouse handlers hit-test
 * that layout and then change the selection or scroll position, or raise events such as close,
 * rename, menu or new tab for the owner to handle. Pages enter and leave through TabPages, which
 * forwards to AddPage and RemovePage. A timer flips a pulse flag so the running indicator
 * alternates while PageIsRunning holds for some page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Drawing2D = System.Drawing.Drawing2D;
using Timer = System.Windows.Forms.Timer;

namespace ModernCmd;

internal sealed partial class TerminalWorkspaceTabs : UserControl
{
    /// <summary>
    /// Pixel height of the header band; it also sets the top padding, the area repainted for
    /// header-only changes and the y limit the header mouse handlers react to.
    /// </summary>
    private const int HeaderHeight = 45;
    private const int TabGap = 4;
    /// <summary>
    /// Tab widths in pixels: PreferredTabWidth decides overflow and is the fixed width while
    /// scrolling, and the other two clamp the shared width when every tab fits.
    /// </summary>
    private const int PreferredTabWidth = 184;
    private const int MinimumTabWidth = 132;
    private const int MaximumTabWidth = 210;

    /// <summary>
    /// Pages in tab order; an index into this list is the tab index used everywhere else, and each
    /// page is also a child of _contentHost.
    /// </summary>
    private readonly List<Panel> _pages = new();
    private readonly Panel _contentHost;
    private readonly ToolTip _toolTip;
    private readonly Timer _activityTimer;

    /// <summary>
    /// -1 means nothing is selected; once a page exists, AddPage, RemovePage and SelectIndex keep
    /// it inside the list.
    /// </summary>
    private int _selectedIndex = -1;
    private int _hoveredIndex = -1;
    /// <summary>
    /// Tab whose close rectangle is under the pointer, or -1; DrawTab uses it to draw the darker
    /// close background.
    /// </summary>
    private int _hoveredCloseIndex = -1;
    /// <summary>
    /// Pixels the tab row is shifted left inside the viewport; CalculateLayout clamps it to
    /// 0..MaxScroll each time it runs and zeroes it when all tabs fit.
    /// </summary>
    private int _scrollOffset;
    private bool _plusHovered;
    private bool _leftScrollHovered;
    private bool _rightScrollHovered;
    /// <summary>
    /// Flipped by _activityTimer to alternate the size and opacity of the running dot.
    /// </summary>
    private bool _pulseOn;
    /// <summary>
    /// Tab the tooltip text was last built for, so UpdateToolTip rebuilds it only when the pointer
    /// reaches another tab.
    /// </summary>
    private int _tooltipIndex = -1;

    /// <summary>
    /// Colors are read from ThemeManager.Current at each use, so a theme change appears on the next
    /// repaint.
    /// </summary>
    private static Color Background => ThemeManager.Current.TerminalBackground;
    private static Color HeaderBackground => ThemeManager.Current.Panel;
    private static Color SelectedSurface => ThemeManager.Current.SelectedSurface;
    private static Color HoverSurface => ThemeManager.Current.Hover;
    private static Color Border => ThemeManager.Current.Border;
    private static Color Separator => ThemeManager.Current.Border;
    private static Color TextPrimary => ThemeManager.Current.TextPrimary;
    private static Color TextMuted => ThemeManager.Current.TextMuted;
    private static Color CmdAccent => ThemeManager.Current.Accent;
    private static Color PowerShellAccent => ThemeManager.Current.PowerShellAccent;
    private static Color RunningAccent => ThemeManager.Current.Success;

    public TerminalWorkspaceTabs()
    {
        // User painting with double buffering lets the header be drawn by hand without flicker,
        // and ResizeRedraw repaints on every size change.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);

        BackColor = Background;
        // The top padding reserves the header band, so the docked _contentHost fills only the area
        // below it.
        Padding = new Padding(0, HeaderHeight, 0, 0);
        TabStop = false;
        Cursor = Cursors.Default;

        _contentHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Background,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };

        Controls.Add(_contentHost);
        TabPages = new TerminalTabPageCollection(this);

        _toolTip = new ToolTip
        {
            InitialDelay = 550,
            ReshowDelay = 120,
            AutoPopDelay = 7_000,
            ShowAlways = true
        };

        // The flag flips every 650 ms, but the header is repainted only while PageIsRunning is
        // true for some page.
        _activityTimer = new Timer { Interval = 650, Enabled = true };
        _activityTimer.Tick += (_, _) =>
        {
            _pulseOn = !_pulseOn;
            if (_pages.Any(PageIsRunning))
            {
                Invalidate(new Rectangle(0, 0, Width, HeaderHeight));
            }
        };
    }

    public TerminalTabPageCollection TabPages { get; }

    public int SelectedIndex
    {
        get => _selectedIndex;
        // Out-of-range values are clamped, not rejected: with three pages, 7 selects index 2 and
        // -1 selects index 0.
        set => SelectIndex(value);
    }

    public Panel? SelectedTab
    {
        get => _selectedIndex >= 0 && _selectedIndex < _pages.Count ? _pages[_selectedIndex] : null;
        // A panel not in the list gives IndexOf -1, which SelectIndex clamps to the first page;
        // null does the same while pages exist.
        set => SelectIndex(value is null ? -1 : _pages.IndexOf(value));
    }

    public event EventHandler? SelectedIndexChanged;
    /// <summary>
    /// These events only report a request; to change the tabs, handlers must call TabPages.Remove
    /// or Add themselves.
    /// </summary>
    public event Action<Panel>? CloseRequested;
    public event Action<Panel, Point>? TabMenuRequested;
    public event Action<Panel>? RenameRequested;
    public event Action? NewTabRequested;
    public event Action<Point>? NewTabMenuRequested;

    /// <summary>
    /// Adding a panel that is already present does nothing. A new page starts hidden and fills the
    /// content area. The first page becomes selected and raises SelectedIndexChanged; later pages
    /// keep the current selection and only rerun the scroll check.
    /// </summary>
    internal void AddPage(Panel page)
    {
        if (_pages.Contains(page))
        {
            return;
        }

        page.Dock = DockStyle.Fill;
        page.Visible = false;
        page.Margin = Padding.Empty;

        _pages.Add(page);
        _contentHost.Controls.Add(page);

        if (_selectedIndex < 0)
        {
            SelectIndex(0);
        }
        else
        {
            EnsureSelectedTabVisible();
        }

        Invalidate();
    }

    internal bool RemovePage(Panel page)
    {
        var index = _pages.IndexOf(page);
        if (index < 0)
        {
            return false;
        }

        var wasSelected = index == _selectedIndex;
        // The page is hidden and detached before the index fix-up, so the code below sees the
        // shortened list.
        page.Visible = false;
        _contentHost.Controls.Remove(page);
        _pages.RemoveAt(index);

        // With no pages left, the selection is cleared and the event is raised because the
        // selected page is gone.
        if (_pages.Count == 0)
        {
            _selectedIndex = -1;
            _scrollOffset = 0;
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
        else if (wasSelected)
        {
            // Picks the page that slid into the removed slot, or the new last page. Removing index
            // 2 of [A,B,C] selects B at 1; removing index 1 selects C, now at 1.
            var newIndex = Math.Clamp(index, 0, _pages.Count - 1);
            // Resetting to -1 makes SelectIndex treat the index as new. It then raises
            // SelectedIndexChanged even when the number is unchanged, and it does not hide the
            // different page now at that index.
            _selectedIndex = -1;
            SelectIndex(newIndex);
        }
        else
        {
            // Removing a page before the selection shifts the index down by one, so the same panel
            // stays selected and no event is raised.
            if (index < _selectedIndex)
            {
                _selectedIndex--;
            }

            EnsureSelectedPageVisibility();
            EnsureSelectedTabVisible();
        }

        Invalidate();
        return true;
    }

    internal int IndexOfPage(Panel page) => _pages.IndexOf(page);

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Background);
        using var headerBrush = new SolidBrush(HeaderBackground);
        e.Graphics.FillRectangle(headerBrush, new Rectangle(0, 0, ClientSize.Width, HeaderHeight));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        // Geometry is recomputed on each paint from the current width, page count and offset
        // rather than cached.
        var layout = CalculateLayout();

        using var separatorPen = new Pen(Separator);
        e.Graphics.DrawLine(separatorPen, 0, HeaderHeight - 1, ClientSize.Width, HeaderHeight - 1);

        for (var i = 0; i < layout.TabBounds.Count; i++)
        {
            var tab = layout.TabBounds[i];
            // Tabs entirely outside the client area are skipped; partly visible tabs are still
            // drawn.
            if (tab.Right < 0 || tab.Left > ClientSize.Width)
            {
                continue;
            }

            DrawTab(e.Graphics, i, tab);
        }

        if (layout.Overflow)
        {
            // Arrows are drawn disabled at the ends: the left one at offset 0, the right one at
            // MaxScroll.
            DrawScrollButton(e.Graphics, layout.LeftScrollBounds, true, _leftScrollHovered, _scrollOffset > 0);
            DrawScrollButton(e.Graphics, layout.RightScrollBounds, false, _rightScrollHovered, _scrollOffset < layout.MaxScroll);
        }

        DrawPlusButton(e.Graphics, layout.PlusBounds);
    }

    /// <summary>
    /// Draws one tab from left to right: body, accent line if selected, shell badge, running dot,
    /// title and optional close glyph. Each element's x position depends on the ones before it.
    /// </summary>
    private void DrawTab(Graphics graphics, int index, Rectangle bounds)
    {
        var isSelected = index == _selectedIndex;
        var isHovered = index == _hoveredIndex;
        var context = _pages[index].Tag as TerminalTabContext;
        // Only PowerShell gets its own accent; any other shell, or a page whose Tag is not a
        // TerminalTabContext, is drawn as CMD.
        var accent = context?.PreferredShell == ShellKind.PowerShell ? PowerShellAccent : CmdAccent;
        // Selected tabs are taller and reach the bottom edge. With a 45-pixel header, the selected
        // body spans y 4 to 45 and the others y 7 to 43.
        var visual = bounds;
        visual.Y += isSelected ? 4 : 7;
        visual.Height -= isSelected ? 4 : 9;
        // Tabs too small for rounded corners and content are not drawn.
        if (visual.Width <= 10 || visual.Height <= 10)
        {
            return;
        }

        using var path = CreateRoundedRectangle(visual, isSelected ? 10 : 8);
        using (var fill = new SolidBrush(isSelected ? SelectedSurface : isHovered ? HoverSurface : HeaderBackground))
        {
            graphics.FillPath(fill, path);
        }

        if (isSelected || isHovered)
        {
            using var outline = new Pen(isSelected ? Color.FromArgb(78, 78, 101) : Border);
            graphics.DrawPath(outline, path);
        }

        if (isSelected)
        {
            var accentLine = new Rectangle(visual.Left + 10, visual.Top, Math.Max(12, visual.Width - 20), 2);
            using var accentBrush = new SolidBrush(accent);
            graphics.FillRectangle(accentBrush, accentLine);
        }

        // The badge is centred vertically in the body and is 30 pixels wide for PS or 36 for the
        // longer CMD label.
        var badgeRect = new Rectangle(
            visual.Left + 10,
            visual.Top + (visual.Height - 20) / 2,
            context?.PreferredShell == ShellKind.PowerShell ? 30 : 36,
            20);
        using (var badgePath = CreateRoundedRectangle(badgeRect, 7))
        using (var badgeFill = new SolidBrush(Color.FromArgb(35, accent)))
        using (var badgeBorder = new Pen(Color.FromArgb(155, accent)))
        {
            graphics.FillPath(badgeFill, badgePath);
            graphics.DrawPath(badgeBorder, badgePath);
        }

        var shellLabel = context?.PreferredShell == ShellKind.PowerShell ? "PS" : "CMD";
        using var shellFont = new Font("Cascadia Mono", 7.8f, FontStyle.Bold);
        TextRenderer.DrawText(
            graphics,
            shellLabel,
            shellFont,
            badgeRect,
            accent,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // When the dot is drawn, 15 extra pixels after the badge are reserved for it, which pushes
        // the title right.
        var activityWidth = 0;
        if (PageIsRunning(_pages[index]))
        {
            var dotSize = _pulseOn ? 7 : 6;
            var dotLeft = badgeRect.Right + 8;
            var dotTop = visual.Top + (visual.Height - dotSize) / 2;
            using var runningBrush = new SolidBrush(_pulseOn ? RunningAccent : Color.FromArgb(165, RunningAccent));
            graphics.FillEllipse(runningBrush, dotLeft, dotTop, dotSize, dotSize);
            activityWidth = 15;
        }

        // The close glyph appears only on the selected or hovered tab, and only when there is more
        // than one page.
        var showClose = _pages.Count > 1 && (isSelected || isHovered);
        var closeRect = showClose ? GetCloseRect(bounds) : Rectangle.Empty;
        var titleLeft = badgeRect.Right + 9 + activityWidth;
        var titleRight = showClose ? closeRect.Left - 5 : visual.Right - 11;
        // The title spans from after the badge and dot to the close glyph or right edge, with at
        // least 20 pixels. EndEllipsis trims long titles, and NoPrefix keeps an ampersand from
        // being read as a mnemonic.
        var titleRect = new Rectangle(titleLeft, visual.Top, Math.Max(20, titleRight - titleLeft), visual.Height);

        TextRenderer.DrawText(
            graphics,
            _pages[index].Text,
            Font,
            titleRect,
            isSelected ? TextPrimary : TextMuted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        if (showClose)
        {
            var closeHovered = index == _hoveredCloseIndex;
            if (closeHovered)
            {
                using var closePath = CreateRoundedRectangle(closeRect, 7);
                using var closeFill = new SolidBrush(Color.FromArgb(58, 58, 76));
                graphics.FillPath(closeFill, closePath);
            }

            DrawCloseIcon(graphics, closeRect, closeHovered ? TextPrimary : TextMuted);
        }
    }

    private void DrawPlusButton(Graphics graphics, Rectangle bounds)
    {
        using var path = CreateRoundedRectangle(bounds, 9);
        using var fill = new SolidBrush(_plusHovered ? Color.FromArgb(48, 48, 66) : Color.FromArgb(30, 30, 43));
        using var border = new Pen(_plusHovered ? Color.FromArgb(90, 77, 123) : Border);
        graphics.FillPath(fill, path);
        graphics.DrawPath(border, path);

        using var iconPen = new Pen(_plusHovered ? TextPrimary : TextMuted, 1.8f)
        {
            StartCap = Drawing2D.LineCap.Round,
            EndCap = Drawing2D.LineCap.Round
        };
        // The plus is two 10-pixel strokes crossing at the button centre.
        var center = new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
        graphics.DrawLine(iconPen, center.X - 5, center.Y, center.X + 5, center.Y);
        graphics.DrawLine(iconPen, center.X, center.Y - 5, center.X, center.Y + 5);
    }

    private static void DrawCloseIcon(Graphics graphics, Rectangle bounds, Color color)
    {
        using var pen = new Pen(color, 1.45f)
        {
            StartCap = Drawing2D.LineCap.Round,
            EndCap = Drawing2D.LineCap.Round
        };

        // An inset of 7 inside the 22-pixel close rectangle leaves an 8-pixel cross.
        const int inset = 7;
        graphics.DrawLine(pen, bounds.Left + inset, bounds.Top + inset, bounds.Right - inset, bounds.Bottom - inset);
        graphics.DrawLine(pen, bounds.Right - inset, bounds.Top + inset, bounds.Left + inset, bounds.Bottom - inset);
    }

    private static void DrawScrollButton(
        Graphics graphics,
        Rectangle bounds,
        bool pointsLeft,
        bool hovered,
        bool enabled)
    {
        if (bounds.IsEmpty)
        {
            return;
        }

        if (hovered && enabled)
        {
            using var path = CreateRoundedRectangle(bounds, 7);
            using var fill = new SolidBrush(Color.FromArgb(45, 45, 61));
            graphics.FillPath(fill, path);
        }

        // A disabled arrow uses a fixed dim gray whatever the hover state, and the hover
        // background is drawn only when enabled.
        using var pen = new Pen(enabled ? hovered ? TextPrimary : TextMuted : Color.FromArgb(78, 78, 92), 1.5f)
        {
            StartCap = Drawing2D.LineCap.Round,
            EndCap = Drawing2D.LineCap.Round
        };

        var center = bounds.Left + bounds.Width / 2;
        var middle = bounds.Top + bounds.Height / 2;
        // direction mirrors the chevron. For left, both strokes run from 3 pixels right of centre
        // to a tip 2 pixels left of it, forming "<".
        var direction = pointsLeft ? 1 : -1;
        graphics.DrawLine(pen, center + 3 * direction, middle - 5, center - 2 * direction, middle);
        graphics.DrawLine(pen, center - 2 * direction, middle, center + 3 * direction, middle + 5);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        var layout = CalculateLayout();
        var tabIndex = HitTestTab(e.Location, layout);
        // The close index is set only when the pointer is inside the close rectangle of the tab it
        // is over.
        var closeIndex = tabIndex >= 0 && GetCloseRect(layout.TabBounds[tabIndex]).Contains(e.Location)
            ? tabIndex
            : -1;
        var plusHovered = layout.PlusBounds.Contains(e.Location);
        var leftHovered = layout.Overflow && layout.LeftScrollBounds.Contains(e.Location);
        var rightHovered = layout.Overflow && layout.RightScrollBounds.Contains(e.Location);

        // The header is repainted only when some hover state changed, so moving within one element
        // causes no redraw.
        if (_hoveredIndex != tabIndex || _hoveredCloseIndex != closeIndex || _plusHovered != plusHovered ||
            _leftScrollHovered != leftHovered || _rightScrollHovered != rightHovered)
        {
            _hoveredIndex = tabIndex;
            _hoveredCloseIndex = closeIndex;
            _plusHovered = plusHovered;
            _leftScrollHovered = leftHovered;
            _rightScrollHovered = rightHovered;
            Invalidate(new Rectangle(0, 0, Width, HeaderHeight));
        }

        Cursor = tabIndex >= 0 || plusHovered || leftHovered || rightHovered ? Cursors.Hand : Cursors.Default;
        UpdateToolTip(tabIndex);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hoveredIndex = -1;
        _hoveredCloseIndex = -1;
        _plusHovered = false;
        _leftScrollHovered = false;
        _rightScrollHovered = false;
        _tooltipIndex = -1;
        // Clearing both the text and _tooltipIndex makes the next hover over any tab rebuild its
        // tooltip.
        _toolTip.SetToolTip(this, null);
        Cursor = Cursors.Default;
        Invalidate(new Rectangle(0, 0, Width, HeaderHeight));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);

        // Clicks below the header belong to the page area.
        if (e.Y >= HeaderHeight)
        {
            return;
        }

        var layout = CalculateLayout();
        // The plus button and arrows are tested before tabs, so a tab scrolled beneath them does
        // not get their clicks.
        if (layout.PlusBounds.Contains(e.Location))
        {
            if (e.Button == MouseButtons.Right)
            {
                NewTabMenuRequested?.Invoke(e.Location);
            }
            else if (e.Button == MouseButtons.Left)
            {
                NewTabRequested?.Invoke();
            }

            return;
        }

        if (layout.Overflow)
        {
            if (layout.LeftScrollBounds.Contains(e.Location))
            {
                if (e.Button == MouseButtons.Left && _scrollOffset > 0)
                {
                    // Each arrow click moves one preferred tab width, 184 pixels, clamped at both
                    // ends: with MaxScroll 249 and offset 200, the right arrow moves to 249.
                    _scrollOffset = Math.Max(0, _scrollOffset - PreferredTabWidth);
                    Invalidate();
                }

                return;
            }

            if (layout.RightScrollBounds.Contains(e.Location))
            {
                if (e.Button == MouseButtons.Left && _scrollOffset < layout.MaxScroll)
                {
                    _scrollOffset = Math.Min(layout.MaxScroll, _scrollOffset + PreferredTabWidth);
                    Invalidate();
                }

                return;
            }
        }

        var tabIndex = HitTestTab(e.Location, layout);
        if (tabIndex < 0)
        {
            return;
        }

        var closeRect = GetCloseRect(layout.TabBounds[tabIndex]);
        // A middle click anywhere on a tab, or a left click in its close rectangle, raises
        // CloseRequested without changing the selection first.
        if (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Left && closeRect.Contains(e.Location))
        {
            CloseRequested?.Invoke(_pages[tabIndex]);
            return;
        }

        // Other buttons select the tab; a right click then also requests the menu, after the
        // selection has moved to that tab.
        SelectIndex(tabIndex);
        if (e.Button == MouseButtons.Right)
        {
            TabMenuRequested?.Invoke(_pages[tabIndex], e.Location);
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left || e.Y >= HeaderHeight)
        {
            return;
        }

        var layout = CalculateLayout();
        var tabIndex = HitTestTab(e.Location, layout);
        if (tabIndex < 0)
        {
            return;
        }

        // A double-click on the close area does not request a rename.
        if (GetCloseRect(layout.TabBounds[tabIndex]).Contains(e.Location) is false)
        {
            RenameRequested?.Invoke(_pages[tabIndex]);
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (e.Y < HeaderHeight)
        {
            var layout = CalculateLayout();
            if (layout.Overflow)
            {
                // Each wheel event scrolls half a preferred tab, 92 pixels, whatever the size of
                // the delta; a positive delta moves toward the first tab. From offset 50, one step
                // up gives Clamp(-42, 0, max) = 0.
                var delta = 92;
                _scrollOffset = Math.Clamp(_scrollOffset - Math.Sign(e.Delta) * delta, 0, layout.MaxScroll);
                Invalidate();
                return;
            }
        }

        // Wheel events below the header, or when all tabs fit, go to the base handler.
        base.OnMouseWheel(e);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A resize can change overflow and viewport width, so the selected tab is scrolled back
        // into view.
        EnsureSelectedTabVisible();
        Invalidate();
    }

    private void SelectIndex(int index)
    {
        if (_pages.Count == 0)
        {
            _selectedIndex = -1;
            return;
        }

        // Any request becomes a valid index. Choosing the already selected index only reapplies
        // visibility and scrolling, and raises no event.
        var normalized = Math.Clamp(index, 0, _pages.Count - 1);
        if (_selectedIndex == normalized)
        {
            EnsureSelectedPageVisibility();
            EnsureSelectedTabVisible();
            return;
        }

        if (_selectedIndex >= 0 && _selectedIndex < _pages.Count)
        {
            // The old page is hidden first, then EnsureSelectedPageVisibility sets Visible on
            // every page from the new index, so at most one page is shown.
            _pages[_selectedIndex].Visible = false;
        }

        _selectedIndex = normalized;
        EnsureSelectedPageVisibility();
        EnsureSelectedTabVisible();
        Invalidate();
        // The event is raised last, so handlers see visibility and scroll already updated.
        SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureSelectedPageVisibility()
    {
        for (var i = 0; i < _pages.Count; i++)
        {
            _pages[i].Visible = i == _selectedIndex;
        }

        if (_selectedIndex >= 0 && _selectedIndex < _pages.Count)
        {
            // Puts the selected page on top of the docked pages in _contentHost.
            _pages[_selectedIndex].BringToFront();
        }
    }

    /// <summary>
    /// Shifts the offset by the smallest amount that fits the selected tab inside the viewport;
    /// when all tabs fit, the offset is reset to 0.
    /// </summary>
    private void EnsureSelectedTabVisible()
    {
        if (_selectedIndex < 0 || _selectedIndex >= _pages.Count)
        {
            return;
        }

        var layout = CalculateLayout();
        if (!layout.Overflow || layout.TabBounds.Count <= _selectedIndex)
        {
            _scrollOffset = 0;
            return;
        }

        var selected = layout.TabBounds[_selectedIndex];
        var viewportLeft = layout.TabsViewport.Left;
        var viewportRight = layout.TabsViewport.Right;

        // Example: if the viewport ends at 751 and the selected tab ends at 820, the offset grows
        // by 69, capped at MaxScroll.
        if (selected.Left < viewportLeft)
        {
            _scrollOffset = Math.Max(0, _scrollOffset - (viewportLeft - selected.Left));
        }
        else if (selected.Right > viewportRight)
        {
            _scrollOffset = Math.Min(layout.MaxScroll, _scrollOffset + (selected.Right - viewportRight));
        }

        Invalidate(new Rectangle(0, 0, Width, HeaderHeight));
    }

    private void UpdateToolTip(int index)
    {
        if (_tooltipIndex == index)
        {
            return;
        }

        _tooltipIndex = index;
        if (index < 0 || index >= _pages.Count)
        {
            _toolTip.SetToolTip(this, null);
            return;
        }

        var context = _pages[index].Tag as TerminalTabContext;
        var shell = context?.PreferredShell == ShellKind.PowerShell ? "PowerShell" : "CMD";
        var path = string.IsNullOrWhiteSpace(context?.CurrentDirectory)
            ? L.T("Ruta todavía no disponible", "Path not available yet")
            : context.CurrentDirectory;
        var activity = context?.ActiveCommandId is null
            ? string.Empty
            : Environment.NewLine + L.T("● Comando en ejecución", "● Command running");
        _toolTip.SetToolTip(this, $"{_pages[index].Text}{Environment.NewLine}{shell} · {path}{activity}");
    }

    /// <summary>
    /// Builds the header geometry and writes the clamped offset back, so every caller leaves
    /// _scrollOffset valid. Widths below 120 are treated as 120.
    /// </summary>
    private TabLayout CalculateLayout()
    {
        var width = Math.Max(120, ClientSize.Width);
        // The 31-pixel plus button sits 10 pixels from the right edge; the tab space is what lies
        // left of it, less 16 pixels of margins.
        var plusBounds = new Rectangle(width - 41, 7, 31, 31);
        var tabCount = _pages.Count;
        if (tabCount == 0)
        {
            var emptyViewport = new Rectangle(8, 0, Math.Max(0, plusBounds.Left - 16), HeaderHeight);
            // With no pages, only the plus button has bounds and Overflow is false.
            return new TabLayout([], plusBounds, Rectangle.Empty, Rectangle.Empty, emptyViewport, false, 0);
        }

        const int leftPadding = 8;
        var availableForTabs = Math.Max(40, plusBounds.Left - leftPadding - 8);
        // Shared width when all tabs fit. At width 800 the plus button starts at 759, leaving 743
        // pixels; three tabs give (743 - 8) / 3 = 245, clamped to 210.
        var compressedWidth = (availableForTabs - TabGap * Math.Max(0, tabCount - 1)) / tabCount;
        var compressedTabWidth = Math.Clamp(compressedWidth, MinimumTabWidth, MaximumTabWidth);
        // Overflow is judged with the preferred width, so the shared width in the fitting branch
        // is at least 184. Five tabs at width 800 need 5 * 184 + 16 = 936 > 743 pixels and
        // overflow.
        var overflow = tabCount * PreferredTabWidth + TabGap * Math.Max(0, tabCount - 1) > availableForTabs;

        var leftScroll = Rectangle.Empty;
        var rightScroll = Rectangle.Empty;
        Rectangle viewport;
        int tabWidth;

        if (overflow)
        {
            leftScroll = new Rectangle(leftPadding, 9, 24, 27);
            rightScroll = new Rectangle(leftPadding + 26, 9, 24, 27);
            // When overflowing, the two arrows sit at the left and the viewport starts 6 pixels
            // after them. At width 800 it runs from x 64 for 687 pixels, so a 936-pixel row gives
            // MaxScroll 249.
            viewport = new Rectangle(rightScroll.Right + 6, 0, Math.Max(30, plusBounds.Left - rightScroll.Right - 14), HeaderHeight);
            tabWidth = PreferredTabWidth;
        }
        else
        {
            viewport = new Rectangle(leftPadding, 0, availableForTabs, HeaderHeight);
            tabWidth = compressedTabWidth;
            _scrollOffset = 0;
        }

        var totalWidth = tabCount * tabWidth + TabGap * Math.Max(0, tabCount - 1);
        var maxScroll = Math.Max(0, totalWidth - viewport.Width);
        _scrollOffset = Math.Clamp(_scrollOffset, 0, maxScroll);

        var bounds = new List<Rectangle>(tabCount);
        // Tabs are placed left to right from the viewport's left edge minus the offset, each the
        // full header height, with TabGap between them.
        var x = viewport.Left - _scrollOffset;
        for (var i = 0; i < tabCount; i++)
        {
            bounds.Add(new Rectangle(x, 0, tabWidth, HeaderHeight));
            x += tabWidth + TabGap;
        }

        return new TabLayout(bounds, plusBounds, leftScroll, rightScroll, viewport, overflow, maxScroll);
    }

    private int HitTestTab(Point point, TabLayout layout)
    {
        if (point.Y < 0 || point.Y >= HeaderHeight)
        {
            return -1;
        }

        for (var i = 0; i < layout.TabBounds.Count; i++)
        {
            var bounds = layout.TabBounds[i];
            // The point must also lie inside the viewport, so parts of tabs under the arrows or
            // past the plus button do not react.
            if (bounds.Contains(point) && layout.TabsViewport.Contains(point))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// A 22-pixel square 8 pixels in from the tab's right edge at y 10, computed from the tab
    /// bounds alone.
    /// </summary>
    private static Rectangle GetCloseRect(Rectangle tabBounds) =>
        new(tabBounds.Right - 30, 10, 22, 22);

    private static Drawing2D.GraphicsPath CreateRoundedRectangle(Rectangle rectangle, int radius)
    {
        var path = new Drawing2D.GraphicsPath();
        // The diameter is twice the radius, capped at the shorter side and at least 2, so arcs
        // never overlap on small rectangles. The caller owns and disposes the returned path.
        var diameter = Math.Max(2, Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height)));
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer and tooltip are not in Controls, so they are disposed here.
            _activityTimer.Dispose();
            _toolTip.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The TabPages facade: each member forwards to the owner, so adding or removing through it
    /// runs the same selection and scroll logic. The indexer throws outside 0..Count-1.
    /// </summary>
    internal sealed class TerminalTabPageCollection
    {
        private readonly TerminalWorkspaceTabs _owner;

        internal TerminalTabPageCollection(TerminalWorkspaceTabs owner) => _owner = owner;

        public int Count => _owner._pages.Count;

        public Panel this[int index] => _owner._pages[index];

        public void Add(Panel page) => _owner.AddPage(page);

        public bool Remove(Panel page) => _owner.RemovePage(page);

        public int IndexOf(Panel page) => _owner.IndexOfPage(page);
    }

    /// <summary>
    /// Result of one CalculateLayout call. Empty arrow rectangles go with Overflow false, and
    /// MaxScroll is the largest valid _scrollOffset.
    /// </summary>
    private sealed record TabLayout(
        List<Rectangle> TabBounds,
        Rectangle PlusBounds,
        Rectangle LeftScrollBounds,
        Rectangle RightScrollBounds,
        Rectangle TabsViewport,
        bool Overflow,
        int MaxScroll);
}
