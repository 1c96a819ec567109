/*
 * Creates a session connected to the given endpoint URL.
 */
namespace Dalrotix.Core.Chrome
{
    public interface IChromeSessionFactory
    {
        IChromeSession Create(string endpointUrl);
    }
}
