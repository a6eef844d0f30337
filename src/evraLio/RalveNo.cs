/*
 * Runs a license server as a Windows service whose settings come from the application
 * configuration. RalveNo's constructor reads the key, license file, license count and port, and
 * copies the file setting into a natively allocated block. OnStart hands these values to a
 * ThreadWithState, whose ThreadProc runs the server on a new thread. OnStop sets Module1.bhg,
 * calls Module1.raise(2), waits up to two seconds for the thread and then aborts it. Dispose frees
 * the native block, and DorleVel installs the service under the same name.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
using System.Threading;

#pragma warning disable 1591

namespace evraLio
{
    /// <summary>
    /// Carries the settings to the server thread, since a ThreadStart delegate takes no parameters.
    /// </summary>
    public class ThreadWithState
    {
        private uint licenseKey_;
        /// <summary>
        /// Holds the same pointer as RalveNo, which allocates and frees the block.
        /// </summary>
        private unsafe std.NativeBlock* licenseFile_;
        private uint numLicenses_;
        private int port_;

        public unsafe ThreadWithState(uint licenseKey, std.NativeBlock* licenseFile, uint numLicenses, int port)
        {
            this.licenseKey_ = licenseKey;
            this.licenseFile_ = licenseFile;
            this.numLicenses_ = numLicenses;
            this.port_ = port;
        }

        public unsafe void ThreadProc()
        {
            Module1.RunLicenseServer(licenseKey_, licenseFile_, numLicenses_, port_);
        }
    }

    public class RalveNo : ServiceBase
    {
        public static Mutex mutex_ = null;
        private uint licenseKey_;
        private unsafe std.NativeBlock* licenseFile_;
        private uint numLicenses_;
        private int port_;
        private Thread licenseServerThread_;

        public unsafe RalveNo()
        {
            ServiceName = "evraLio";
            NameValueCollection settings = ConfigurationManager.AppSettings;
            // Parse throws if a setting is missing or not a number, so the service fails during
            // construction.
            licenseKey_ = uint.Parse(settings["LicenseKey"]);
            // Allocates sizeof(NativeBlock) bytes, 32, in native memory and fills them from the
            // LicenseFile setting.
            licenseFile_ = Module1.Assign((std.NativeBlock*)Module1.@new((ulong)sizeof(std.NativeBlock)), settings["LicenseFile"]);
            numLicenses_ = uint.Parse(settings["NumLicenses"]);
            port_ = int.Parse(settings["Port"]);
        }

        public static void Main()
        {
            ServiceBase.Run(new RalveNo());
        }

        protected override unsafe void Dispose(bool disposing)
        { 
            base.Dispose(disposing);
            if (licenseFile_ != null)
            {
                // Destroy runs before delete so the block's contents are released before its
                // memory.
                std.NativeBlock.Destroy(licenseFile_);
                Module1.delete(licenseFile_);
            }            
        }

	    protected override unsafe void OnStart(string[] args)
        {
            ThreadWithState state = new ThreadWithState(licenseKey_, licenseFile_, numLicenses_, port_);
            licenseServerThread_ = new Thread(new ThreadStart(state.ThreadProc));
            licenseServerThread_.Start();
        }
        
        protected override void OnStop()
        {
            Module1.bhg = true;
            Module1.raise(2);
            if (licenseServerThread_ != null)
            {
                // Waits at most 2000 ms for the server call to return.
                licenseServerThread_.Join(2000);
            }
            licenseServerThread_.Abort();
            licenseServerThread_ = null;
            // Forces a collection and waits for finalizers before OnStop returns.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    [RunInstaller(true)]
    public class DorleVel : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public DorleVel()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            // The ServiceName must match RalveNo's ServiceName, "evraLio", for the installed entry
            // to start this service.
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceInstaller1.ServiceName = "evraLio";
            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }    
}
