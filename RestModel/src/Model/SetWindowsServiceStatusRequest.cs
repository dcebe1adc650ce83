/*
 * Pairs a service name with a StartService flag for the requested state.
 */
namespace RestModel.Model
{
	public class SetWindowsServiceStatusRequest
	{
		public string Service { get; set; }
		public bool StartService { get; set; }
	}
}
