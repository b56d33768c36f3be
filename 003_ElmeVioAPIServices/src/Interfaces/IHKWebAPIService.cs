/*
 * Contract for fetching the latest firmware string for a given base model name.
 */
using ElmeVio.APIServices.Response_Objects;

namespace ElmeVio.APIServices.Interfaces
{
    public interface IHKWebAPIService
    {
        Task<string> GetLatestFirmware(string baseModelName);
    }
}
