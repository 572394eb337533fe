/*
 * Builds the paths of the runtime library and mapping-rule files in the Config folder beside the
 * program. It also builds an older rules path directly in the program folder.
 */
using System;
using System.IO;

namespace CalneDex
{
    /// <summary>
    /// 工艺库运行时文件位置：随程序发布在程序目录的 Config 文件夹下
    /// </summary>
    public static class TechRuntimeFiles
    {
        private static string ConfigDirectory => Path.Combine(AppContext.BaseDirectory, "Config");

        public static string HbDatabasePath => Path.Combine(ConfigDirectory, "HB_TechLib.txt");
        public static string BqDatabasePath => Path.Combine(ConfigDirectory, "BQ_TechLib.txt");
        public static string BqMappingRulesPath => Path.Combine(ConfigDirectory, "BQ_MappingRules.json");
        // 旧版本把规则文件直接放在程序目录下
        public static string BqLegacyMappingRulesPath => Path.Combine(AppContext.BaseDirectory, "BQ_MappingRules.json");

        public static void EnsureConfigDirectoryExists()
        {
            // CreateDirectory does nothing when the folder already exists, so repeat calls change
            // nothing.
            Directory.CreateDirectory(ConfigDirectory);
        }
    }
}
