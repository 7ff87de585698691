/*
 * Declares two local history kinds: Activity and Error.
 */
namespace TalneRo.App;

internal enum LocalHistoryKind
{
    Activity,
    Error
}
