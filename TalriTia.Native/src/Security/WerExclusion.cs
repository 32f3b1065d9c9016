using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TalriTia.Native.Security
{
    /// <summary>
    /// 以 Windows API 將目前程序加入 Windows 錯誤回報（WER）的排除清單。
    /// </summary>
    public static class WerExclusion
    {
        private static bool _applied;

        [DllImport("wer.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int WerAddExcludedApplication(
            string pwzExeName,
            [MarshalAs(UnmanagedType.Bool)] bool bAllUsers);

        /// <summary>
        /// 將目前程序可執行檔添加到 WER 排除項目。只執行一次；失敗則忽略。
        /// </summary>
        public static void ApplyToCurrentProcess()
        {
            if (_applied) return;
            // The flag is set before the attempt, so a failing call is not retried on later calls.
            _applied = true;

            try
            {
                string? exePath = Environment.ProcessPath;
                // Only the file name is passed, e.g. a path ending in TalriTia.exe becomes
                // TalriTia.exe; the fallback is used when ProcessPath is null.
                string exeName = Path.GetFileName(exePath ?? "TalriTia.exe");

                // Per-user exclusion; the returned code is discarded.
                _ = WerAddExcludedApplication(exeName, bAllUsers: false);
            }
            catch (Exception)
            {
                // 視為非關鍵操作
            }
        }
    }
}
