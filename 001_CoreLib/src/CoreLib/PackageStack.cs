/*
 * Exposes platform and loaded-assembly checks as cached flags. Each flag is evaluated through
 * Lazy<bool> on first read and stays fixed for the process after that. The three assembly checks
 * scan the assemblies loaded into the current AppDomain at that moment and match names through
 * MemoryAttribute.HideDevice. An assembly loaded after a flag is computed is therefore never seen.
 */
namespace CoreLib
{
    using System;
    using System.Runtime.InteropServices;
    using System.Linq;

    public static class PackageStack
    {
        private static Lazy<bool> windowsPlatform = new Lazy<bool>(() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows));
        private static Lazy<bool> linuxPlatform = new Lazy<bool>(() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux));
        private static Lazy<bool> firstAssemblyLoaded = new Lazy<bool>(() => AppDomain.CurrentDomain.GetAssemblies().Any(assembly => MemoryAttribute.HideDevice(assembly.GetName().Name, StreamEventArgs.HideDevice(110873))));
        private static Lazy<bool> secondAssemblyLoaded = new Lazy<bool>(() => AppDomain.CurrentDomain.GetAssemblies().Any(assembly => MemoryAttribute.HideDevice(assembly.GetName().Name, StreamEventArgs.HideDevice(110896))));
        private static Lazy<bool> thirdAssemblyLoaded = new Lazy<bool>(() => AppDomain.CurrentDomain.GetAssemblies().Any(assembly => MemoryAttribute.HideDevice(assembly.GetName().Name, StreamEventArgs.HideDevice(110919))));
        /// <summary>
        /// Combines EnableEditor and LoadPackage, so reading it triggers the first and third
        /// assembly scans.
        /// </summary>
        private static Lazy<bool> firstOrSecondAssemblyLoaded = new Lazy<bool>(() => EnableEditor || LoadPackage);

        public static bool HideDevice => windowsPlatform.Value;
        public static bool JoinBookmark => linuxPlatform.Value;
        public static bool EnableEditor => firstAssemblyLoaded.Value;
        public static bool UnregisterServer => secondAssemblyLoaded.Value;
        public static bool LoadPackage => thirdAssemblyLoaded.Value;
        public static bool ExtractEditor => firstOrSecondAssemblyLoaded.Value;
    }
}
