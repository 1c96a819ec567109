namespace Dalrotix.Core.Compliance;

public enum MachineType
{
	/// <summary>
	/// Zero, so an unset machine type reads as Unknown.
	/// </summary>
	Unknown,     // Reserved for future detection strategies
	Physical,    // Physical machine
	Virtual,     // Virtual machine (Hyper-V, VMware, VirtualBox, etc.)
	Cloud        // Cloud-provisioned machine (Azure VMs, AWS EC2, etc.)
}
