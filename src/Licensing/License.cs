/*
 * Gives tools one gate: Require and RequireMaterial ask LicenseManager for the plan and show the
 * LockDialog when nothing is paid. They then ask for the plan again after the dialog closes, so a
 * license change made while it was open counts at once.
 */
using System;
using System.Windows;

namespace RalreTec.Licensing
{
    // Tool-facing half of licensing.
    public static class License
    {
        public static IntPtr RevitWindow = IntPtr.Zero;

        /// <summary>True when RALRETEC Pro (or a trial) is active. Otherwise
        /// shows the lock dialog and checks again after it closes.</summary>
        public static bool Require(string feature, Window owner = null)
        {
            if (LicenseManager.IsPaid()) return true;
            try
            {
                // If building or showing the dialog throws, the exception is swallowed and the
                // answer comes from the second IsPaid check alone.
                var w = new LockDialog(feature);
                LicenseUi.Own(w, owner);
                w.ShowDialog();
            }
            catch { }
            return LicenseManager.IsPaid();
        }

        /// <summary>True while the user has free downloads left this month.</summary>
        public static bool RequireMaterial(Window owner = null)
        {
            if (LicenseManager.MaterialsLeft() > 0) return true;
            // With no free downloads left, the same lock-dialog gate applies under the
            // unlimited-materials feature name.
            return Require("materials.unlimited", owner);
        }

        public static void BuyPage()
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Config.ApiBase + "/plugin#pricing") { UseShellExecute = true }); }
            catch { }
        }
    }
}
