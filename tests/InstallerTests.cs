/*
 * Checks that Setup.Program.Main installs and uninstalls the LAYLOCKSEL registration in the 64-bit
 * machine registry, based on the AutoCAD products listed under the current user. Autocad.Products
 * resets both registry stores and starts a timer that closes any message box and records its
 * caption. A test can therefore call the installer without blocking and read the keys back with
 * Autocad.Values. The tests share the registry and static fields, so parallel test runs are
 * switched off for the assembly.
 */
using System;
using System.Configuration.Install;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Autocad
    {
        const string Prefix = @"Software\Autodesk\AutoCAD\";

        public static RegistryKey Machine => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        /// <summary>
        /// Static and replaced on every Products call; the old timer is disposed first so that only
        /// one closes boxes.
        /// </summary>
        static Timer closer;

        // The caption of the last message box shown.
        public static string Shown;

        // Empties both registry stores, then stands in for the current user's installed AutoCAD
        // products. A message box is modal: the timer ticks inside its loop and closes it.
        public static void Products(params string[] products)
        {
            Shown = null;
            closer?.Dispose();
            // A WinForms timer ticks through the message loop, and a modal box runs that loop, so
            // ticks every 200 ms reach the box while Main is still blocked in it.
            closer = new Timer { Interval = 200 };
            closer.Tick += (s, e) =>
            {
                // ToList takes a copy because closing a form changes Application.OpenForms during
                // the walk.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    Shown = form.Text;
                    form.Close();
                }
            };
            closer.Start();
            // With false, a missing tree is not an error, so a first run on a clean machine
            // passes.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Autodesk", false);
            Machine.DeleteSubKeyTree(@"Software\Autodesk", false);
            foreach (var product in products)
                Registry.CurrentUser.CreateSubKey(Prefix + product).Close();
        }

        // LAYLOCKSEL registered as Install registers it, for one AutoCAD 2014.
        public static void Install()
        {
            Products(@"R19.1\ACAD-D001:409");
            Setup.Program.Main(new[] { "install", "/opt/LayLockSel" });
        }

        // The values of a machine key as "name=value", sorted, or null when the key is missing.
        public static string Values(string path)
        {
            using (var key = Machine.OpenSubKey(Prefix + path))
                return key == null ? null : string.Join(",", key.GetValueNames().OrderBy(n => n).Select(n => n + "=" + key.GetValue(n)));
        }
    }

    public class InstallerTests
    {
        /// <summary>
        /// The default value has an empty name, so it sorts first and shows as "=0".
        /// </summary>
        const string Variable = "=0,LowerBound=0,PrimaryType=5003,StorageType=1,UpperBound=1";

        static string Plugin(string loader) => @"DESCRIPTION=Variable système LAYLOCKSEL,LOADCTRLS=2,LOADER=/opt/LayLockSel\" + loader + ",MANAGED=1";

        [Fact]
        public void InstallRegistersVariableAndPlugInForEachProductAfterR180()
        {
            Autocad.Products(@"R18.0\ACAD-8001:409", @"R18.2\ACAD-A001:40C", @"R19.1\ACAD-D001:409", @"R19.1\ACADLT-D001:409");

            // The trailing backslash checks that the loader path comes out the same as without it,
            // with no doubled separator.
            Setup.Program.Main(new[] { "install", @"/opt/LayLockSel\" });

            Assert.Equal(Variable, Autocad.Values(@"R18.2\ACAD-A001:40C\Variables\LAYLOCKSEL"));
            Assert.Equal(Plugin("LayLockSel_18.dll"), Autocad.Values(@"R18.2\ACAD-A001:40C\Applications\LAYLOCKSEL"));
            Assert.Equal(Variable, Autocad.Values(@"R19.1\ACAD-D001:409\Variables\LAYLOCKSEL"));
            Assert.Equal(Plugin("LayLockSel_19.dll"), Autocad.Values(@"R19.1\ACAD-D001:409\Applications\LAYLOCKSEL"));
            // R18.0 and the LT product get no machine keys at all.
            Assert.Null(Autocad.Values(@"R18.0\ACAD-8001:409"));
            Assert.Null(Autocad.Values(@"R19.1\ACADLT-D001:409"));
        }

        [Fact]
        public void UninstallRemovesBothKeys()
        {
            Autocad.Install();

            Setup.Program.Main(new[] { "uninstall", "/opt/LayLockSel" });

            Assert.Null(Autocad.Values(@"R19.1\ACAD-D001:409\Variables\LAYLOCKSEL"));
            Assert.Null(Autocad.Values(@"R19.1\ACAD-D001:409\Applications\LAYLOCKSEL"));

            // A product without its machine key, then no AutoCAD at all: nothing to remove, no failure.
            Autocad.Products(@"R19.1\ACAD-D001:409");
            Assert.Equal(0, Setup.Program.Main(new[] { "uninstall", "/opt/LayLockSel" }));
            Autocad.Products();
            Assert.Equal(0, Setup.Program.Main(new[] { "uninstall", "/opt/LayLockSel" }));
        }

        [Fact]
        public void InstallWithoutAutocadShowsMessageAndRollsBack()
        {
            Autocad.Products(@"R18.0\ACAD-8001:409");
            Assert.Throws<InstallException>(() => Setup.Program.Main(new[] { "install", "/opt/LayLockSel" }));

            // The caption was recorded by the timer when it closed the box.
            Assert.Equal("LAYLOCKSEL", Autocad.Shown);
            Assert.Null(Autocad.Values(@"R18.0\ACAD-8001:409"));
        }
    }
}
