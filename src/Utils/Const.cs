/*
 * Holds the WM_COPYDATA message id and the shared TeacherId and Token. Settings are re-read from
 * the [Config] section of the ini file on every access. GetRootDir resolves the application
 * folder.
 */
using System;

namespace KDKTCourseLiving.Utils
{
    public static class NativeConst
    {
        public const int WM_COPYDATA = 0x004A;
    }

    public static class Const
    {
        public static string TeacherId;
        public static string Token;
        /// <summary>
        /// A missing or non-numeric value reads as 0, so this is true only for exactly 1.
        /// </summary>
        public static bool IsProduction => IniHelper.Ini_Read("Config", "IsProduction").ToInt32() == 1;
        public static string ZbptAppId => IniHelper.Ini_Read("Config", "ZbptAppId");
        public static string SdkAppId => IniHelper.Ini_Read("Config", "SdkAppId");
    }

    public static class EnvironmentHelper
    {
        public static string GetRootDir()
        {
            // This is the application folder, not the working directory, so paths built from it
            // don't depend on where the program was launched.
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
