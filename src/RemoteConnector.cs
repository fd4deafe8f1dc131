/*
 * Starts a separate ShimService executable, either the 64-bit or the 32-bit build, and sets up a
 * .NET Remoting IPC client channel so that Remote_EdbEngine objects are activated inside that
 * process. StartEngine and Start32bitEngine kill leftover ShimService processes, queue RunProgram
 * on the thread pool, and pump UI messages while isConnectThreadRunning stays set. RunProgram
 * launches the exe and waits on a named semaphore that the service releases when it is ready. A
 * completion callback then records the running flag and resets the event. Initialize registers the
 * channel only after a successful start, and StopEngine clears the flags and kills both process
 * names.
 */
namespace Alvovio.GIR.MessageObjectProcessor
{
    using Microsoft.Win32;
    using ShimLibrary;
    using Alvovio.GIR.GIRObjects;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Security.Permissions;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Every caller up the stack must hold full trust before any member of this class can be used.
    /// </summary>
    [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
    internal sealed class RemoteConnector
    {
        /// <summary>
        /// Process names passed to Process.GetProcessesByName when StopEngine and the start methods
        /// kill running services.
        /// </summary>
        public const string Win64ShimServiceProcessName = "ShimService";
        public const string Win32ShimServiceProcessName = "ShimService *32";
        /// <summary>
        /// Used with Path.Combine on a 64-bit OS, so the 32-bit service is looked for in a win32
        /// subfolder of the assembly directory.
        /// </summary>
        public const string Win32ShimServiceExePath = @"win32\ShimService.exe";
        public const string WinShimServiceExePath = "ShimService.exe";
        /// <summary>
        /// The four fallback paths start with a backslash and are appended by plain concatenation.
        /// For example, C:\b\x_release becomes C:\b\x_release\..\win64-x64_release\ShimService.exe.
        /// String.Contains is case-sensitive, so a directory named "Release" picks the debug path.
        /// </summary>
        public const string Win64ShimServiceExeReleaseDirPath = @"\..\win64-x64_release\ShimService.exe";
        public const string Win64ShimServiceExeDebugDirPath = @"\..\win64-x64_debug\ShimService.exe";
        public const string Win32ShimServiceExeReleaseDirPath = @"\..\win32_release\ShimService.exe";
        public const string Win32ShimServiceExeDebugDirPath = @"\..\win32_debug\ShimService.exe";
        /// <summary>
        /// The Global\ prefix puts the semaphore in the machine-wide namespace, so the separately
        /// launched service can open the same object and release it.
        /// </summary>
        private const string SemaphoreName = @"Global\ShimServer";
        /// <summary>
        /// Appended to the assembly directory in VCRuntimeConfigured to locate the runtime
        /// installer.
        /// </summary>
        public const string VCx64RuntimePath = @"\win64\vcredist_x64.exe";
        /// <summary>
        /// The URI that Initialize registers for Remote_EdbEngine.
        /// </summary>
        private const string ipcKey = "ipc://ExchangeRetrieve/ShimServer";
        /// <summary>
        /// Set only by ConnectCompleteCallback from ProgramStarted, and cleared by StopEngine.
        /// </summary>
        private bool is64BitEngineRunning = false;
        private bool is32BitEngineRunning = false;
        /// <summary>
        /// Keeps Initialize from registering the channel twice. StopEngine clears it so the next
        /// start registers again.
        /// </summary>
        private bool isInitialized = false;

        /// <summary>
        /// The result is read from wow64Process, and a nonzero value means the process runs under
        /// WOW64. The return value is ignored by IsWow64.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern uint IsWow64Process(IntPtr processHandle, ref uint wow64Process);
        /// <summary>
        /// The returned state is compared with 5, which the code names INSTALLSTATE_DEFAULT, to
        /// decide whether the runtime is installed.
        /// </summary>
        [DllImport("msi.dll")]
        private static extern int MsiQueryProductState(string szProduct);

        /// <summary>
        /// Reports only the 64-bit service. The 32-bit one is reported by
        /// Exchange32bitEngineRunning.
        /// </summary>
        internal bool EngineRunning
        {
            get
            {
                return this.is64BitEngineRunning;
            }
        }

        internal bool Exchange32bitEngineRunning
        {
            get
            {
                return this.is32BitEngineRunning;
            }
        }

        /// <summary>
        /// Set just before RunProgram is queued and reset by either completion callback. The start
        /// methods loop while it is set, and because both engines share it, only one start can be
        /// pending at a time.
        /// </summary>
        private ManualResetEvent isConnectThreadRunning = new ManualResetEvent(false);
        private string shimServicePath = string.Empty;
        private string x86ShimServicePath = string.Empty;

        /// <summary>
        /// On a 32-bit OS shimServicePath stays empty, and only the 32-bit path is resolved.
        /// </summary>
        internal RemoteConnector()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                this.shimServicePath = this.GetShimServicePath();
            }
            this.x86ShimServicePath = this.Get32bitShimServicePath();
        }

        internal ErrorList Initialize()
        {
            if (!this.isInitialized)
            {
                try
                {
                    // When a channel from an earlier call is found, it is unregistered and
                    // replaced, and the activated type is not registered again. That type was
                    // registered on the call that first created the channel.
                    bool registerClientType = true;
                    // An IpcClientChannel created with no arguments takes this default name, so a
                    // channel from a previous Initialize is found here.
                    IChannel channel = ChannelServices.GetChannel("ipc client");
                    if (channel != null)
                    {
                        DebugController.OutputDebugInfo("Unregister the channel : " + channel.ChannelName);
                        ChannelServices.UnregisterChannel(channel);
                        registerClientType = false;
                    }
                    IpcClientChannel clientChannel = new IpcClientChannel();
                    // The second argument asks for a secured channel.
                    ChannelServices.RegisterChannel(clientChannel, true);
                    DebugController.OutputDebugInfo("Register the channel : " + clientChannel.ChannelName);
                    if (registerClientType)
                    {
                        DebugController.OutputDebugInfo("Register Activated ClientType for Remote Exchange Engine");
                        // After this, constructing Remote_EdbEngine creates the object in the
                        // service behind ipcKey rather than in this process.
                        RemotingConfiguration.RegisterActivatedClientType(new ActivatedClientTypeEntry(typeof(Remote_EdbEngine), RemoteConnector.ipcKey));
                    }
                    // Only set after every step succeeds. On an exception the flag stays false, so
                    // the next call tries the whole registration again.
                    this.isInitialized = true;
                }
                catch (Exception exception)
                {
                    DebugController.OutputDebugInfo(exception.ToString());
                    return ErrorList.ERROR_EXCHANGE_SETUP_INITALIZE_FAILED;
                }
            }
            return ErrorList.ERROR_SUCCESS;
        }

        internal ErrorList Start32bitEngine()
        {
            // Already running means no restart and no second registration.
            if (this.is32BitEngineRunning)
            {
                return ErrorList.ERROR_SUCCESS;
            }
            if (!File.Exists(this.x86ShimServicePath))
            {
                return ErrorList.ERROR_SHIMSERVICE_32BIT_PATH_NOT_FOUND;
            }
            this.Start32bitShimService();
            // WaitOne returns true at once while the event is set. Once a callback resets it, the
            // call waits its 100 ms and returns false, ending the loop. Application.DoEvents keeps
            // the UI thread responsive meanwhile.
            while (this.isConnectThreadRunning.WaitOne(100, true))
            {
                Application.DoEvents();
            }
            // The callback has written the flag before resetting the event, so it holds the final
            // outcome here.
            if (!this.is32BitEngineRunning)
            {
                return ErrorList.ERROR_SHIMSERVICE_START_FAILED;
            }
            // The channel is registered only once the service has signalled readiness.
            return this.Initialize();
        }

        internal ErrorList StartEngine()
        {
            if (this.is64BitEngineRunning)
            {
                return ErrorList.ERROR_SUCCESS;
            }
            // The 64-bit service is refused unless this process itself is 64-bit.
            if (!Environment.Is64BitProcess)
            {
                return ErrorList.ERROR_ENVIRONMENT_IS_NOT_64BIT;
            }
            if (!File.Exists(this.shimServicePath))
            {
                return ErrorList.ERROR_SHIMSERVICE_PATH_NOT_FOUND;
            }
            this.StartShimService();
            while (this.isConnectThreadRunning.WaitOne(100, true))
            {
                Application.DoEvents();
            }
            if (!this.is64BitEngineRunning)
            {
                return ErrorList.ERROR_SHIMSERVICE_START_FAILED;
            }
            return this.Initialize();
        }

        /// <summary>
        /// If the runtime product is missing, the user is asked through
        /// ExchangeEngine.Instance.RunTime2005SP1. Yes runs the bundled installer, and any other
        /// answer returns an error without installing.
        /// </summary>
        private ErrorList VCRuntimeConfigured()
        {
            const string ProductCode = "{071c9b48-7c32-4621-a0ac-3f809523288f}"; //Microsoft Visual C++ 2005 x64 SP1.
            const int INSTALLSTATE_DEFAULT = 5;
            bool isVCx64Installed = MsiQueryProductState(ProductCode) == INSTALLSTATE_DEFAULT;

            if (!isVCx64Installed)
            {
                string commandLine = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                commandLine = commandLine + RemoteConnector.VCx64RuntimePath;
                if (ExchangeEngine.Instance.RunTime2005SP1.Invoke() == DialogResult.Yes)
                {
                    DebugController.OutputDebugInfo("Installing VC 8.0 SP1 x64 runtime.");
                    bool isInstalled = IsVCSP1x64InstallSuccessful(commandLine);
                    if (!isInstalled)
                    {
                        return ErrorList.ERROR_INSTALLING_VC_RUNTIME_FILE_64;
                    }
                }
                else
                {
                    return ErrorList.ERROR_REDISTRIBUTED_VC_RUNTIME_FILE_64_IS_EXIST;
                }
            }
            return ErrorList.ERROR_SUCCESS;
        }

        internal void StopEngine()
        {
            // Nothing happens unless a flag is set. The flags are cleared before the kills, and
            // every process with either name is killed, including ones this instance did not
            // start.
            if (this.is64BitEngineRunning || this.is32BitEngineRunning)
            {
                this.is64BitEngineRunning = false;
                this.isInitialized = false;
                this.is32BitEngineRunning = false;
                Process[] processesByName = Process.GetProcessesByName(Win64ShimServiceProcessName);
                foreach (Process process in processesByName)
                {
                    process.Kill();
                }
                processesByName = Process.GetProcessesByName(Win32ShimServiceProcessName);
                foreach (Process process in processesByName)
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// Returns true only when the process runs under WOW64, that is a 32-bit process on a
        /// 64-bit OS. If the call fails, pWow64Process stays 0 and the result is false.
        /// </summary>
        public static bool IsWow64()
        {
            uint pWow64Process = 0;
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                IsWow64Process(currentProcess.Handle, ref pWow64Process);
            }
            catch (Exception exception)
            {
                DebugController.OutputDebugInfo(exception.ToString());
            }
            if (pWow64Process != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Kills a leftover service of each bitness only when that engine is not marked running, so
        /// a running 32-bit engine survives a 64-bit start.
        /// </summary>
        private bool StartShimService()
        {
            Process[] processesByName = null;
            if (!this.is64BitEngineRunning)
            {
                processesByName = Process.GetProcessesByName(Win64ShimServiceProcessName);
                foreach (Process process in processesByName)
                {
                    process.Kill();
                }
            }
            if (!this.is32BitEngineRunning)
            {
                processesByName = Process.GetProcessesByName(Win32ShimServiceProcessName);
                foreach (Process process in processesByName)
                {
                    process.Kill();
                }
            }
            ThreadStartArgs threadStartArgs = new ThreadStartArgs();
            threadStartArgs.ConnectThreadComplete = new ConnectTheadCompleteDelegate(this.ConnectCompleteCallback);
            threadStartArgs.ExePath = this.shimServicePath;
            // The event is set before queuing. This way the wait loop in StartEngine cannot find
            // it unset before RunProgram has even run.
            this.isConnectThreadRunning.Set();
            return ThreadPool.QueueUserWorkItem(new WaitCallback(this.RunProgram), threadStartArgs);
        }

        /// <summary>
        /// Same sequence as StartShimService, but it uses the 32-bit path and a callback that sets
        /// is32BitEngineRunning.
        /// </summary>
        private bool Start32bitShimService()
        {
            Process[] processesByName = null;
            if (!this.is64BitEngineRunning)
            {
                processesByName = Process.GetProcessesByName(Win64ShimServiceProcessName);
                foreach (Process process in processesByName)
                {
                    process.Kill();
                }
            }
            if (!this.is32BitEngineRunning)
            {
                processesByName = Process.GetProcessesByName(Win32ShimServiceProcessName);
                foreach (Process process in processesByName)
                {
                    process.Kill();
                }
            }
            ThreadStartArgs threadStartArgs = new ThreadStartArgs();
            threadStartArgs.ConnectThreadComplete = new ConnectTheadCompleteDelegate(this.ConnectComplete32bitExCallback);
            threadStartArgs.ExePath = this.x86ShimServicePath;
            this.isConnectThreadRunning.Set();
            return ThreadPool.QueueUserWorkItem(new WaitCallback(this.RunProgram), threadStartArgs);
        }

        /// <summary>
        /// Prefers ShimService.exe beside this assembly. Otherwise it falls back to a sibling build
        /// output folder, release or debug, chosen by the directory name.
        /// </summary>
        private string GetShimServicePath()
        {
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = Path.Combine(assemblyDirectory, WinShimServiceExePath);
            if (!File.Exists(path))
            {
                path = (assemblyDirectory.Contains("release")) ? (assemblyDirectory + Win64ShimServiceExeReleaseDirPath) : (assemblyDirectory + Win64ShimServiceExeDebugDirPath);
            }
            return path;
        }

        private string Get32bitShimServicePath()
        {
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // On a 32-bit OS the exe beside the assembly is taken as the 32-bit service.
            string path = Environment.Is64BitOperatingSystem ? Path.Combine(assemblyDirectory, Win32ShimServiceExePath) : Path.Combine(assemblyDirectory, WinShimServiceExePath);
            if (!File.Exists(path))
            {
                path = (assemblyDirectory.Contains("release")) ? (assemblyDirectory + Win32ShimServiceExeReleaseDirPath) : (assemblyDirectory + Win32ShimServiceExeDebugDirPath);
            }
            return path;
        }

        /// <summary>
        /// Runs the installer quietly and waits for it. A nonzero exit code or an exception, such
        /// as a missing file, returns false.
        /// </summary>
        private bool IsVCSP1x64InstallSuccessful(string exePath)
        {
            Process process = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            info.Arguments = "/q";
            info.FileName = exePath;
            info.WorkingDirectory = Path.GetDirectoryName(exePath);
            process.StartInfo = info;
            try
            {                
                if (process.Start())
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        DebugController.OutputDebugInfo("VC++ runtime dlls is cancelled by user");
                        return false;
                    }
                }
            }
            catch (Exception exception)
            {
                DebugController.OutputDebugInfo(exception.ToString());
                return false;
            }

            // The three registrations that follow are launched without waiting, and each runs only
            // if its file exists.
            string regsvr32 = Environment.GetEnvironmentVariable("windir") + @"\system32\regsvr32.exe";
            string dll = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\ExchMapi32\ExchMapi32PS64.dll";

            if (File.Exists(dll))
            {
                ProcessStartInfo info2 = new ProcessStartInfo();
                info2.Arguments = "/s \"" + dll + "\"";
                info2.FileName = regsvr32;
                info2.WorkingDirectory = Path.GetDirectoryName(dll);
                Process.Start(info2);
            }

            dll = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\ExchMapi32\ExchMapi32SvcPS64.dll";

            if (File.Exists(dll))
            {
                ProcessStartInfo info3 = new ProcessStartInfo();
                info3.Arguments = "/s \"" + dll + "\"";
                info3.FileName = regsvr32;
                info3.WorkingDirectory = Path.GetDirectoryName(dll);
                Process.Start(info3);
            }

            dll = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\ExchMapi32\ExchMapi32Svc.exe";
            if (File.Exists(dll))
            {
                ProcessStartInfo info4 = new ProcessStartInfo();
                info4.Arguments = "/regserver";
                info4.FileName = dll;
                info4.WorkingDirectory = Path.GetDirectoryName(dll);
                Process.Start(info4);
            }

            const int INSTALLSTATE_DEFAULT = 5;

            // The result comes from querying the product state again, so a zero installer exit
            // code alone does not count as success.
            int vcx64SP1 = MsiQueryProductState("{071c9b48-7c32-4621-a0ac-3f809523288f}");
            return vcx64SP1 == INSTALLSTATE_DEFAULT;                
        }

        /// <summary>
        /// Runs on a thread-pool thread. The semaphore starts at count 0, so the wait lasts until
        /// the started service releases it, and that release is the signal that the service is
        /// ready. If the service exits first, the start has failed.
        /// </summary>
        private void RunProgram(object suppliedObject)
        {
            ThreadStartResult result = new ThreadStartResult();
            ThreadStartArgs args = suppliedObject as ThreadStartArgs;
            if (args != null)
            {
                // Opening the name shared with the service lets this thread observe the service's
                // release.
                Semaphore semaphore = new Semaphore(0, 1, RemoteConnector.SemaphoreName);
                if (semaphore != null)
                {
                    result.ProcessHandle = new Process();
                    result.ProcessHandle.StartInfo.Arguments = "-RunAsExe";
                    result.ProcessHandle.StartInfo.FileName = args.ExePath;
                    result.ProcessHandle.StartInfo.WorkingDirectory = Path.GetDirectoryName(args.ExePath);
                    if (result.ProcessHandle.Start())
                    {
                        // Polls every 100 ms and stops when the semaphore is released or the
                        // process exits. If Start returns false, ProgramStarted stays false.
                        while (!result.ProgramStarted && !result.ProcessHandle.HasExited)
                        {
                            result.ProgramStarted = semaphore.WaitOne(100, false);
                        }
                    }
                    // Closes only this process's handle to the semaphore.
                    semaphore.Close();
                }
            }
            if (args.ConnectThreadComplete != null)
            {
                // Invoked on the thread-pool thread, which is how the waiting start method learns
                // the outcome.
                args.ConnectThreadComplete.Invoke(result);
            }
        }

        private void ConnectCompleteCallback(ThreadStartResult result)
        {
            // The flag is written before Reset, so the start method's loop ends only after the
            // outcome is visible.
            this.is64BitEngineRunning = result.ProgramStarted;
            this.isConnectThreadRunning.Reset();
        }

        private void ConnectComplete32bitExCallback(ThreadStartResult result)
        {
            this.is32BitEngineRunning = result.ProgramStarted;
            this.isConnectThreadRunning.Reset();
        }

        /// <summary>
        /// Passed as the object state of the thread-pool work item. It carries the exe to launch
        /// and the callback that receives the result.
        /// </summary>
        internal class ThreadStartArgs : EventArgs
        {
            private string exePath = string.Empty;
            private ConnectTheadCompleteDelegate connectThreadComplete;

            public string ExePath
            {
                get
                {
                    return this.exePath;
                }
                set
                {
                    this.exePath = value;
                }
            }

            public ConnectTheadCompleteDelegate ConnectThreadComplete
            {
                get
                {
                    return this.connectThreadComplete;
                }
                set
                {
                    this.connectThreadComplete = value;
                }
            }
        }
    }
}
