/*
 * Names known virtual machine environments and a detector that reports one of them as a nullable
 * Environment.
 */
namespace SelmeNex.Domain.Interfaces
{
    public enum VirtualEnvironment
    {
        VmWarePlayer = 0,

        HyperVMachine = 1,

        QEmuMachine = 2,

        VirtualBoxMachine = 3,

        ParallelsMachine = 4,

        VirtualPC = 5,

        Xen = 6,
    }

    public interface IVmDetector
    {
        VirtualEnvironment? Environment { get; }
    }
}
