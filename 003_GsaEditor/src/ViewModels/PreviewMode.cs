/*
 * Lists the available preview kinds; None is first, so default(PreviewMode) is None.
 */
namespace GsaEditor.ViewModels;

public enum PreviewMode
{
    None,
    Text,
    Image,
    HexDump
}
