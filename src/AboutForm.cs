using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ModernCmd;

/// <summary>
/// Modal about dialog. The constructor sets the form's own properties and then builds three docked
/// regions: a gradient header, a body and a footer. The two buttons open the blog address or copy a
/// short info text to the clipboard.
/// </summary>
internal sealed class AboutForm : Form
{
    private const string BlogUrl = "https://terminal-blog.example";

    /// <summary>
    /// These read the current theme on every access. Their values are copied into each control as
    /// it is built, so each control keeps the colors of the theme that was current when the dialog
    /// was constructed.
    /// </summary>
    private static Color Background => ThemeManager.Current.DialogBackground;
    private static Color Surface => ThemeManager.Current.Surface;
    private static Color Accent => ThemeManager.Current.Accent;
    private static Color TextPrimary => ThemeManager.Current.TextPrimary;
    private static Color TextMuted => ThemeManager.Current.TextMuted;

    public AboutForm()
    {
        InitializeForm();
        BuildInterface();
    }

    private void InitializeForm()
    {
        Text = L.T("Acerca de Modern Terminal AI", "About Modern Terminal AI");
        // CenterParent only positions the dialog relative to an owner, which is the case when it
        // is shown with ShowDialog and an owner form. With maximize and minimize disabled and no
        // taskbar entry, the window can still be resized by dragging, down to MinimumSize.
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(650, 510);
        MinimumSize = new Size(620, 480);
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Background;
        ForeColor = TextPrimary;
        Font = new Font("Segoe UI", 9.5F);
    }

    private void BuildInterface()
    {
        // Controls added later are docked earlier, so the hero, added last, takes the top strip
        // before the other regions are placed.
        Controls.Add(BuildFooter());
        Controls.Add(BuildBody());
        Controls.Add(BuildHero());
    }

    private Control BuildHero()
    {
        var hero = new GradientPanel
        {
            Dock = DockStyle.Top,
            Height = 150,
            StartColor = ThemeManager.Current.HeaderStart,
            EndColor = ThemeManager.Current.HeaderEnd,
            Padding = new Padding(24)
        };

        // The logo is added to the hero after the title block, so it docks first and takes a
        // 95-pixel strip on the left. The fill title block then takes the rest.
        var logo = new Label
        {
            Dock = DockStyle.Left,
            Width = 95,
            Text = ">_",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Cascadia Mono", 29F, FontStyle.Bold),
            ForeColor = Accent,
            BackColor = Color.Transparent
        };

        var titleBlock = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(12, 17, 0, 0) };
        var title = new Label
        {
            Dock = DockStyle.Top,
            Height = 46,
            Text = "Modern Terminal AI",
            Font = new Font("Segoe UI", 22F, FontStyle.Bold),
            ForeColor = TextPrimary,
            BackColor = Color.Transparent
        };
        var subtitle = new Label
        {
            Dock = DockStyle.Top,
            Height = 30,
            Text = "v" + VersionText() + " · Created by terminal-blog.example",
            Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
            ForeColor = TextMuted,
            BackColor = Color.Transparent
        };
        // The subtitle is added before the title, so the title docks first at the top and the
        // subtitle sits under it.
        titleBlock.Controls.Add(subtitle);
        titleBlock.Controls.Add(title);
        hero.Controls.Add(titleBlock);
        hero.Controls.Add(logo);
        return hero;
    }

    private Control BuildBody()
    {
        var body = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Background,
            Padding = new Padding(28, 22, 28, 18)
        };

        // AutoSize is off, so the text wraps inside the fixed 90-pixel height, and longer text is
        // clipped rather than growing the label.
        var description = new Label
        {
            Dock = DockStyle.Top,
            Height = 90,
            Text = L.T(
                "Consola visual para administradores de sistemas con CMD y PowerShell nativos, pestañas, biblioteca de comandos, historial persistente, diagnóstico e inteligencia artificial.",
                "Visual console for system administrators with native CMD and PowerShell, tabs, command library, persistent history, diagnostics and artificial intelligence."),
            ForeColor = TextPrimary,
            Font = new Font("Segoe UI", 10.5F),
            AutoSize = false
        };

        var author = new Label
        {
            Dock = DockStyle.Top,
            Height = 65,
            Text = "Alex Example\r\nterminal-blog.example · @terminalauthor",
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold)
        };

        var actions = new Panel
        {
            Dock = DockStyle.Top,
            Height = 86,
            BackColor = Surface,
            Padding = new Padding(16, 11, 16, 10)
        };
        var left = new Label
        {
            Dock = DockStyle.Fill,
            Text = L.T("Artículos, manuales y recursos de tecnología y administración de sistemas.", "Technology and system administration articles, guides and resources."),
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleLeft
        };
        // Passing true gives the accent background, bold text and no border, which sets this
        // button apart from the footer buttons.
        var blog = CreateButton(L.T("Visitar el blog terminal-blog.example", "Visit the terminal-blog.example blog"), true);
        blog.Dock = DockStyle.Right;
        blog.Width = 205;
        blog.Click += (_, _) => OpenBlog();
        actions.Controls.Add(left);
        actions.Controls.Add(blog);
        // The button is sent to the back of the z-order, which docks first, so it claims its
        // right-side strip before the fill label is laid out and is not covered by it.
        blog.SendToBack();

        // Reverse add order gives a top-to-bottom layout of description, author, then the actions
        // strip, because description is added last and docks first.
        body.Controls.Add(actions);
        body.Controls.Add(author);
        body.Controls.Add(description);
        return body;
    }

    private Control BuildFooter()
    {
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = ThemeManager.Current.Panel, Padding = new Padding(18, 14, 18, 14) };
        // The year comes from the local clock when the dialog is built, so it does not change
        // while the dialog stays open.
        var copy = new Label
        {
            Dock = DockStyle.Fill,
            Text = "© " + DateTime.Now.Year + " terminal-blog.example · " + L.T("Uso personal y profesional", "Personal and professional use"),
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleLeft
        };

        var copyInfo = CreateButton(L.T("Copiar información", "Copy information"), false);
        copyInfo.Dock = DockStyle.Right;
        copyInfo.Width = 145;
        // The copied text is built fresh on each click, so it always contains the running
        // assembly's version as returned by VersionText.
        copyInfo.Click += (_, _) => Clipboard.SetText("Modern Terminal AI v" + VersionText() + "\r\nCreated by terminal-blog.example · @terminalauthor\r\nhttps://terminal-blog.example");

        var close = CreateButton(L.T("Cerrar", "Close"), false);
        close.Dock = DockStyle.Right;
        close.Width = 92;
        close.Click += (_, _) => Close();

        // The fill label is added first and so docks last, taking the space left over; the close
        // button is added before the copy button and so ends up to its left.
        footer.Controls.Add(copy);
        footer.Controls.Add(close);
        footer.Controls.Add(copyInfo);
        return footer;
    }

    private static string VersionText()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "1.5" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private void OpenBlog()
    {
        try
        {
            // UseShellExecute must be true so the address is passed to the shell's default
            // handler. Without it, the runtime would try to run the address as an executable file.
            Process.Start(new ProcessStartInfo { FileName = BlogUrl, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure, such as no registered browser, is reported in an error box owned by
            // this dialog instead of escaping the click handler.
            MessageBox.Show(this, L.T("No se pudo abrir el blog:\r\n", "The blog could not be opened:\r\n") + ex.Message, "Modern Terminal AI", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static Button CreateButton(string text, bool primary)
    {
        // Only the height is set here. Each caller assigns Dock and Width after creation.
        var button = new Button { Text = text, Height = 36 };
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = primary ? Accent : ThemeManager.Current.Panel;
        button.ForeColor = TextPrimary;
        button.Cursor = Cursors.Hand;
        button.Font = new Font("Segoe UI", 9F, primary ? FontStyle.Bold : FontStyle.Regular);
        // TabStop is false, so keyboard Tab navigation skips these buttons, and they are reached
        // by mouse clicks.
        button.TabStop = false;
        button.FlatAppearance.BorderColor = ThemeManager.Current.Border;
        // A non-primary button gets a one-pixel themed border so it stays visible against the
        // panel color it shares with the footer background.
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        return button;
    }
}
