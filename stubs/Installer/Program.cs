// Stand-in for msiexec.exe, the SASD x64 setup and the MPClient setup, for running SetupEXE under Mono.
// Its arguments choose the role; the machine's state is the folder $STUB_ROOT.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Installer
{
    class Program
    {
        const string ProductCode = "{5D2E8B14-6A3F-4C70-9B1E-0F47C2A9D386}";
        const string UpgradeCode = "{ABC47051-C07B-4B9D-9197-FF73D2BAAEC2}";

        static void Main(string[] args)
        {
            string root = Environment.GetEnvironmentVariable("STUB_ROOT");
            string setupOptions = args.FirstOrDefault(argument => argument.StartsWith("/v"));
            string role = args.Length > 0 && args[0] == "/x" ? "msiexec" : setupOptions != null ? "sasd-setup" : "mpclient-setup";
            File.AppendAllText(Path.Combine(root, "calls.log"), role + string.Concat(args.Select(argument => " [" + argument + "]")) + "\n");

            if (role == "msiexec")
            {
                // Only args[1] counts here. Later options like /passive are only logged, and an
                // unknown product code ends with success, whereas msiexec applies those options
                // and reports an error.
                string product = Path.Combine(root, "products", args[1]);
                if (Directory.Exists(product))
                    Directory.Delete(product, true);
            }
            else if (role == "sasd-setup")
            {
                Match installDir = Regex.Match(setupOptions, "INSTALLDIR=\"([^\"]*)\"");
                string folder = installDir.Success ? installDir.Groups[1].Value : Path.Combine(root, "SASD");
                Directory.CreateDirectory(folder);
                File.Copy(typeof(Program).Assembly.Location, Path.Combine(folder, "Setup_x64_Release.exe"), true);

                string product = Directory.CreateDirectory(Path.Combine(root, "products", ProductCode)).FullName;
                File.WriteAllText(Path.Combine(product, "UpgradeCode"), UpgradeCode);
                File.WriteAllText(Path.Combine(product, "ProductName"), "SASD");
                File.WriteAllText(Path.Combine(product, "VersionString"), typeof(Program).Assembly.GetName().Version.ToString());
                File.WriteAllText(Path.Combine(product, "InstallLocation"), folder + "\\");

                string service = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "services")).FullName, "SASDMonitorWindowsService");
                if (!File.Exists(service))
                    File.WriteAllText(service, "Stopped");
            }
        }
    }
}
