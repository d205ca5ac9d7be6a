/*
 * Names the available preview kinds, with None meaning no preview is shown.
 */
namespace GsaEditor.ViewModels;

public enum PreviewMode { None, Text, Image, HexDump }
