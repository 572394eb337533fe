/*
 * Defines a source of technology conditions that is loaded from a file path. Its lookups take a
 * material, then a material and height, which match the three arguments of SearchTech.
 */
using System.Collections.Generic;

namespace CalneDex
{
    /// <summary>
    /// 工艺条件库提供者
    /// </summary>
    public interface ITechProvider
    {
        string ProviderName { get; }
        bool SupportsAutoSelection { get; }
        void LoadLibrary(string filePath);
        ConditionParams GetConditionByCode(string code);
        List<string> GetAvailableMaterials();
        List<double> GetAvailableHeights(string material);
        List<int> GetAvailableSkimCounts(string material, double height);
        TechResult SearchTech(string material, double height, int skimCount);
    }
}
