/*
 * Runs a one-time native setup under a lock. It applies the WER exclusion and sets the search
 * path, then checks that each file exists, verifies its signature and loads it, first for zlib1,
 * crypto-56 and cbor and then for fido2.dll. After that it registers the import resolver and calls
 * fido_init. A throw at any step leaves _initialized false, so the next Initialize call starts
 * over. Nothing that was loaded before the failure is unloaded here.
 */
using TalriTia.Native.Security;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TalriTia.Native
{
    /// <summary>
    /// 在使用 libfido2 前，先驗證並預先載入 fido2.dll 與其相依元件，並註冊 P/Invoke 解析器。
    ///
    /// 此處做三件事：
    ///   1) SetDllDirectory 把主應用程式資料夾加入 DLL 搜尋路徑，
    ///      讓 fido2.dll 的相依元件能在同一資料夾被找到。
    ///   2) 每個 DLL 載入前先以 Authenticode 驗證發行者，通過後才以 LoadLibrary 放入行程。
    ///   3) 註冊 DllImportResolver，讓 "fido2" 一律解析為程式資料夾中的 fido2.dll。
    /// </summary>
    public static class NativeLibraryLoader
    {
        private static readonly object _lock = new object();
        private static bool _initialized;

        /// <summary>
        /// Compared, ignoring case, with each element of the signer's subject; a subject that only
        /// contains this text fails.
        /// </summary>
        private const string ExpectedPublisher = "O=Yubico AB";

        /// <summary>
        /// These are loaded in this order and all before fido2.dll, each only after its file exists
        /// and passes VerifyOrThrow.
        /// </summary>
        private static readonly string[] DependencyDlls = ["zlib1.dll", "crypto-56.dll", "cbor.dll"];

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        private static void VerifyOrThrow(string path)
        {
            if (!AuthenticodeVerifier.VerifySignedByPublisher(path, ExpectedPublisher, out string error))
            {
                throw new FileLoadException("原生函式庫簽章驗證失敗，拒絕載入（可能遭竄改或置換）：" + error, path);
            }
        }

        public static void Initialize(bool debugMode = false)
        {
            lock (_lock)
            {
                // Only a fully successful run sets the flag, so concurrent callers wait on the
                // lock and then return here.
                if (_initialized) return;

                WerExclusion.ApplyToCurrentProcess();

                string appDir = AppContext.BaseDirectory;
                if (!SetDllDirectory(appDir))
                {
                    // 失敗不致命：下方仍以完整路徑載入各 DLL。
                    _ = Marshal.GetLastWin32Error();
                }

                // Each file is checked and loaded before the next one is examined, e.g. a missing
                // cbor.dll throws after zlib1.dll and crypto-56.dll are already loaded.
                foreach (string moduleName in DependencyDlls)
                {
                    string libPath = Path.Combine(appDir, moduleName);
                    if (!File.Exists(libPath))
                    {
                        throw new DllNotFoundException($"缺少相依函式庫：{moduleName}\n請將此檔案放入程式目錄：{appDir}");
                    }

                    // Verification comes before LoadLibraryW, so a file that fails the publisher
                    // check never enters the process.
                    VerifyOrThrow(libPath);

                    if (LoadLibraryW(libPath) == IntPtr.Zero)
                    {
                        int err = Marshal.GetLastWin32Error();
                        throw new DllNotFoundException($"無法載入相依函式庫：{moduleName}（Win32 錯誤 0x{err:X8}）");
                    }
                }

                string fido2Path = Path.Combine(appDir, "fido2.dll");
                if (!File.Exists(fido2Path))
                {
                    throw new DllNotFoundException($"找不到 fido2.dll。請將其放入程式目錄：{appDir}");
                }

                VerifyOrThrow(fido2Path);

                if (LoadLibraryW(fido2Path) == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new DllNotFoundException($"fido2.dll 載入失敗（Win32 錯誤 0x{err:X8}）\n路徑：{fido2Path}");
                }

                // The resolver is registered after the explicit load, and fido_init is the first
                // FidoNative call this method makes.
                RegisterDllImportResolver(appDir);

                FidoNative.fido_init(debugMode ? 1 : 0);

                _initialized = true;
            }
        }

        private static void RegisterDllImportResolver(string appDir)
        {
            try
            {
                NativeLibrary.SetDllImportResolver(typeof(FidoNative).Assembly, (libraryName, _, _) =>
                {
                    // Only the exact name "fido2" in any case is redirected, so a request for
                    // "fido2.dll" does not match. Returning zero lets the runtime use its default
                    // lookup.
                    if (!libraryName.Equals("fido2", StringComparison.OrdinalIgnoreCase))
                        return IntPtr.Zero;

                    // If TryLoad fails, the resolver returns zero and the default probing applies
                    // instead of an exception here.
                    return NativeLibrary.TryLoad(Path.Combine(appDir, "fido2.dll"), out IntPtr handle) ? handle : IntPtr.Zero;
                });
            }
            catch (InvalidOperationException)
            {
                // 解析器已註冊過（每個組件只能設定一次）。
            }
        }
    }
}
