/*
 * Two records: one pairs a file path with its mesh load result, the other pairs a brush with its
 * base opacity.
 */
using System.Windows.Media;

namespace TalneRo.App;

internal sealed record LoadedPreviewModel(string FilePath, MeshLoadResult LoadResult);

internal sealed record PreviewBrushLayer(Brush Brush, double BaseOpacity);
