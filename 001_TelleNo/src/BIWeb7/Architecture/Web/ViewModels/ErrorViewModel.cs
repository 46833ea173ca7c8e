/*
 * Passes a request id to a view, which shows it only when it is non-empty.
 */
namespace BIWeb7.Architecture.Web.ViewModels
{
    public class ErrorViewModel
    {
        public string RequestId { get; set; }

        public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
    }
}
