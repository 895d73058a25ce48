/*
 * The signature for handlers that receive a sender and DownloadEventArgs.
 */
namespace DaldeVia.Deployment.DreamFromTheWeb
{
	public delegate void DownloadProgressHandler (object sender, DownloadEventArgs e);
}
