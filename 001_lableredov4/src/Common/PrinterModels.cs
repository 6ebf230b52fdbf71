/*
 * Lists the supported printer models, each with a name, the command set used to generate its code,
 * a maximum density and a maximum speed, and maps a free-form model string to one of them. Get
 * first tries an exact case-insensitive name match, then a substring match in list order. If
 * neither finds a model, it returns an unnamed UNDEFINED model with the same limits as TSC.
 */
using System.Collections.Generic;
using Printers;

namespace Common;

public sealed class PrinterModelDefinition
{
    public PrinterModelDefinition(string name, PrinterModels codeGenerationModel, int maxDensity, int maxSpeed)
    {
        Name = name;
        CodeGenerationModel = codeGenerationModel;
        MaxDensity = maxDensity;
        MaxSpeed = maxSpeed;
    }

    public string Name { get; }
    public PrinterModels CodeGenerationModel { get; }
    public int MaxDensity { get; }
    public int MaxSpeed { get; }
}

public static class PrinterModelCatalog
{
    public const string DefaultModelName = "TSC";

    /// <summary>
    /// ARNI uses TSC code generation but has its own limits.
    /// </summary>
    private static readonly IReadOnlyList<PrinterModelDefinition> supportedModels =
        new List<PrinterModelDefinition>
        {
            new PrinterModelDefinition("TSC", PrinterModels.TSC, 15, 14),
            new PrinterModelDefinition("GODEX", PrinterModels.GODEX, 19, 10),
            new PrinterModelDefinition("ARNI", PrinterModels.TSC, 19, 12)
        }.AsReadOnly();

    private static readonly PrinterModelDefinition undefinedModel =
        new PrinterModelDefinition(string.Empty, PrinterModels.UNDEFINED, 15, 14);

    public static IReadOnlyList<PrinterModelDefinition> SupportedModels => supportedModels;

    public static PrinterModelDefinition Get(string? modelName)
    {
        // Null, empty or whitespace-only input maps straight to the undefined model.
        if (string.IsNullOrWhiteSpace(modelName))
        {
            return undefinedModel;
        }

        foreach (PrinterModelDefinition model in supportedModels)
        {
            if (string.Equals(model.Name, modelName, System.StringComparison.OrdinalIgnoreCase))
            {
                return model;
            }
        }

        // The substring pass runs in list order, so "godex-2" returns GODEX, and a string
        // containing both TSC and GODEX returns TSC.
        foreach (PrinterModelDefinition model in supportedModels)
        {
            if (modelName.Contains(model.Name, System.StringComparison.OrdinalIgnoreCase))
            {
                return model;
            }
        }

        return undefinedModel;
    }

    /// <summary>
    /// Gives, for example, "Office [TSC]"; a null part prints as empty text.
    /// </summary>
    public static string GetDisplayName(string? printerName, string? modelName)
    {
        return $"{printerName} [{modelName}]";
    }
}
