/*
 * Acts as a setup bootstrapper that removes any installed product found under a fixed upgrade
 * code, runs an installer embedded as a resource, and then makes sure a monitor service is
 * running. Main does everything in order, and ProcessAndWait blocks on each external process, so
 * removal finishes before installation and installation finishes before the service check. The
 * quiet and passive flags, the product code and the install folder read in the detection step are
 * reused by the later steps. Each step has its own try block, so a failure is reported and later
 * steps still run; only cancelling the removal dialog ends the run early.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

namespace SetupEXE
{
    class Program
    {
        /// <summary>
        /// MsiGetProductInfo returns a Win32 error code, with 0 meaning success. cchValueBuf passes
        /// the buffer size in characters and comes back holding the value's length. It takes a product
        /// code, which MsiEnumRelatedProducts writes to a 39-character buffer for an upgrade code.
        /// </summary>
        internal static class NativeMethods
        {
            [System.Runtime.InteropServices.DllImport("msi.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            internal extern static int MsiGetProductInfo(string product, string property, System.Text.StringBuilder valueBuf, ref int cchValueBuf);

            [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            internal extern static int MsiEnumRelatedProducts(string upgradeCode, int reserved, int productIndex, System.Text.StringBuilder productBuf);
        }


        /// <summary>
        /// Starts a program with the given argument string and blocks until it exits, returning its
        /// exit code. It returns -1 after showing the error when starting or waiting throws.
        /// </summary>
        static int ProcessAndWait(string programname, string argument)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo();

                info.Arguments = argument;
                info.FileName = programname;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                info.CreateNoWindow = false;


                try
                {
                    using (Process process = Process.Start(info))
                    {
                        // WaitForExit with no timeout blocks until the child ends, however long
                        // the installer runs.
                        process.WaitForExit();

                        if (!process.HasExited)
                        {
                            process.Close();
                        }
                        // ExitCode is read inside the using block, before the Process is disposed.
                        return process.ExitCode;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                    MessageBox.Show("Error occurred during Installation.\n\n" + ex.ToString(), programname, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                MessageBox.Show("Error occurred during Installation.\n\n" + ex.ToString(), programname, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            return -1;
        }

        /// <summary>
        /// Arguments the user passes are forwarded to every installer and to msiexec, so switches
        /// such as /quiet reach the inner packages too.
        /// </summary>
        static void Main(string[] args)
        {
            

            // MsiEnumRelatedProducts finds installed products by this upgrade code, not by their
            // product code.
            string UpgradeCode = "{ABC47051-C07B-4B9D-9197-FF73D2BAAEC2}";
            // Looked up in the install folder after the package has run, and only in quiet and
            // passive modes.
            string MPC_setup = "Setup_x64_Release.exe";

            //helper variables
            int size_VersionString = 32;
            StringBuilder sbr_VersionString = new StringBuilder(string.Empty, size_VersionString);

            int size_InstallDir = 512;
            StringBuilder sbr_InstallDir = new StringBuilder(string.Empty, size_InstallDir);

            int size_ProductName = 128;
            StringBuilder sbr_ProductName = new StringBuilder(string.Empty, size_ProductName);

            // 39 characters hold a braced 38-character GUID plus the terminating null.
            StringBuilder sbr_ProductCode = new StringBuilder(string.Empty, 39);

            bool option_quiet = false;
            bool option_passive = false;
            bool sasd_exists = false;
            string arguments = string.Empty;
            try
            {
                // Each argument is appended with a leading space, so "/quiet /l*v x.log" becomes "
                // /quiet /l*v x.log". The switches match only exactly, so "/Quiet" sets no flag.
                // Once a flag is set, later arguments cannot clear it.
                for (int cnt = 0; cnt < args.Length; cnt++)
                {
                    arguments = arguments + " " + args[cnt];
                    option_quiet = (args[cnt] == "/quiet") ? true : option_quiet;
                    option_passive = (args[cnt] == "/passive") ? true : option_passive;
                }

                Trace.WriteLine(String.Format("[SASD-Setup] Args:{0}", arguments));


                //check if SASD is already installed
                try
                {
                    // Index 0 asks only for the first product registered under the upgrade code;
                    // its code is written into sbr_ProductCode.
                    NativeMethods.MsiEnumRelatedProducts(UpgradeCode, 0, 0, sbr_ProductCode);
                    // size_VersionString must not exceed sbr_VersionString's capacity, because it tells the call
                    // how many characters it may write.
                    var result = NativeMethods.MsiGetProductInfo(sbr_ProductCode.ToString(), "VersionString", sbr_VersionString, ref size_VersionString);
                    // A zero result means the version of that product could be read, and that is
                    // taken as proof that it is installed.
                    if (result == 0)
                    {
                        sasd_exists = true;

                        // These calls run only when the product exists, so in the fresh-install
                        // paths size_InstallDir is still 512 when the folder is looked up later.
                        result = NativeMethods.MsiGetProductInfo(sbr_ProductCode.ToString(), "InstallLocation", sbr_InstallDir, ref size_InstallDir);
                        result = NativeMethods.MsiGetProductInfo(sbr_ProductCode.ToString(), "ProductName", sbr_ProductName, ref size_ProductName);

                        Trace.WriteLine(String.Format("[SASD-Setup] {0} - {1} already installed at {2}", sbr_ProductName, sbr_VersionString, sbr_InstallDir));
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                    MessageBox.Show("Error occurred during Installation.\n\n" + ex.ToString(), "GetProductInfo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                //check if SASD is installed
                if (sasd_exists)
                {
                    // Uses the full path in the system folder rather than a search of PATH.
                    string command = Environment.SystemDirectory + "\\msiexec.exe";

                    if (option_quiet)
                    {
                        Trace.WriteLine("[SASD-Setup] Remove Existing SASD - Quiet mode");
                        // No /quiet is added because the forwarded arguments already contain it.
                        ProcessAndWait(command, " /x " + sbr_ProductCode + arguments);
                    }
                    else if (option_passive)
                    {
                        Trace.WriteLine("[SASD-Setup] Remove Existing SASD - Passive mode");
                        ProcessAndWait(command, " /x " + sbr_ProductCode + " /passive" + arguments);
                    }
                    else
                    {

                        string message = "Setup found " + sbr_ProductName + " already installed.\n" +
                            "Setup will remove existing version " + sbr_VersionString + ".\n" +
                            "Setup will install new version " + Application.ProductVersion + ".";

                        // Closing this dialog with its close button also returns Cancel.
                        DialogResult result = MessageBox.Show(message, 
                            sbr_ProductName.ToString(), 
                            MessageBoxButtons.OKCancel, 
                            MessageBoxIcon.Information);
                        
                        if (result == DialogResult.OK)
                        {
                            Trace.WriteLine("[SASD-Setup] Remove Existing SASD - Passive mode");
                            // Even after the user confirms, removal runs in passive mode, showing
                            // progress but asking nothing more.
                            ProcessAndWait(command, " /x " + sbr_ProductCode +" /passive" + arguments);
                        }
                        else if (result == DialogResult.Cancel)
                        {
                            // Returning here skips installation and the service check entirely.
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                MessageBox.Show("Error occurred during Installation.\n\n" + ex.ToString(), sbr_ProductName.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            try
            {  
                // GetTempFileName creates an empty .tmp file to reserve a unique name. Swapping
                // the extension gives a second path that FileMode.Create then creates, which is
                // why both files are deleted at the end.
                var tempFileName = Path.GetTempFileName();
                tempFileName = tempFileName.Replace(".tmp", ".exe");

                byte[] resource = SetupEXE.Properties.Resources.sasd_x64;


                Trace.WriteLine("[SASD-Setup] Get SASD/VP Installer - Write from resource to temp file");
                using (FileStream stream = new FileStream(tempFileName, FileMode.Create, FileAccess.Write))
                {
                    stream.Write(resource, 0, resource.Length);
                }

                if (option_quiet)
                {
                    if (sasd_exists)
                    {
                        // /qn and /qr are the msiexec no-interface and reduced-interface levels,
                        // passed on to the inner package through /v.
                        Trace.WriteLine(String.Format("[SASD-Setup] Install SASD {0} - Quiet mode - at {1}", Application.ProductVersion, sbr_InstallDir));
                        // The text after /v is handed on as one quoted string, so the inner quotes
                        // around INSTALLDIR are escaped as \", after the folder's trailing \ is trimmed so
                        // that it escapes nothing. The forwarded arguments already hold /quiet here.
                        ProcessAndWait(tempFileName, " /s /v\" /qn INSTALLDIR=\\\"" + sbr_InstallDir.ToString().TrimEnd('\\') + "\\\"" + arguments + "\"");
                    }
                    else
                    {
                        Trace.WriteLine(String.Format("[SASD-Setup] Install SASD {0} - Quiet mode", Application.ProductVersion));
                        ProcessAndWait(tempFileName, " /s /v\" /qn" + arguments + "\"");

                        //get install location                   // Need for re-installing MPClient
                        NativeMethods.MsiEnumRelatedProducts(UpgradeCode, 0, 0, sbr_ProductCode);
                        NativeMethods.MsiGetProductInfo(sbr_ProductCode.ToString(), "InstallLocation", sbr_InstallDir, ref size_InstallDir);
                    }

                    Trace.WriteLine("[SASD-Setup] Remove existing MPClient and install new MPClient - Quiet mode");
                    // The setup path is the install folder joined to MPC_setup with a backslash.
                    ProcessAndWait(sbr_InstallDir + "\\" + MPC_setup, "/6x=skip /prev=silent /msi=/quiet");

                }
                else if (option_passive)
                {
                    if (sasd_exists)
                    {
                        Trace.WriteLine(String.Format("[SASD-Setup] Install SASD {0} - Passive mode - at {1}", Application.ProductVersion, sbr_InstallDir));
                        ProcessAndWait(tempFileName, " /s /v\" /qr INSTALLDIR=\\\"" + sbr_InstallDir.ToString().TrimEnd('\\') + "\\\"" + arguments + "\"");
                    }
                    else
                    {
                        Trace.WriteLine(String.Format("[SASD-Setup] Install SASD {0} - Passive mode", Application.ProductVersion));
                        ProcessAndWait(tempFileName, " /s /v\" /qr" + arguments + "\"");

                        //get install location                   // Need for re-installing MPClient
                        NativeMethods.MsiEnumRelatedProducts(UpgradeCode, 0, 0, sbr_ProductCode);
                        NativeMethods.MsiGetProductInfo(sbr_ProductCode.ToString(), "InstallLocation", sbr_InstallDir, ref size_InstallDir);
                    }

                    Trace.WriteLine("[SASD-Setup] Remove existing MPClient and install new MPClient - Passive mode");
                    ProcessAndWait(sbr_InstallDir + "\\" + MPC_setup, "/6x=skip /prev=silent /msi=/passive");
                }
                else
                {
                    if (sasd_exists)
                    {
                        Trace.WriteLine(String.Format("[SASD-Setup] Install SASD {0} and re-install MPClient - Full UI mode", Application.ProductVersion));
                        // Full UI mode runs only the package and no setup from the install folder.
                        ProcessAndWait(tempFileName, " /v\"INSTALLDIR=\\\"" + sbr_InstallDir.ToString().TrimEnd('\\') + "\\\"" + arguments + "\"");
                    }
                    else
                    {
                        Trace.WriteLine(String.Format("[SASD-Setup] Install SASD {0} and re-install MPClient - Full UI mode", Application.ProductVersion));
                        ProcessAndWait(tempFileName, " /v\"" + arguments + "\"");
                    }
                }
                // ProcessAndWait has already returned, so the installer process it started has
                // ended before its file is deleted.
                File.Delete(tempFileName);
                // Removes the empty .tmp file that GetTempFileName created.
                File.Delete(Path.ChangeExtension(tempFileName, ".tmp"));

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                MessageBox.Show("Error occurred during Installation.\n\n" + ex.ToString(), sbr_ProductName.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }


            try
            {
                // The name comparison is ordinal and case-sensitive.
                var service_exists = ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals("SASDMonitorWindowsService"));
                if (service_exists)
                {
                    ServiceController sc = new ServiceController("SASDMonitorWindowsService");
                    Trace.WriteLine(String.Format("[SASD-Setup] Monitor Service status : {0}", sc.Status.ToString()));

                    // A service that is still starting is left alone rather than started a second
                    // time.
                    if((sc.Status != ServiceControllerStatus.Running) && (sc.Status != ServiceControllerStatus.StartPending))
                    {
                        Trace.WriteLine("[SASD-Setup] Starting Monitor Service...");

                        sc.Start();
                        // If the service is not running within 30 seconds, WaitForStatus throws a
                        // timeout exception, which the catch below reports.
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

                        Trace.WriteLine(String.Format("[SASD-Setup] Monitor Service status : {0}", sc.Status.ToString()));
                    }
                }
                else
                {
                    Trace.WriteLine(String.Format("[SASD-Setup] Could not find {0}", "SASDMonitorWindowsService"));
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[SASD-Setup] Failed to Start Monitor Service.");
                Trace.WriteLine(ex);
                // The caption is the product name read during detection, so it is empty if no
                // installed product was found.
                MessageBox.Show("Installer Failed to Start Monitor Service due to following error. Please try starting the service manually.\n\n" + ex.ToString(), sbr_ProductName.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            Trace.WriteLine("[SASD-Setup] SASD Installation finished.");
            
        }
    }
}
