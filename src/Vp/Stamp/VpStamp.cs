/*
 * Namespace named by using directives; it holds no types.
 */
namespace BRANENO.Vp.Stamp
{
}
