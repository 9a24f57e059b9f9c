/*
 * Single callback for adding a new request item, returning a bool result.
 */
namespace Telbetec.FiStore.FiStoreProv
{
	internal interface IAddReqItem
	{
		bool AddNewReqItem(IReqItem f_NewReqItem);
	}
}
