/*
 * Sizes the dashboard start page to the window, builds its grouped tiles and routes tile clicks to
 * the matching screen. ApplyStartPageSizing picks header and footer heights from height bands and
 * splits the header width between logo, four selector buttons and title text. It then calls
 * FitHeaderSelectorsTogether, RequiredCopyrightFooterHeight and FitStartPageHeaderFont to fit
 * text, and WPApplyWorkflowSizing for the tile rows. AddTileTo wires every part of a tile to
 * ActivateTile and to hover tracking through the shared hoveredTile field. Targets other than a
 * few special ones open in one reusable MainForm kept in reusableRouteHost, which
 * ConfigureReusableRouteHost switches between an invisible route owner and a maximized main
 * workspace.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SchiesssportManagerW {
    internal sealed partial class W400DashboardForm : Form {
        /// <summary>
        /// Recomputes all start-page sizes from ClientSize and does nothing until root and tileGrid
        /// exist. The footer height is measured before the exit column width is updated further
        /// down, so it uses the exit column width left by the previous pass.
        /// </summary>
        private void ApplyStartPageSizing()
        {
            if (root == null || tileGrid == null)
            {
                return;
            }

            // Height is clamped to at least 700, so short windows fall into the lowest band. Width
            // of at least 1 keeps the later width arithmetic positive.
            int h = Math.Max(700, ClientSize.Height);
            int w = Math.Max(1, ClientSize.Width);

            // Header height bands, for example h = 860 gives 160 and h = 760 gives 150. Any height
            // below 750, including every clamped height, gives 145.
            float newTopHeight = h >= 1000 ? 180f
                : h >= 900 ? 170f
                : h >= 820 ? 160f
                : h >= 750 ? 150f
                : 145f;
            float preferredFooterHeight = h >= 850 ? 82f : 72f;
            float newFooterHeight = Math.Max(preferredFooterHeight, RequiredCopyrightFooterHeight(w));

            // Row 0 is the header and row 2 the footer, both absolute. Row 1 is switched to
            // percent further down so that it takes the rest of the height.
            root.RowStyles[0].Height = newTopHeight;
            root.RowStyles[2].SizeType = SizeType.Absolute;
            root.RowStyles[2].Height = newFooterHeight;

            // Inner header width after root padding and header margin and padding. The logo, both
            // selector blocks and the title all share this value.
            int available = Math.Max(1, w - root.Padding.Horizontal - header.Margin.Horizontal - header.Padding.Horizontal);

            // Starting shares are 12% for the logo and 22% for each selector block, so available =
            // 1000 gives 120 and 220. The selector width is then widened to the widest text line
            // of any selector in 8 pt bold, plus grid padding, button margin, button padding and
            // 12 px.
            int LogoWidth = (int)Math.Floor(available * 0.12d);
            int selectorWidth = (int)Math.Floor(available * 0.22d);
            using (Font selectorProbeFont = new Font("Segoe UI", 8f, FontStyle.Bold))
            {
                foreach (Button selector in new[] { themeButton, languageButton, layoutButton, networkButton })
                {
                    using (Graphics selectorGraphics = selector.CreateGraphics())
                    {
                        // Splitting on both CRLF and LF measures each explicit line on its own.
                        // Null text counts as one empty line.
                        foreach (string line in (selector.Text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                        {
                            int lineWidth = (int)Math.Ceiling(selectorGraphics.MeasureString(line, selectorProbeFont).Width);
                            int paddedWidth = lineWidth + leftSelectorGrid.Padding.Horizontal + selector.Margin.Horizontal + selector.Padding.Horizontal + 12;
                            selectorWidth = Math.Max(selectorWidth, paddedWidth);
                        }
                    }
                }
            }

            using (Graphics layoutGraphics = header.CreateGraphics())
            {
                // Converts centimetres to pixels as DpiX / 2.54. At 96 dpi, 1.5 cm rounds to 57 px
                // of minimum logo width and 0.5 cm to 19 px of gap.
                int minimumLogoWidth = (int)Math.Round(1.5d * layoutGraphics.DpiX / 2.54d);
                int minimumLogoGap = (int)Math.Round(0.5d * layoutGraphics.DpiX / 2.54d);
                // The title keeps 38% of available, capped at 400 px, and each side gets half of
                // the rest minus 16. For available = 1000 that is 380 and (1000 - 380 - 16) / 2 =
                // 302. A 220 px selector then leaves the logo min(120 + 57 + 19, 302 - 220) = 82.
                // The logo never goes below zero because the selector is capped at the side width
                // first.
                int titleReserve = Math.Min(400, (int)(available * 0.38d));
                int maximumSideSelectorWidth = Math.Max(1, (available - titleReserve - 16) / 2);
                selectorWidth = Math.Min(selectorWidth, maximumSideSelectorWidth);
                LogoWidth = Math.Min(LogoWidth + minimumLogoWidth + minimumLogoGap, maximumSideSelectorWidth - selectorWidth);
            }
            // The measuring loop above read the grid padding before it is reset here. The
            // row-height loop below reads the new 4 px sides.
            leftSelectorGrid.Padding = new Padding(4, 0, 4, 0);
            rightSelectorGrid.Padding = new Padding(4, 0, 4, 0);
            header.LogoWidth = LogoWidth;
            header.SelectorWidth = selectorWidth;

            // Inner height of the header row, less 6 px. With zero header margin and padding, a
            // 160 px header gives 154.
            int contentHeight = Math.Max(1, (int)newTopHeight - header.Margin.Vertical - header.Padding.Vertical - 6);

            // Each selector may use at most half the content height, matching the two stacked
            // selector rows that are sized below.
            FitHeaderSelectorsTogether(selectorWidth, contentHeight / 2);

            if (exitButton != null)
            {
                const float exitButtonFont = 9f;
                // The font is only replaced when its size differs by more than 0.01 pt, so
                // repeated sizing passes do not allocate a new font each time.
                if (Math.Abs(exitButton.Font.SizeInPoints - exitButtonFont) > 0.01f)
                {
                    exitButton.Font = new Font("Segoe UI", exitButtonFont, FontStyle.Bold);
                }
                // The exit column is at least 180 px wide, or the measured exit text plus 56 px
                // when that is wider.
                ColumnStyle exitColumn = footerGrid.ColumnStyles[1];
                Size exitPreferred = TextRenderer.MeasureText(W1132DashboardText.Exit, exitButton.Font);
                exitColumn.Width = Math.Max(180, exitPreferred.Width + 56);
            }

            // rowGap starts at a quarter of the content height. The loop raises it to 64 px scaled
            // by DpiY plus margin, and to the wrapped text height plus margin, padding and 8. It
            // is then capped at half the content height. For 154 px at 96 dpi it starts at 38,
            // becomes at least 64 plus the margin, and is capped at 77.
            int rowGap = contentHeight / 4;

            foreach (Button selector in new[] { themeButton, languageButton, layoutButton, networkButton })
            {
                // Wrap width is the selector width less padding, margin and 4 px. With compatible
                // rendering the GDI+ height is also measured and the larger of the two is kept,
                // because the two renderers can wrap text to different heights.
                int inner = Math.Max(1, selectorWidth - leftSelectorGrid.Padding.Horizontal - selector.Margin.Horizontal - selector.Padding.Horizontal - 4);
                Size wrappedTextSize = TextRenderer.MeasureText(
                    selector.Text,
                    selector.Font,
                    new Size(inner, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                int wrappedTextHeight = wrappedTextSize.Height;
                using (Graphics g = selector.CreateGraphics())
                {
                    rowGap = Math.Max(rowGap, (int)Math.Ceiling(64f * g.DpiY / 96f) + selector.Margin.Vertical);
                    if (selector.UseCompatibleTextRendering)
                    {
                        wrappedTextHeight = Math.Max(wrappedTextHeight, (int)Math.Ceiling(g.MeasureString(selector.Text, selector.Font, inner).Height));
                    }
                }
                rowGap = Math.Max(rowGap, wrappedTextHeight + selector.Margin.Vertical + selector.Padding.Vertical + 8);
            }

            rowGap = Math.Min(rowGap, contentHeight / 2);
            foreach (TableLayoutPanel selectorHost in new[] { leftSelectorGrid, rightSelectorGrid })
            {
                // Both selector grids get the same absolute height for rows 1 and 2, so the left
                // and right selectors line up.
                selectorHost.RowStyles[1].SizeType = SizeType.Absolute;
                selectorHost.RowStyles[2].SizeType = SizeType.Absolute;
                selectorHost.RowStyles[1].Height = rowGap;
                selectorHost.RowStyles[2].Height = rowGap;
            }

            // The height bands above never exceed 180, so this yields 32. The value serves as the
            // text row height in pixels and as the height limit for both header fonts.
            float OutputHeadTextFontPt = newTopHeight >= 190f ? 42f : 32f;
            header.TextRowHeight = (int)OutputHeadTextFontPt;
            header.ButtonRowHeight = rowGap;
            // Title width is what remains after both logo and selector blocks and 16 px, for
            // example 1000 - 2 * (82 + 220) - 16 = 380.
            int textAvailableWidth = Math.Max(1, available - 2 * (LogoWidth + selectorWidth) - 16);
            header.TextWidth = textAvailableWidth;
            header.PerformLayout();

            // The title starts at 18 pt and the subtitle at 24 pt, and both may shrink to 12 pt.
            // The fonts they are given are kept in startPageTitleFont and startPageSubtitleFont so
            // they can be disposed later.
            FitStartPageHeaderFont(
                titleLabel,
                ref startPageTitleFont,
                18f,
                12f,
                textAvailableWidth,
                (int)OutputHeadTextFontPt);
            FitStartPageHeaderFont(
                subtitleLabel,
                ref startPageSubtitleFont,
                24f,
                12f,
                textAvailableWidth,
                (int)OutputHeadTextFontPt);

            // themeIndex is clamped into the themes array, so an out-of-range index still selects
            // the first or last theme.
            ThemeDefinition startPageTheme = themes[Math.Max(0, Math.Min(themeIndex, themes.Length - 1))];
            titleLabel.ForeColor = startPageTheme.Text;
            subtitleLabel.ForeColor = startPageTheme.Accent;

            // Tile area height is the window height less root padding, header, footer and
            // activation guide, but never less than 250 px.
            float minimumTileHeight = 250f;
            float headerAndBottomHeight = newTopHeight + newFooterHeight + W1130ActivationGuideHeight;
            float targetTileAreaHeight = Math.Max(minimumTileHeight, h - root.Padding.Vertical - headerAndBottomHeight);

            // The middle row takes all remaining height as 100 percent. The explicit target height
            // only reaches WPApplyWorkflowSizing, which runs only when the tile grid has at least
            // three rows.
            root.RowStyles[1].SizeType = SizeType.Percent;
            root.RowStyles[1].Height = 100f;

            if (tileGrid.RowStyles.Count >= 3)
            {
                WPApplyWorkflowSizing(targetTileAreaHeight);
            }
        }

        /// <summary>
        /// Gives all four selectors one shared bold font: the smallest size any of them needs to
        /// fit both width and height, clamped to 8–12 pt. Sizes scale linearly from a 12 pt probe,
        /// so a widest line of 200 px against 150 px of room gives 12 * 150 / 200 = 9 pt.
        /// </summary>
        private void FitHeaderSelectorsTogether(int selectorWidth, int availableHeight)
        {
            Button[] selectors = new[] { themeButton, languageButton, layoutButton, networkButton };
            float preferredSize = 12f;
            foreach (Button selector in selectors)
            {
                int inner = Math.Max(1, selectorWidth
                    - leftSelectorGrid.Padding.Horizontal
                    - selector.Margin.Horizontal
                    - selector.Padding.Horizontal
                    - 8);
                string[] lines = (selector.Text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                using (Font fitFont = new Font("Segoe UI", 12f, FontStyle.Bold))
                using (Graphics g = selector.CreateGraphics())
                {
                    // Starting at 1 keeps the division below from dividing by zero when all lines
                    // are empty.
                    float lineFit = 1f;
                    foreach (string line in lines)
                    {
                        lineFit = Math.Max(lineFit, g.MeasureString(line, fitFont).Width);
                    }
                    preferredSize = Math.Min(preferredSize, 12f * inner / lineFit);

                    // Total height is the probe line height times the number of lines, at least
                    // one. For example, three lines of 21.3 px give 64, and against 60 px of room
                    // that gives 12 * 60 / 64 = 11.25 pt.
                    float totalHeight = fitFont.GetHeight(g) * Math.Max(1, lines.Length);
                    int heightInner = Math.Max(
                        1,
                        availableHeight
                        - selector.Margin.Vertical
                        - selector.Padding.Vertical - 8);
                    preferredSize = Math.Min(
                        preferredSize,
                        12f * heightInner / totalHeight);
                }
            }

            // The shared size is clamped so it never rises above 12 pt or falls below 8 pt, even
            // when the measured room is tiny.
            preferredSize = Math.Max(8f, Math.Min(12f, preferredSize));
            foreach (Button selector in selectors)
            {
                if (Math.Abs(selector.Font.SizeInPoints - preferredSize) > 0.01f)
                {
                    selector.Font = new Font("Segoe UI", preferredSize, FontStyle.Bold);
                }
                // Alignment and AutoEllipsis are set on every call, even when the font did not
                // change.
                selector.TextAlign = ContentAlignment.MiddleLeft;
                selector.AutoEllipsis = false;
            }
        }

        private float RequiredCopyrightFooterHeight(int dashboardWidth)
        {
            if (footerLabel == null || footerGrid == null || copyrightPanel == null)
            {
                return 72f;
            }

            int preferredWidth = Math.Max(1, dashboardWidth
                - root.Padding.Horizontal
                - footerGrid.Padding.Horizontal
                - (int)footerGrid.ColumnStyles[1].Width
                - copyrightPanel.Margin.Horizontal
                - copyrightPanel.Padding.Horizontal);
            // Once the panel has a width, the narrower of its actual and expected widths is used.
            // The text then wraps to at least as many lines as either width would give.
            int currentPanelWidth = copyrightPanel.ClientSize.Width - copyrightPanel.Padding.Horizontal;
            int measurementWidth = currentPanelWidth > 0
                ? Math.Max(1, Math.Min(preferredWidth, currentPanelWidth))
                : preferredWidth;
            Size textSize;
            using (Graphics graphics = footerLabel.CreateGraphics())
            {
                // Measures with word wrapping at the chosen width and unlimited height, treating
                // the text like a multi-line text box without added padding.
                textSize = TextRenderer.MeasureText(
                    graphics,
                    footerLabel.Text ?? string.Empty,
                    footerLabel.Font,
                    new Size(measurementWidth, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            }

            // Falls back to 96 dpi when W2309Dpi.Of gives no positive value. The gap is 14 px
            // scaled by dpi and never less than 14, so 144 dpi gives 21 px.
            int dpiY = W2309Dpi.Of(this) > 0 ? W2309Dpi.Of(this) : 96;
            int fourPointGap = Math.Max(14, (int)Math.Ceiling(14.0 * dpiY / 96.0));
            return textSize.Height + footerGrid.Padding.Vertical + copyrightPanel.Margin.Vertical + copyrightPanel.Padding.Vertical + fourPointGap;
        }

        /// <summary>
        /// Shrinks a bold Segoe UI font from preferredSize until every line fits availableWidth and
        /// all lines together fit availableHeight. It rounds down to half points, never goes below
        /// minimumSize, and only swaps the label font when something differs. ownedFont is the
        /// caller's field holding the font this form allocated for the label; it is replaced
        /// through the ref.
        /// </summary>
        private static void FitStartPageHeaderFont(
            Label label,
            ref Font ownedFont,
            float preferredSize,
            float minimumSize,
            int availableWidth,
            int availableHeight)
        {
            if (label == null || label.IsDisposed)
            {
                return;
            }

            // CR and LF both split and empty entries are dropped, so a CRLF counts as one break.
            // Empty text is measured as a single space so that there is still one line height.
            string[] lines = (label.Text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
            {
                lines = new[] { " " };
            }

            float size = preferredSize;
            using (Font probeFont = new Font("Segoe UI", preferredSize, FontStyle.Bold, GraphicsUnit.Point))
            using (Graphics graphics = label.CreateGraphics())
            {
                int textWidth = 1;
                foreach (string line in lines)
                {
                    // Width of each line on a single line without padding; the widest line wins,
                    // with a minimum of 1.
                    textWidth = Math.Max(textWidth, TextRenderer.MeasureText(
                        graphics,
                        line,
                        probeFont,
                        new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);
                }

                int textHeight = Math.Max(1, (int)Math.Ceiling(probeFont.GetHeight(graphics) * lines.Length));
                // 12 px horizontal and 6 px vertical allowance at 96 dpi, scaled by dpi, plus the
                // label's own padding.
                int widthPadding = (int)Math.Ceiling(12f * graphics.DpiX / 96f) + label.Padding.Horizontal;
                int heightPadding = (int)Math.Ceiling(6f * graphics.DpiY / 96f) + label.Padding.Vertical;
                float widthFit = Math.Max(1, availableWidth - widthPadding) / (float)textWidth;
                float heightFit = Math.Max(1, availableHeight - heightPadding) / (float)textHeight;
                // The scale factor is capped at 1, so the font never grows past preferredSize. For
                // example, 24 pt with a 500 px line in 380 px gives a width fit of 368 / 500 =
                // 0.736. A 43 px line height in 32 px gives 26 / 43 ≈ 0.60, so 14.4 pt, which
                // floors to 14.
                size = preferredSize * Math.Min(1f, Math.Min(widthFit, heightFit));
            }

            size = Math.Max(minimumSize, (float)Math.Floor(size * 2f) / 2f);
            // A new font is needed when none is owned yet, when the owned font is not bold Segoe
            // UI in points at this size, or when the label currently shows some other font object.
            bool changedAllocatedFont =
                ownedFont == null
                || !string.Equals(ownedFont.Name, "Segoe UI", StringComparison.OrdinalIgnoreCase)
                || ownedFont.Style != FontStyle.Bold
                || ownedFont.Unit != GraphicsUnit.Point
                || Math.Abs(ownedFont.SizeInPoints - size) >= 0.01f
                || !ReferenceEquals(label.Font, ownedFont);

            if (!changedAllocatedFont)
            {
                return;
            }

            // The replacement is stored and assigned to the label before any old font is disposed,
            // so the label never holds a disposed font. The label's previous font is also disposed
            // unless it is the old owned font or the replacement.
            Font oldLabelFont = label.Font;
            Font replacement = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Point);
            Font obsoleteOwnedFont = ownedFont;
            ownedFont = replacement;

            label.Font = replacement;

            obsoleteOwnedFont?.Dispose();
            if (oldLabelFont != null && !ReferenceEquals(oldLabelFont, obsoleteOwnedFont) && !ReferenceEquals(oldLabelFont, replacement))
            {
                oldLabelFont.Dispose();
            }
        }

        /// <summary>
        /// Both fields are cleared before disposing. The next FitStartPageHeaderFont call then sees
        /// null and allocates fresh fonts.
        /// </summary>
        private void DisposeStartPageHeaderFonts()
        {
            Font oldTitleFont = startPageTitleFont;
            Font oldSubtitleFont = startPageSubtitleFont;
            startPageTitleFont = null;
            startPageSubtitleFont = null;

            oldTitleFont?.Dispose();
            oldSubtitleFont?.Dispose();
        }

        /// <summary>
        /// Builds a rounded group with a 42 px heading row and four equal tile rows. The caption is
        /// localized once at creation. The group and its heading are recorded in groupPanels and
        /// groupTitleLabels.
        /// </summary>
        private TableLayoutPanel CreateThemeGroup(string caption)
        {
            RoundedBorderTableLayoutPanel group = new RoundedBorderTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Margin = new Padding(8),
                Padding = new Padding(10),
                BorderStyle = BorderStyle.None,
                Radius = 12,
                BorderWidth = 4.8f
            };
            group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Die Überschrift bleibt fest, die vier Tile-Zeilen teilen sich den Rest gleichmäßig.
            group.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            for (int i = 1; i < 5; i++)
            {
                group.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
            }

            Label title = new Label
            {
                Dock = DockStyle.Fill,
                Text = W500Localization.T(caption),
                Font = new Font("Segoe UI", 15.20f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 4, 0),
                AutoEllipsis = true
            };
            group.Controls.Add(title, 0, 0);
            groupPanels.Add(group);
            groupTitleLabels.Add(title);
            return group;
        }

        /// <summary>
        /// Builds one clickable tile with a title row above a body holding the description and page
        /// number, wires it, and places it in the given host cell. Tiles are compact while the
        /// client height is below 850. alignWithOuterGroup tightens the margins and centres the
        /// description vertically.
        /// </summary>
        private void AddTileTo(TableLayoutPanel host, int column, int row, DashboardEntry entry, bool alignWithOuterGroup)
        {
            bool compactTiles = ClientSize.Height < 850;
            RoundedTilePanel tile = new RoundedTilePanel
            {
                Dock = DockStyle.Fill,
                Margin = alignWithOuterGroup ? new Padding(4, 3, 4, 3) : compactTiles ? new Padding(4) : new Padding(6, 5, 6, 5),
                Padding = compactTiles ? new Padding(8, 3, 8, 3) : new Padding(10, 3, 10, 4),
                Cursor = Cursors.Hand,
                Tag = entry.Target,
                Radius = 12,
                BorderWidth = 3.0f
            };

            TableLayoutPanel headerTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = compactTiles ? 27 : 31,
                ColumnCount = 1,
                RowCount = 1,
                BackColor = Color.Transparent,
                Tag = entry.Target,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            headerTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            Label title = new Label
            {
                Dock = DockStyle.Fill,
                Text = (entry.Target.StartsWith("v2-", StringComparison.Ordinal)
                    ? ""
                    : W2530Navigation.Number(entry.Target) + " ")
                    + WV2Text.T(entry.Title),
                Font = new Font("Segoe UI", compactTiles ? 11.00f : 12.20f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                // Die Navigationsziffer wird beim Dashboard nie vom Sprachmenü umschrieben.
                Tag = "NO_LOCALIZE;NO_NUMBER",
                UseCompatibleTextRendering = true
            };
            headerTable.Controls.Add(title, 0, 0);

            Label desc = new Label
            {
                Dock = DockStyle.Fill,
                Text = WV2Text.T(entry.Description),
                Font = new Font("Segoe UI", compactTiles ? 8.8f : 10.0f, FontStyle.Regular),
                TextAlign = alignWithOuterGroup ? ContentAlignment.MiddleLeft : ContentAlignment.TopLeft,
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                Padding = new Padding(0, alignWithOuterGroup ? 1 : 2, 0, 0),
                Tag = "NO_LOCALIZE;NO_NUMBER",
                UseCompatibleTextRendering = true
            };

            TableLayoutPanel copyFrame = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent,
                Tag = entry.Target
            };
            copyFrame.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // The 10 px right margin separates the description from the page number column.
            desc.Margin = new Padding(0, 0, 10, 0);
            copyFrame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Label pageNumber = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Right,
                Text = W5210ControlNumbering.DashboardPageNumber(entry.Number),
                Font = new Font("Segoe UI", compactTiles ? 7.8f : 8.8f, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0),
                Padding = new Padding(0, 1, 0, 0),
                Tag = entry.Target,
                BackColor = Color.Transparent,
                AutoEllipsis = false,
                UseCompatibleTextRendering = false
            };
            // The page number column is fixed at 82 or 108 px, and the description takes the rest
            // of the width.
            copyFrame.ColumnStyles.Add(new ColumnStyle(
                SizeType.Absolute,
                compactTiles ? 82f : 108f));
            copyFrame.Controls.Add(desc, 0, 0);
            copyFrame.Controls.Add(pageNumber, 1, 0);

            tile.Controls.Add(copyFrame);
            // Every layer of the tile is wired to the same target and tile, so a click or mouse
            // entry on any child activates or highlights the whole tile. Only the tile itself gets
            // the leave handler.
            WireTile(copyFrame, entry.Target, tile);
            WireTile(pageNumber, entry.Target, tile);

            // The page number and title go into primaryLabels and the description into
            // secondaryLabels.
            primaryLabels.Add(pageNumber);

            tile.Controls.Add(headerTable);
            WireTile(tile, entry.Target, tile);
            WireTile(headerTable, entry.Target, tile);
            WireTile(title, entry.Target, tile);
            WireTile(desc, entry.Target, tile);
            WireTileHoverLeave(tile);
            tiles.Add(tile);

            primaryLabels.Add(title);
            secondaryLabels.Add(desc);
            host.Controls.Add(tile, column, row);

            // Tooltip and accessible description put the number with the title, the description
            // and the page number on separate lines. They use W500Localization.T, while the
            // visible labels use WV2Text.T.
            string TooltipText = W2530Navigation.Number(entry.Target)
                + " " + W500Localization.T(entry.Title)
                + Environment.NewLine + W500Localization.T(entry.Description)
                + Environment.NewLine + W5210ControlNumbering.DashboardPageNumber(entry.Number);
            tile.AccessibleName = W2530Navigation.Number(entry.Target) + " " + W500Localization.T(entry.Title);
            tile.AccessibleDescription = TooltipText;
            // Applied recursively, so the hint also appears while the pointer is over any child
            // control.
            SetW2530NavigationHint(tile, TooltipText);
            // The "communications" tile is registered under "invitations"; every other tile is
            // registered under its own target.
            W1101UiSettings.RegisterNavigation(tile, entry.Target == "communications" ? "invitations" : entry.Target);
        }

        private void SetW2530NavigationHint(Control control, string text)
        {
            w2530NavigationTip.SetToolTip(control, text);
            foreach (Control child in control.Controls)
            {
                SetW2530NavigationHint(child, text);
            }
        }

        /// <summary>
        /// Each call adds a new pair of handlers, so wiring the same control twice would run them
        /// twice.
        /// </summary>
        private void WireTile(Control control, string target, RoundedTilePanel tile)
        {
            control.Click += delegate { ActivateTile(target); };
            control.MouseEnter += delegate
            {
                SetHoveredTile(tile);
            };
        }

        /// <summary>
        /// MouseLeave also fires when the pointer moves onto a child control. Hover is therefore
        /// cleared only when the cursor is really outside the tile and this tile is still the
        /// hovered one.
        /// </summary>
        private void WireTileHoverLeave(RoundedTilePanel tile)
        {
            tile.MouseLeave += delegate
            {
                if (tile.IsDisposed)
                {
                    return;
                }

                Point cursorInTile = tile.PointToClient(Cursor.Position);
                if (!tile.ClientRectangle.Contains(cursorInTile) && hoveredTile == tile)
                {
                    SetHoveredTile(null);
                }
            };
        }

        /// <summary>
        /// Keeps the single hoveredTile field in step with the display. It resets the previous tile
        /// to the theme's tile surface and tints the new one toward the accent colour: 6% for
        /// glare-free white themes and 10% otherwise. Passing null only clears the hover, and
        /// passing the current tile does nothing. Invalidate(true) also repaints the children.
        /// </summary>
        private void SetHoveredTile(RoundedTilePanel tile)
        {
            if (hoveredTile == tile)
            {
                return;
            }

            RoundedTilePanel previousTile = hoveredTile;
            hoveredTile = tile;

            if (previousTile != null && !previousTile.IsDisposed)
            {
                Color normalSurface = DashboardTileSurface(themes[themeIndex]);
                previousTile.BackColor = normalSurface;
                previousTile.FillColor = normalSurface;
                previousTile.Invalidate(true);
            }

            if (tile != null && !tile.IsDisposed)
            {
                ThemeDefinition theme = themes[themeIndex];
                Color normalSurface = DashboardTileSurface(theme);
                Color hoverSurface = Blend(normalSurface, theme.Accent, IsGlareFreeWhiteTheme(theme) ? 0.06f : 0.10f);
                tile.BackColor = hoverSurface;
                tile.FillColor = hoverSurface;
                tile.Invalidate(true);
            }
        }

        /// <summary>
        /// WV2Activate gets the first chance; when it returns true nothing else runs. Otherwise
        /// usage is recorded and the checks run in order. Settings is allowed even in client mode,
        /// then the client-mode restriction applies, then the special targets, and any other target
        /// goes to OpenWTarget.
        /// </summary>
        private void ActivateTile(string target)
        {
            if (!WV2Activate(target))
            {
                W1703UsageStatistics.Record(W400Edition.DataSubfolder, "Dashboard:W:" + target);
                if (string.Equals(target, "settings", StringComparison.OrdinalIgnoreCase))
                {
                    ShowDisplaySettings();
                    return;
                }
                if (W6100MultiUser.ClientModeSelected && !IsClientWorkArea(target))
                {
                    W500Localization.ShowMessage(
                        this,
                        "Dieser Rechner ist als Ergebnis-Arbeitsplatz am W-Server angemeldet. Hier stehen Ergebniserfassung, Kontrolle, Auswertung, Ausgabe und Hilfe zur Verfügung. Teilnehmer-Neuanlage, Stammdaten, Importe, Einladungen, Urkunden und Verwaltung bleiben Aufgaben des Servers.",
                        "Server-Aufgabe",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
                if (string.Equals(target, "master", StringComparison.OrdinalIgnoreCase))
                {
                    OpenSharedMasterData();
                    return;
                }
                if (string.Equals(target, "clubs", StringComparison.OrdinalIgnoreCase))
                {
                    OpenSharedClubDirectory();
                    return;
                }
                if (string.Equals(target, "catalog", StringComparison.OrdinalIgnoreCase))
                {
                    ShowStandaloneCatalogCenter();
                    return;
                }
                if (string.Equals(target, "help", StringComparison.OrdinalIgnoreCase))
                {
                    OpenCurrentManual();
                    return;
                }
                OpenWTarget(target);
            }
        }

        /// <summary>
        /// The five targets a client workstation may open, compared case-insensitively. "help" is
        /// among them, so it passes the client check in ActivateTile.
        /// </summary>
        private static bool IsClientWorkArea(string target)
        {
            return string.Equals(target, "analysis", StringComparison.OrdinalIgnoreCase)
                || string.Equals(target, "entry", StringComparison.OrdinalIgnoreCase)
                || string.Equals(target, "control", StringComparison.OrdinalIgnoreCase)
                || string.Equals(target, "output", StringComparison.OrdinalIgnoreCase)
                || string.Equals(target, "help", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "main" shows the reusable host as the modal main workspace. Every other target is routed
        /// through the invisible host.
        /// </summary>
        private void OpenWTarget(string target)
        {
            if (!string.Equals(target, "main", StringComparison.OrdinalIgnoreCase))
            {
                OpenReusableRoute(target);
                return;
            }

            ShowReusableMainWorkspace(GetReusableRouteHost());
        }

        /// <summary>
        /// Shows the reusable host modally as the maximized workspace and hands control back to the
        /// dashboard when it closes or hides. A visible form is hidden first because a modal show
        /// needs a hidden form.
        /// </summary>
        private void ShowReusableMainWorkspace(MainForm form)
        {
            if (form.Visible)
            {
                form.Hide();
            }
            ConfigureReusableRouteHost(form, true);
            // Clears any dialog result left from an earlier use before the form is shown again.
            form.DialogResult = DialogResult.None;
            // A pending workspace is activated either as soon as the form becomes visible, or by
            // the timer below.
            EventHandler showPending = delegate (object sender, EventArgs e)
            {
                if (form.Visible && form.HasPendingW1805Workspace)
                {
                    form.ActivatePendingW1805Workspace();
                }
            };
            form.VisibleChanged += showPending;
            // The 1 ms timer ticks inside the modal loop. It retries until the form is visible
            // with non-zero opacity and stops once nothing is pending or the form is disposed. The
            // using block disposes it after the dialog returns.
            using (System.Windows.Forms.Timer activatePending = new System.Windows.Forms.Timer { Interval = 1 })
            {
                activatePending.Tick += delegate (object sender, EventArgs e)
                {
                    if (form.IsDisposed || !form.HasPendingW1805Workspace)
                    {
                        activatePending.Stop();
                        return;
                    }

                    if (form.Visible && form.Opacity > 0)
                    {
                        form.ActivatePendingW1805Workspace();
                    }

                    if (!form.HasPendingW1805Workspace)
                    {
                        activatePending.Stop();
                    }
                };
                activatePending.Start();
                // The dashboard's Enabled state is captured before the dialog so it can be
                // restored under Mono in the finally block.
                bool dashboardEnabled = Enabled;
                try
                {
                    W400ThemeManager.ShowDialogPrepared(form, this);
                }
                finally
                {
                    // Runs even if the dialog throws: the timer is stopped, the handler unhooked,
                    // the host hidden and focus returned to the dashboard.
                    activatePending.Stop();
                    form.VisibleChanged -= showPending;
                    if (!form.IsDisposed && form.Visible)
                    {
                        form.Hide();
                    }
                    // Mono's ShowDialog sets Enabled = false on the other forms and sets it back
                    // only when the dialog closes; "← Zurück" hides the host instead of closing
                    // it, so under Mono the dashboard is given its state back here.
                    if (Type.GetType("Mono.Runtime") != null) Enabled = dashboardEnabled;
                    W400ThemeManager.RestoreDialogOwnerFocus(this);
                }
            }
        }

        /// <summary>
        /// Creates the single reusable MainForm lazily and recreates it after disposal. Its control
        /// is created up front, and its presentation is marked Unconfigured so the next configure
        /// call sets it up fully.
        /// </summary>
        private MainForm GetReusableRouteHost()
        {
            if (reusableRouteHost == null || reusableRouteHost.IsDisposed)
            {
                reusableRouteHost = new MainForm(true);
                reusableRouteHost.EnableDashboardReuse();
                reusableRouteHost.CreateControl();
                reusableRouteHostPresentation = ReusableRouteHostPresentation.Unconfigured;
            }

            return reusableRouteHost;
        }

        /// <summary>
        /// Switches the host between two presentations and records the choice in
        /// reusableRouteHostPresentation. The main workspace is in the taskbar, opaque, sizable,
        /// centred and maximized. The route owner is hidden from the taskbar, fully transparent, in
        /// the normal window state and placed exactly over the dashboard's bounds. Each property is
        /// written only when it differs.
        /// </summary>
        private void ConfigureReusableRouteHost(MainForm host, bool mainWorkspace)
        {
            if (host == null || host.IsDisposed)
            {
                return;
            }

            if (mainWorkspace)
            {
                if (!host.ShowInTaskbar) host.ShowInTaskbar = true;
                if (host.Opacity != 1.0) host.Opacity = 1.0;
                if (host.FormBorderStyle != FormBorderStyle.Sizable) host.FormBorderStyle = FormBorderStyle.Sizable;
                if (host.StartPosition != FormStartPosition.CenterScreen) host.StartPosition = FormStartPosition.CenterScreen;
                if (host.WindowState != FormWindowState.Maximized) host.WindowState = FormWindowState.Maximized;
                if (reusableRouteHostPresentation != ReusableRouteHostPresentation.MainWorkspace)
                {
                    reusableRouteHostPresentation = ReusableRouteHostPresentation.MainWorkspace;
                }
                return;
            }

            if (host.WindowState != FormWindowState.Normal)
            {
                host.WindowState = FormWindowState.Normal;
            }
            if (host.ShowInTaskbar) host.ShowInTaskbar = false;
            if (host.Opacity != 0.0) host.Opacity = 0.0;
            if (host.StartPosition != FormStartPosition.Manual)
            {
                host.StartPosition = FormStartPosition.Manual;
            }
            Rectangle desiredBounds = Bounds;
            if (host.Bounds != desiredBounds)
            {
                host.Bounds = desiredBounds;
            }
            if (reusableRouteHostPresentation != ReusableRouteHostPresentation.RouteOwner)
            {
                reusableRouteHostPresentation = ReusableRouteHostPresentation.RouteOwner;
            }
        }

        /// <summary>
        /// Shows the transparent host owned by the dashboard and asks it to open the target. If
        /// that leaves a pending workspace, the same host is switched into the modal main
        /// workspace. The finally block hides the host and restores dashboard focus even when
        /// opening fails.
        /// </summary>
        private void OpenReusableRoute(string target)
        {
            MainForm host = GetReusableRouteHost();
            ConfigureReusableRouteHost(host, false);
            try
            {
                host.DialogResult = DialogResult.None;
                if (!host.Visible)
                {
                    host.Show(this);
                }

                host.OpenDashboardTarget(target);
                if (host.HasPendingW1805Workspace)
                {
                    ShowReusableMainWorkspace(host);
                }
            }
            finally
            {
                if (!host.IsDisposed && host.Visible)
                {
                    host.Hide();
                }
                W400ThemeManager.RestoreDialogOwnerFocus(this);
            }
        }

        /// <summary>
        /// Asks the host to release its reusable instance and swallows any exception that raises.
        /// It then drops the reference and resets the presentation, so the next
        /// GetReusableRouteHost call builds a new host.
        /// </summary>
        private void DisposeReusableRouteHost()
        {
            if (reusableRouteHost == null)
            {
                return;
            }

            try
            {
                if (!reusableRouteHost.IsDisposed)
                {
                    reusableRouteHost.ReleaseDashboardReusableInstance();
                }
            }
            catch
            {
            }

            reusableRouteHost = null;
            reusableRouteHostPresentation = ReusableRouteHostPresentation.Unconfigured;
        }
    }
}
