/*
 * Builds the text of a Revit .addin XML file that registers one FensaTor plugin assembly for one
 * Revit version. The installer writes the result to the path from ReleasePaths.GetAddinPath.
 */
using Zalvovik.Release.Core.Models;

namespace Zalvovik.Release.Core;

public static class AddinManifestBuilder
{
    public static string Build(RevitPackageInfo package)
    {
        // The path is relative to the .addin file's folder
        // AppData\Autodesk\Revit\Addins\{version}. Four ".." steps climb back to AppData, so
        // version 2024 resolves to AppData\FensaTor\2024\{AssemblyName}.dll, the same folder as
        // ReleasePaths.GetPluginDirectory.
        var relativeAssemblyPath = $@"..\..\..\..\FensaTor\{package.RevitVersion}\{package.AssemblyName}.dll";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        sb.AppendLine("<RevitAddIns>");
        sb.AppendLine("  <AddIn Type=\"Application\">");
        sb.AppendLine("    <Name>FensaTor</Name>");
        // SecurityElement.Escape turns XML special characters into entities, so the manifest
        // values cannot break the markup.
        sb.AppendLine($"    <Assembly>{System.Security.SecurityElement.Escape(relativeAssemblyPath)}</Assembly>");
        sb.AppendLine($"    <FullClassName>{System.Security.SecurityElement.Escape(package.FullClassName)}</FullClassName>");
        sb.AppendLine($"    <ClientId>{System.Security.SecurityElement.Escape(package.ClientId)}</ClientId>");
        sb.AppendLine("    <VendorId>Zalvovik</VendorId>");
        sb.AppendLine("    <VendorDescription>Zalvovik</VendorDescription>");
        sb.AppendLine("  </AddIn>");
        sb.AppendLine("</RevitAddIns>");
        return sb.ToString();
    }
}
