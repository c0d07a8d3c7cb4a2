// Example: does the part of Windows Installer, which can't run here, for the setup's custom action.
// Usage: Setup.exe install|uninstall <install folder>
using System;
using System.Collections;
using System.Configuration.Install;
using CustomAction;

namespace Setup
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "install" && args[0] != "uninstall"))
            {
                Console.Error.WriteLine("Usage: Setup.exe install|uninstall <install folder>");
                return 1;
            }

            var installer = new LayLockSelInstaller();
            installer.Context = new InstallContext();
            installer.Context.Parameters["target"] = args[1];
            if (args[0] == "install")
                installer.Install(new Hashtable());
            else
                installer.Uninstall(null);
            return 0;
        }
    }
}
