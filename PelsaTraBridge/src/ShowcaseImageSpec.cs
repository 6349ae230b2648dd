/*
 * One showcase image: file, frame style, folder and vertical centring.
 */
namespace PelsaTra.VirtualPrinter;

internal readonly record struct ShowcaseImageSpec(
    string FileName,
    ShowcaseImageStyle Style,
    string Folder = "FeatureAssets",
    bool CenterVertically = false);
