/*
 * Contract for a printer class solution record that carries a settable string ID.
 */
namespace ElmeVio.APIServices.Interfaces
{
    public interface IPrinterClassSolution
    {
        string Id { get; set; }
    }
}
