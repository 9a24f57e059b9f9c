/*
 * Numeric codes for device kinds, with zero meaning an unknown device.
 */
namespace Telbetec.FiStore.FiStoreProv
{
	internal enum DeviceCode
	{
		Unknown = 0,
		Controller = 1,
		FiscalPrinter = 2,
		FiscalMemory = 3,
		ElectronicJournal = 4,
		CustomerLineDisplay = 5,
		ActivityLog = 6
	}
}
