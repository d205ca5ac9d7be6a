/*
 * One search result row; HasDetail is false when Detail is empty or "(folder)".
 */
namespace GsaEditor.ViewModels;

public class SearchResultViewModel
{
    public required string Alias { get; init; }
    public string Detail { get; init; } = string.Empty;
    public bool HasDetail => Detail is not ("" or "(folder)");
}
