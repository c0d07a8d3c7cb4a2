/*
 * Registers a LAYLOCKSEL system variable and a managed loader entry for each AutoCAD product
 * profile found for the current user, and removes those entries on uninstall. Install and
 * Uninstall build the same list of product paths from HKEY_CURRENT_USER by filtering release keys
 * and then product subkeys. Each relative path is then reused under the 64-bit HKEY_LOCAL_MACHINE
 * view. Install needs the "target" installer parameter to build the loader path, and it aborts
 * with InstallException when no product matches.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Windows.Forms;

namespace CustomAction
{
    [RunInstaller(true)]
    public partial class LayLockSelInstaller : Installer
    {
        public LayLockSelInstaller()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // Trailing backslashes are trimmed so the later "{0}\{1}.dll" format yields a single
            // separator; for example, "C:\Apps\LayLockSel\" becomes "C:\Apps\LayLockSel".
            var target = Context.Parameters["target"].TrimEnd('\\');

            var prefix = @"Software\Autodesk\AutoCAD";
            using (var key = Registry.CurrentUser.OpenSubKey(prefix))
            {
                // Release keys must start with R and compare above "R18.0", so R18.0 itself is
                // skipped while R18.1 or R19.0 pass, each yielding paths such as
                // Software\Autodesk\AutoCAD\R18.1\ACAD-9001:409. The query is deferred, so Count()
                // and the foreach each enumerate HKCU again.
                var autocadProductIds = key == null ? null : key.GetSubKeyNames()
                    .Where(s => s.StartsWith("R", StringComparison.OrdinalIgnoreCase) && (s.CompareTo("R18.0") > 0))
                    .Select(s => string.Format(@"{0}\{1}", prefix, s))
                    .SelectMany(s => Registry.CurrentUser.OpenSubKey(s).GetSubKeyNames()
                        .Where(k => System.Text.RegularExpressions.Regex.IsMatch(k, "^ACAD-....:...", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).Select(k => string.Format(@"{0}\{1}", s, k)));

                // Null means the AutoCAD root key is absent, and an empty list means no release or
                // product key matched.
                if ((autocadProductIds == null) || (autocadProductIds.Count() == 0))
                {
                    MessageBox.Show("Nécessite AutoCAD 2011 ou supérieur.", "LAYLOCKSEL");
                    throw new InstallException();
                }

                // The 64-bit view keeps writes out of the WOW6432Node redirection when the
                // installer runs as a 32-bit process.
                var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                foreach (var autocadProductId in autocadProductIds)
                {
                    // CreateSubKey opens the key if it already exists, so rerunning Install
                    // overwrites the same values.
                    using (var variablesKey = localMachine.CreateSubKey(autocadProductId + @"\Variables\LAYLOCKSEL"))
                    {
                        // The default value "0" lies within the 0 to 1 range set by LowerBound and
                        // UpperBound.
                        variablesKey.SetValue("", "0", RegistryValueKind.String);
                        variablesKey.SetValue("LowerBound", 0, RegistryValueKind.DWord);
                        variablesKey.SetValue("PrimaryType", 5003, RegistryValueKind.DWord);
                        variablesKey.SetValue("StorageType", 1, RegistryValueKind.DWord);
                        variablesKey.SetValue("UpperBound", 1, RegistryValueKind.DWord);
                    }

                    // Paths containing R18. get LayLockSel_18.dll and all others get
                    // LayLockSel_19.dll; for example, ...\R19.0\ACAD-B001:409 with target C:\Apps
                    // gives C:\Apps\LayLockSel_19.dll.
                    var filename = string.Format(@"{0}\{1}.dll", target, autocadProductId.IndexOf("R18.", StringComparison.OrdinalIgnoreCase) >= 0 ? "LayLockSel_18" : "LayLockSel_19");

                    using (var applicationsKey = localMachine.CreateSubKey(autocadProductId + @"\Applications\LAYLOCKSEL"))
                    {
                        applicationsKey.SetValue("DESCRIPTION", @"Variable système LAYLOCKSEL", RegistryValueKind.String);
                        applicationsKey.SetValue("LOADCTRLS", 2, RegistryValueKind.DWord);
                        applicationsKey.SetValue("LOADER", filename, RegistryValueKind.String);
                        applicationsKey.SetValue("MANAGED", 1, RegistryValueKind.DWord);
                    }
                }
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            var target = Context.Parameters["target"].TrimEnd('\\');

            var prefix = @"Software\Autodesk\AutoCAD";
            using (var key = Registry.CurrentUser.OpenSubKey(prefix))
            {
                // A missing AutoCAD key leaves nothing to remove; products are enumerated from the
                // current user, not from what Install wrote.
                var autocadProductIds = key == null ? new string[0] : key.GetSubKeyNames()
                    .Where(s => s.StartsWith("R", StringComparison.OrdinalIgnoreCase) && (s.CompareTo("R18.0") > 0))
                    .Select(s => string.Format(@"{0}\{1}", prefix, s))
                    .SelectMany(s => Registry.CurrentUser.OpenSubKey(s).GetSubKeyNames()
                        .Where(k => System.Text.RegularExpressions.Regex.IsMatch(k, "^ACAD-....:...", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).Select(k => string.Format(@"{0}\{1}", s, k)));

                var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                foreach (var autocadProductId in autocadProductIds)
                {
                    // The product key is opened writable because subkeys are deleted beneath it.
                    using (var autocadProductKey = localMachine.OpenSubKey(autocadProductId, true))
                    {
                        // A product whose machine key is gone (AutoCAD removed first) has nothing left.
                        if (autocadProductKey == null) continue;

                        using (var variablesKey = autocadProductKey.OpenSubKey(@"Variables", true))
                        {
                            // Passing false makes an absent LAYLOCKSEL subkey a no-op instead of
                            // an exception, so uninstalling twice still succeeds.
                            variablesKey.DeleteSubKey(@"LAYLOCKSEL", false);
                        }

                        using (var applicationsKey = autocadProductKey.OpenSubKey(@"Applications", true))
                        {
                            applicationsKey.DeleteSubKey(@"LAYLOCKSEL", false);
                        }
                    }
                }
            }
        }
    }
}
