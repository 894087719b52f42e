/*
 * Selects between the HGlobal and CoTaskMem families of unmanaged memory allocation.
 */
namespace Valrolio
{
    internal enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    }
}
