/*
 * Holds the results of checking a source file's columns against field mappings, and turns them
 * into a readable text report. FileAnalysisResult carries file-level totals, an optional
 * limitation note and one FieldAnalysisResult per mapping. GetSummary writes the totals first,
 * then each field's block in list order. For each field it prints either an error message or basic
 * statistics and content flags.
 */
using Avalonia.Controls;
using elvezo.Model;
using ReactiveUI;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace elvezo.ViewModels.Tools;

/// <summary>
/// Comprehensive analysis result for a source file against field mappings.
/// </summary>
public class FileAnalysisResult
{
    public int TotalRows { get; set; }
    public int TotalColumns { get; set; }
    public bool AnalysisLimited { get; set; }
    public string AnalysisNote { get; set; } = string.Empty;
    public List<FieldAnalysisResult> FieldAnalyses { get; set; } = new();

    /// <summary>
    /// Gets a formatted summary of the analysis results.
    /// </summary>
    public string GetSummary()
    {
        var sb = new StringBuilder();
        sb.AppendLine("File Analysis Summary:");
        sb.AppendLine($"Total Rows: {TotalRows:N0}");
        sb.AppendLine($"Total Columns: {TotalColumns}");
        sb.AppendLine($"Mapped Fields: {FieldAnalyses.Count}");

        // The note is printed only when AnalysisLimited is set; a non-empty AnalysisNote on its
        // own is not shown.
        if (AnalysisLimited)
        {
            sb.AppendLine($"Note: {AnalysisNote}");
        }

        sb.AppendLine();
        sb.AppendLine("Field Analysis:");

        foreach (var field in FieldAnalyses)
        {
            sb.AppendLine($"  {field.SourceField} -> {field.DestinationField}:");

            // A field marked as an error shows only its message, and none of its statistics or
            // content flags are printed.
            if (field.HasError)
            {
                sb.AppendLine($"    Error: {field.ErrorMessage}");
            }
            else
            {
                // Basic statistics
                sb.AppendLine($"    Fill Rate: {field.FillPercentage:F1}%");
                // Reports the size of the set, so repeated values count once: values "a", "a", "b"
                // give 2.
                sb.AppendLine($"    Unique Values: {field.UniqueValues.Count}");
                sb.AppendLine($"    Avg Length: {field.AverageLength:F1}");

                if (field.ContainsCommas) sb.AppendLine($"    Contains commas");
                if (field.ContainsNewlines) sb.AppendLine($"    Contains newlines");
                if (field.ContainsQuotes) sb.AppendLine($"    Contains quotes");
                if (field.ContainsPaths) sb.AppendLine($"    Contains file paths");
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }
}

/// <summary>
/// Analysis results for a single field mapping.
/// </summary>
public class FieldAnalysisResult
{
    public string SourceField { get; set; } = string.Empty;
    public string DestinationField { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to -1 until a column index is assigned.
    /// </summary>
    public int SourceColumnIndex { get; set; } = -1;
    public bool HasError { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;

    // Value analysis
    public int EmptyValueCount { get; set; }
    public int NonEmptyCount { get; set; }
    public double FillPercentage { get; set; }
    public HashSet<string> UniqueValues { get; set; } = new();
    public List<string> SampleValues { get; set; } = new();

    // Data characteristics
    public int NumericValueCount { get; set; }
    public int DateValueCount { get; set; }
    public bool ContainsCommas { get; set; }
    public bool ContainsNewlines { get; set; }
    public bool ContainsQuotes { get; set; }
    public bool ContainsPaths { get; set; }

    // Length analysis
    public int MaxLength { get; set; }
    /// <summary>
    /// Starts at int.MaxValue so any real length compared against it is smaller; it stays at
    /// int.MaxValue if no length is recorded.
    /// </summary>
    public int MinLength { get; set; } = int.MaxValue;
    public long TotalLength { get; set; }
    /// <summary>
    /// Averages over non-empty values only: a TotalLength of 30 with a NonEmptyCount of 4 gives
    /// 7.5. With no non-empty values it returns 0 instead of dividing by zero.
    /// </summary>
    public double AverageLength => NonEmptyCount > 0 ? (double)TotalLength / NonEmptyCount : 0;
}
