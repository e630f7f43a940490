/*
 * Declares an empty internal SIInstHelper class in the shared namespace, with no members.
 */
namespace EvmeTor.SwitchXSK
{
    class SIInstHelper
    {
    }
}
