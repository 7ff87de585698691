using TalneRo.Core.Cases;
using TalneRo.Core.Settings;

namespace TalneRo.Infrastructure.ThreeShape;

public static class ModelingPlatformCaseAugmenter
{
    /// <summary>
    /// When the lab models in 3Shape, adds the 3Shape order package built from the case, if the
    /// case has none and one can be built; otherwise returns the case as it is.
    /// </summary>
    public static DentalCase Apply(DentalCase dentalCase, ModelingPlatform modelingPlatform)
    {
        if (modelingPlatform is not (ModelingPlatform.ThreeShape or ModelingPlatform.ThreeShapeAndExocad) ||
            dentalCase.Files.Any(file => file.Kind == CaseFileKind.ThreeShapeOrder))
        {
            return dentalCase;
        }

        var package = new ThreeShapeOrderPackageGenerator().TryBuild(dentalCase);
        return package is null ? dentalCase : dentalCase with { Files = [.. dentalCase.Files, package] };
    }
}
