/*
 * Three preview pointer states: None, Rotating, Panning.
 */
namespace TalneRo.App;

internal enum PreviewInteractionMode
{
    None,
    Rotating,
    Panning
}
