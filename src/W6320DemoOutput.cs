/*
 * Holds the data from a licence activation and marks program output as demo output while no full
 * version is active. An import result holds the outcome flags and message of one activation
 * import, plus the state it produced; a new result starts with the inactive demo state. The output
 * helpers check the edition config and the activation's full-version flag on every call, so CSV
 * markers and watermarks follow the current values.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SchiesssportManagerW
{
    /// <summary>
    /// State is never null for a new result, because it defaults to the inactive demo state rather
    /// than an empty object.
    /// </summary>
    internal sealed class W6320ActivationImportResult
    {
        internal bool Recognized;
        internal bool Success;
        internal bool AlreadyActive;
        internal bool DowngradeRejected;
        internal string Message = string.Empty;
        internal W6320ActivationState State = W6320ActivationState.Inactive();
    }

    /// <summary>
    /// Everything starts as empty strings, an empty byte array or DateTime.MinValue rather than
    /// null, so readers can compare or measure these fields without null checks.
    /// </summary>
    internal sealed class W6320ActivationState
    {
        internal bool IsValid;
        internal string LicenseFormat = string.Empty;
        internal string PackageChannel = string.Empty;
        internal string SourceCustomerId = string.Empty;
        internal string CustomerId = string.Empty;
        internal string LicenseId = string.Empty;
        internal string TargetW1InstallationId = string.Empty;
        internal string Edition = string.Empty;
        internal string SignedDataSubfolder = string.Empty;
        internal DateTime IssuedUtc = DateTime.MinValue;
        internal string ClubName = string.Empty;
        internal string Address = string.Empty;
        internal string ContactPerson = string.Empty;
        internal string DataSubfolder = string.Empty;
        internal W2000LicensedIdentity PersonalIdentity;
        internal string LogoFileName = string.Empty;
        internal string LogoSha256 = string.Empty;
        internal byte[] LogoPng = new byte[0];
        internal string StoredLogoPath = string.Empty;
        internal string SourceText = string.Empty;
        internal bool FullVersion;
        internal int AdditionalWorkstations;

        /// <summary>
        /// Each call builds a new instance, so a caller that changes the returned state changes no
        /// other copy.
        /// </summary>
        internal static W6320ActivationState Inactive()
        {
            return new W6320ActivationState
            {
                IsValid = false,
                PackageChannel = "W-DEMO-NEUGENERATION",
                SourceCustomerId = "W-DEMO-NEUGENERATION",
                CustomerId = "W-DEMO-NEUGENERATION",
                LicenseId = string.Empty,
                TargetW1InstallationId = string.Empty,
                Edition = "45-Tage-Demo",
                IssuedUtc = DateTime.MinValue,
                FullVersion = false,
                AdditionalWorkstations = 0,
                ClubName = "45-Tage-Demo",
                Address = "Noch nicht personalisiert",
                ContactPerson = "Demo-Benutzer",
                DataSubfolder = "DATEN",
                LogoFileName = string.Empty,
                LogoSha256 = string.Empty,
                LogoPng = new byte[0],
                StoredLogoPath = string.Empty,
                SourceText = string.Empty
            };
        }
    }

    internal static class W6320DemoOutput
    {
        /// <summary>
        /// Demo mode needs both conditions: a time-limited base edition that has not been turned
        /// into a full version by activation.
        /// </summary>
        public static bool IsDemo
        {
            get { return W1703EditionConfig.BaseTimeLimited && !W6320Activation.IsFullVersion; }
        }

        /// <summary>
        /// Outside demo mode this is empty, so callers can write it out unconditionally.
        /// </summary>
        public static string CsvMarker
        {
            get
            {
                return IsDemo
                    ? "DEMO;45-TAGE-LAUFZEITVERSION"
                    : string.Empty;
            }
        }

        public static void DrawWatermark(Graphics graphics, Rectangle bounds)
        {
            if (!IsDemo || graphics == null)
                return;

            // Saving here and restoring in finally undoes the smoothing and transform changes
            // below, even if drawing throws.
            GraphicsState original = graphics.Save();
            try
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The origin moves to the centre of bounds, so the rotation below turns the text
                // about that centre.
                graphics.TranslateTransform(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f);
                graphics.RotateTransform(-32f);
                // Alpha 92 of 255 makes the red text partly transparent, so content beneath it
                // stays visible.
                using (Font font = new Font("Segoe UI", 42f, FontStyle.Bold))
                using (Brush brush = new SolidBrush(Color.FromArgb(92, 185, 28, 28)))
                {
                    string text = W500Localization.ProgramText("DEMO – 45-TAGE-LAUFZEITVERSION");
                    // Drawing at minus half the measured size centres the text on the moved
                    // origin.
                    SizeF size = graphics.MeasureString(text, font);
                    graphics.DrawString(text, font, brush, -size.Width / 2f, -size.Height / 2f);
                }
            }
            finally
            {
                graphics.Restore(original);
            }
        }
    }
}
