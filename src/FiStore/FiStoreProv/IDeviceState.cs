namespace Telbetec.FiStore.FiStoreProv
{
	/// <summary>
	/// Interface used to get a state of a device
	/// </summary>
	internal interface IDeviceState
	{
		//check device must not be a shared device
		bool IsFree{get;}
		/// <summary>
		/// Reports the position of the item being processed and the total item count.
		/// </summary>
		void GetState(out int f_nCurrentItem, out int f_nItemCount);
	}
}
