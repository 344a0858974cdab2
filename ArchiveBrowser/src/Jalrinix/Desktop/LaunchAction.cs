/*
 * Enumerates the actions a launch can request, numbered from zero in declared order.
 */
namespace Jalrinix.Desktop;

enum LaunchAction
{
    Browse, Open, Add, Compress, ExtractHere, ExtractFolder, ExtractTo, Verify,
}
