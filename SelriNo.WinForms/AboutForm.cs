/*
 * Builds a modal About dialog from a fixed header, a scrolling single-column table of labels,
 * cards, a link, a button and an optional logo, and a footer holding a Close button. Each item is
 * appended through a local Add helper, so the order of calls is the top-to-bottom order on screen.
 * Fonts from CreateFont and the logo copy are kept in fields and released in Dispose once the
 * child controls are gone. AboutCard places its two labels itself and paints a rounded background,
 * and UpdateBodyLimit caps the table's width so long text wraps instead of widening the page.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Reflection;
using SelriNo.Core;

namespace SelriNo.WinForms;

/// <summary>
/// Provides the modal About dialog with application information, credits, and a
/// link to the Valsalin website.
/// </summary>
internal sealed class AboutForm : Form
{
    /// <summary>
    /// Copy of the embedded logo, owned by the form and shown by the PictureBox; released in
    /// Dispose.
    /// </summary>
    private Image? logo;
    /// <summary>
    /// Every font made by CreateFont is listed here so Dispose can release it after the labels that
    /// use it are gone.
    /// </summary>
    private readonly List<Font> ownedFonts = [];
    /// <summary>
    /// Panel that positions its heading and description labels by hand instead of docking them, so
    /// its preferred height follows the wrapped text at whatever width the table gives it.
    /// </summary>
    private sealed class AboutCard : Panel
    {
        private readonly Label heading;
        private readonly Label description;

        /// <summary>
        /// Transparent means no outline is drawn; the property is hidden from designer
        /// serialization.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public Color BorderColor { get; init; } = Color.Transparent;

        public AboutCard(Label heading, Label description)
        {
            this.heading = heading;
            this.description = description;
            DoubleBuffered = true;
            // Turning off AutoSize and Dock leaves sizing to OnLayout's SetBounds; an autosized
            // label would size itself to its unwrapped single line.
            foreach (Label label in new[] { heading, description })
            {
                label.AutoSize = false;
                label.AutoEllipsis = false;
                label.Dock = DockStyle.None;
                Controls.Add(label);
            }
        }

        /// <summary>
        /// Height of the label's text wrapped to the given width (at least 1), never less than one
        /// font line, plus two pixels scaled by DPI; at 120 DPI that adds ceil(2.5) = 3 pixels.
        /// </summary>
        private int TextHeight(Label label, int width) => Math.Max(label.Font.Height,
            label.GetPreferredSize(new Size(Math.Max(1, width), 0)).Height) +
            (int)Math.Ceiling(2 * Ui.Dpi / 96F);

        public override Size GetPreferredSize(Size proposedSize)
        {
            // Until the constructor has assigned both labels, the panel falls back to the base
            // sizing.
            if (heading == null || description == null)
                return base.GetPreferredSize(proposedSize);
            // Uses the proposed width when positive, otherwise the current width, then caps it to
            // the parent's client width minus the parent's padding and the card's margin; a
            // 652-pixel parent with 48 pixels of padding gives 604.
            int width = proposedSize.Width > 0 ? proposedSize.Width : Width;
            if (Parent != null)
                width = Math.Min(width,
                    Math.Max(1, Parent.ClientSize.Width - Parent.Padding.Horizontal - Margin.Horizontal));
            // Text is measured inside the card padding: 604 - 32 = 572 pixels, and the height is
            // 28 of padding plus heading, the description's top margin and description.
            int textWidth = Math.Max(1, width - Padding.Horizontal);
            return new Size(width, Padding.Vertical + TextHeight(heading, textWidth) +
                description.Margin.Top + TextHeight(description, textWidth));
        }

        /// <summary>
        /// Uses the same arithmetic as GetPreferredSize, so the laid-out labels fill exactly the
        /// height the card reported.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            if (heading != null && description != null)
            {
                int width = Math.Max(1, ClientSize.Width - Padding.Horizontal);
                int headingHeight = TextHeight(heading, width);
                heading.SetBounds(Padding.Left, Padding.Top, width, headingHeight);
                description.SetBounds(Padding.Left, Padding.Top + headingHeight + description.Margin.Top,
                    width, TextHeight(description, width));
            }
            base.OnLayout(e);
        }

        /// <summary>
        /// Clearing to the parent's color makes the corners outside the rounded shape blend with
        /// the table behind the card.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent?.BackColor ?? BackColor);
            // 16 pixels at 96 DPI, scaled (24 at 144 DPI), and capped at half the smaller side so
            // opposite arcs never overlap.
            float radius = Math.Min(16F * Ui.Dpi / 96F, Math.Min(Width, Height) / 2F);
            // A zero-sized card has nothing to draw.
            if (radius <= 0) return;
            float diameter = radius * 2F;
            using GraphicsPath path = new();
            // The four arcs run clockwise from the top-left corner; Width - 1 and Height - 1 keep
            // the outline inside the client area.
            path.AddArc(0, 0, diameter, diameter, 180, 90);
            path.AddArc(Width - 1 - diameter, 0, diameter, diameter, 270, 90);
            path.AddArc(Width - 1 - diameter, Height - 1 - diameter, diameter, diameter, 0, 90);
            path.AddArc(0, Height - 1 - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            // Saving and restoring the Graphics state keeps the antialiasing change from leaking
            // into later painting on the same Graphics.
            GraphicsState state = e.Graphics.Save();
            try
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using SolidBrush fill = new(BackColor);
                e.Graphics.FillPath(fill, path);
                if (BorderColor != Color.Transparent)
                {
                    using Pen border = new(BorderColor);
                    e.Graphics.DrawPath(border, path);
                }
            }
            finally { e.Graphics.Restore(state); }
        }
    }

    /// <summary>
    /// Initializes the About dialog with branding, feature overview, credits,
    /// and a link to the Valsalin website.
    /// </summary>
    public AboutForm()
    {
        Ui.Setup(this, AppText.T("About SelriNo"), new Size(700, 800));
        MinimumSize = new Size(500, 480);
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Color.FromArgb(244, 247, 244);
        Color ink = Color.FromArgb(23, 32, 25);
        Color secondary = Color.FromArgb(89, 99, 91);
        Color accent = Color.FromArgb(39, 139, 69);

        Label header = new()
        {
            Text = AppText.T("About"),
            Dock = DockStyle.Top,
            Height = 48,
            BackColor = Color.FromArgb(8, 71, 37),
            ForeColor = Color.White,
            Padding = new Padding(20, 0, 20, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = CreateFont(14, FontStyle.Bold)
        };

        // The body is docked to the top and autosized, so it grows with each added row and the
        // outer panel scrolls vertically.
        Panel scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
        TableLayoutPanel body = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 0,
            Padding = new Padding(24, 24, 24, 28),
            BackColor = BackColor
        };
        // One full-width column, so every row spans the whole body.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // All fonts come from CreateFont so the form can dispose them.
        Font titleFont = CreateFont(24, FontStyle.Bold);
        Font subtitleFont = CreateFont(15, FontStyle.Bold);
        Font cardTitleFont = CreateFont(11, FontStyle.Bold);
        Font detailFont = CreateFont(9);

        // Each call takes the next row index from RowCount and adds an autosized row style for it.
        void Add(Control control)
        {
            int row = body.RowCount++;
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.Controls.Add(control, 0, row);
        }

        // Card-like section with a rounded border and tinted background.
        void AddCard(string title, string text, bool callout = false)
        {
            // A callout changes the heading color, the fill and the border; ordinary cards are
            // white with a Transparent border, so no outline is drawn. The description uses the
            // form's own font.
            AboutCard card = new(CreateLabel(title, cardTitleFont,
                callout ? Color.FromArgb(36, 69, 44) : ink, top: 0),
                CreateLabel(text, Font, secondary, top: 6))
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = callout ? Color.FromArgb(229, 244, 233) : Color.White,
                BorderColor = callout ? Color.FromArgb(140, 200, 154) : Color.Transparent,
                Padding = new Padding(16, 14, 16, 14),
                Margin = new Padding(0, 12, 0, 0)
            };
            Add(card);
        }

        Add(CreateLabel("SelriNo", titleFont, ink, true));
        Add(CreateLabel("Your home cameras, together on Windows", cardTitleFont, accent, true, 4));
        Add(CreateLabel("One place to view. More ways to stay connected.", subtitleFont, ink, true, 24));
        Add(CreateLabel("Bring compatible ONVIF cameras, including Valsalin IPCam, together on your Windows computer. Discover cameras on your home network, watch their live streams and save the moments you need.",
            Font, secondary, true, 10));

        // Feature overview.
        Add(CreateLabel("What SelriNo does", subtitleFont, ink, top: 26));
        AddCard("Find and organize your cameras", "Scan your local network, test the camera's credentials and save its settings. Use ONVIF discovery or a compatible Direct RTSP address to connect.");
        AddCard("See the views that matter", "Choose a list or camera grid, expand a view to full screen and control each camera's audio. Fit preserves the whole image's proportions; Fill stretches the whole image to the view.");
        AddCard("Save the moments you need", "Record one camera or all available cameras. Choose a clip length and resolution, then review completed recordings in each camera's video gallery.");
        AddCard("Choose how you use storage", "Set a video folder and maximum storage limit. Before a recording starts, the oldest eligible videos are permanently removed if usage exceeds your limit. Save important clips elsewhere first.");
        AddCard("Pick up where you left off", "Keep your camera settings, layout and last stream on/off choices. Unavailable cameras retry automatically at your chosen interval. Saved passwords are protected for your Windows account.");
        AddCard("Made for everyday check-ins", "Watch a suitable room, pet or workspace from your Windows computer.");
        AddCard("Get connected", "Keep your computer and cameras on the same local network. For Valsalin IPCam, enable ONVIF and RTSP and configure ONVIF credentials on the camera phone. Click Scan here, select a camera, test the connection and save it. Browser and ONVIF credentials may be different.", callout: true);

        LinkLabel onvifGuide = new()
        {
            Text = AppText.T("Learn more about ONVIF and RTSP"),
            AccessibleName = AppText.T("Learn more about ONVIF and RTSP"),
            AutoSize = true,
            Dock = DockStyle.Top,
            UseMnemonic = false,
            TabStop = true,
            LinkColor = accent,
            ActiveLinkColor = Color.FromArgb(8, 71, 37),
            Margin = new Padding(0, 20, 0, 0)
        };
        // LinkVisited is set only after the browser start succeeds; any failure is reported
        // through Ui.ShowError instead of leaving the event handler.
        onvifGuide.LinkClicked += (_, _) =>
        {
            try
            {
                Process.Start(Browser("https://www.camera-vendor.example/what-is-onvif-and-rtsp.html"));
                onvifGuide.LinkVisited = true;
            }
            catch (Exception error)
            {
                Ui.ShowError(this, error);
            }
        };
        Add(onvifGuide);

        Add(CreateLabel("Designed with reuse in mind", subtitleFont, ink, top: 24));
        AddCard("A useful new role for a spare phone", "Use Valsalin IPCam to turn a compatible spare phone into a IP camera. Keep the phone powered and Valsalin IPCam active, then manage its local live video alongside your other camera live videos here.");
        Add(CreateLabel("Valsalin creates mobile apps to help you get more from both your spare phones and the phones you use every day, including Valsalin Cam and Viewer, Valsalin IPCam, DrivioCam (Dash Cam), and PicWallet.",
            Font, secondary, top: 16));
        Button siteButton = new()
        {
            Text = AppText.T("Learn more on the Valsalin website"),
            Dock = DockStyle.Top,
            AutoSize = true,
            MinimumSize = new Size(0, 48),
            Margin = new Padding(0, 24, 0, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = accent,
            ForeColor = Color.White,
            UseVisualStyleBackColor = false,
            AccessibleName = AppText.T("Learn more on the Valsalin website")
        };
        // With flat style and no border, the button shows only its accent background.
        siteButton.FlatAppearance.BorderSize = 0;
        siteButton.Click += (_, _) =>
        {
            try
            {
                Process.Start(Browser("https://www.camera-vendor.example"));
            }
            catch (Exception error)
            {
                Ui.ShowError(this, error);
            }
        };
        Add(siteButton);

        // Takes the informational version without any part after '+', so "1.2.0+abc123" becomes
        // "1.2.0"; otherwise the assembly version, and "unavailable" if neither exists.
        Assembly assembly = typeof(AboutForm).Assembly;
        string version = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
            ?? assembly.GetName().Version?.ToString()
            ?? "unavailable";
        Add(CreateLabel(AppText.F($"Version {version}"), detailFont, secondary, true, 16));
        Add(CreateLabel("Recordings saved by this application, the camera phone and a browser are separate copies, not automatic cloud backups. Save important clips before storage cleanup removes them. Features depend on camera support, permissions, app activity and network conditions.",
            detailFont, Color.FromArgb(123, 131, 125), true, 14));
        // When the resource is absent the stream is null and the logo row is simply left out.
        using (Stream? logoStream = assembly.GetManifestResourceStream(
            "SelriNo.Assets.ValsalinLogo.png"))
        {
            if (logoStream != null)
            {
                using Image sourceLogo = Image.FromStream(logoStream);
                // GDI+ needs the source stream open for the life of an image loaded from it, so a
                // Bitmap copy is kept and the stream and source image are disposed here.
                logo = new Bitmap(sourceLogo);
                Add(new PictureBox
                {
                    Image = logo,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Size = new Size(132, 132),
                    Anchor = AnchorStyles.None,
                    Margin = new Padding(0, 22, 0, 0),
                    AccessibleName = "Valsalin logo"
                });
            }
        }
        Add(CreateLabel("Developed by Valsalin Mobile", cardTitleFont, secondary, true, top: 10));

        scroll.Controls.Add(body);
        // Caps the body at the scroll panel's client width minus a scroll bar width (at least 1),
        // with height 0 meaning unlimited; a 684-pixel panel with a 17-pixel bar allows 667. The
        // bar width is always subtracted, so a vertical bar that appears later does not push the
        // body wider than the view.
        void UpdateBodyLimit(object? _, EventArgs __)
        {
            body.MaximumSize = new Size(Math.Max(1, scroll.ClientSize.Width -
                SystemInformation.VerticalScrollBarWidth), 0);
        }
        // The limit is recomputed on every resize of the scroll panel.
        scroll.ClientSizeChanged += UpdateBodyLimit;

        FlowLayoutPanel footer = new()
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8)
        };
        Button close = Ui.Button("Close", (_, _) => Close(), 90);
        // Together with CancelButton, pressing Esc closes the dialog.
        close.DialogResult = DialogResult.Cancel;
        CancelButton = close;
        footer.Controls.Add(close);

        Controls.Add(scroll);
        Controls.Add(footer);
        Controls.Add(header);
        // Bringing the Fill panel to the front makes it dock after the header and footer, so it
        // takes only the space they leave.
        scroll.BringToFront();
        // Applies the limit once at startup, since no resize event has fired yet.
        UpdateBodyLimit(null, EventArgs.Empty);
    }

    /// <summary>
    /// Base disposal runs first, so child controls that still point at the logo and fonts are gone
    /// before those are released; on the finalizer path nothing extra is freed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposing) return;
        logo?.Dispose();
        logo = null;
        foreach (Font font in ownedFonts) font.Dispose();
        ownedFonts.Clear();
    }

    /// <summary>
    /// Makes a Segoe UI font at the given point size and registers it for disposal with the form.
    /// </summary>
    private Font CreateFont(float size, FontStyle style = FontStyle.Regular)
    {
        Font font = new("Segoe UI", size, style);
        ownedFonts.Add(font);
        return font;
    }

    /// <summary>
    /// The start that opens a URL in the default browser. UseShellExecute does that on .NET; Mono on
    /// Linux cannot open a URL through the shell, so there the URL is handed to xdg-open.
    /// </summary>
    private static ProcessStartInfo Browser(string url) => Environment.OSVersion.Platform == PlatformID.Unix
        ? new ProcessStartInfo("xdg-open", url) { UseShellExecute = false }
        : new ProcessStartInfo(url) { UseShellExecute = true };

    /// <summary>Creates an application-themed label with an English fallback and
    /// non-clipping DPI-aware vertical bounds.</summary>
    internal static Label CreateLabel(string text, Font font, Color color, bool centered = false, int top = 0) => new()
    {
        Text = AppText.T(text),
        Font = font,
        ForeColor = color,
        AutoSize = true,
        Dock = DockStyle.Top,
        UseMnemonic = false,
        TextAlign = centered ? ContentAlignment.MiddleCenter : ContentAlignment.TopLeft,
        Margin = new Padding(0, top, 0, 0)
    };

}
