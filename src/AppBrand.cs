namespace RemoteSupport2528;

/// <summary>Company badge and fixed dark application header.</summary>
internal static class AppBrand
{
    private static readonly Lazy<Image> dark = new(() =>
    {
        using var stream = typeof(AppBrand).Assembly
            .GetManifestResourceStream("RemoteSupport2528.Brand.dark.png") ?? throw new InvalidOperationException("Brand asset missing");
        using var image = Image.FromStream(stream);
        // Image.FromStream needs its stream to stay open for the image's lifetime, so copy into a
        // Bitmap that stays valid after both are disposed.
        return new Bitmap(image);
    });
    private static readonly Lazy<Bitmap> companyIcon = new(() => AppIcons.Customer.ToBitmap());

    internal static Image Dark => dark.Value;

    /// <summary>Draws the complete customer badge as one centred unit.</summary>
    internal static void DrawCompany(Graphics graphics, RectangleF bounds, string account)
    {
        var shown = account.ToUpperInvariant();
        // The icon is a square whose side equals the badge height.
        var iconSize = bounds.Height;
        var gap = bounds.Height * 0.18f;   // the measured standard gap: 29 px at 162 px height
        var maxTextWidth = bounds.Width - iconSize - gap;
        // Stop when the icon and gap leave no width for text, so nothing is drawn partly.
        if (maxTextWidth <= 0)
        {
            return;
        }

        var nameSize = bounds.Height * 0.57f;
        using (var format = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.NoClip })
        {
            using var measuring = MakeFont(nameSize);
            var measured = graphics.MeasureString(shown, measuring, PointF.Empty, format).Width;
            if (measured > maxTextWidth)
            {
                // Width grows about linearly with size. At 162 px height the start size is 92.3
                // px; a 300 px name with 200 px free scales by 2/3 to about 61.6 px.
                nameSize *= maxTextWidth / measured;   // constrained only when the name requires it
            }
        }
        using var bold = MakeFont(nameSize);
        using var regular = new Font("Segoe UI", bounds.Height * 0.13f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var format2 = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.NoClip };
        // Measure again with the final font, and centre on the wider of name and title.
        var nameWidth = graphics.MeasureString(shown, bold, PointF.Empty, format2).Width;
        var titleWidth = graphics.MeasureString("REMOTE SUPPORT", regular, PointF.Empty, format2).Width;
        var unitWidth = iconSize + gap + Math.Max(nameWidth, titleWidth);
        var unitX = bounds.X + (bounds.Width - unitWidth) / 2f;
        graphics.DrawImage(companyIcon.Value, new RectangleF(unitX, bounds.Y, iconSize, iconSize));
        var textX = unitX + iconSize + gap;
        using var name = new SolidBrush(Color.FromArgb(24, 55, 84));
        using var title = new SolidBrush(Color.FromArgb(126, 157, 198));
        graphics.DrawString(shown, bold, name,
            new PointF(textX, bounds.Y + bounds.Height * 0.07f), format2);
        graphics.DrawString("REMOTE SUPPORT", regular, title,
            new PointF(textX, bounds.Bottom - bounds.Height * 0.19f), format2);
    }

    private static Font MakeFont(float size) =>
        new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel);

    internal static void Draw(Graphics graphics, RectangleF bounds)
    {
        // Zero or negative bounds would give a zero or negative scale.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }
        // One factor for both axes keeps the aspect ratio. A 400×100 image in 200×200 gets scale
        // 0.5, draws 200×50, and is offset 75 px down.
        var scale = Math.Min(bounds.Width / Dark.Width, bounds.Height / Dark.Height);
        var width = Dark.Width * scale;
        var height = Dark.Height * scale;
        graphics.DrawImage(Dark, new RectangleF(bounds.X, bounds.Y + (bounds.Height - height) / 2, width, height));
    }
}
