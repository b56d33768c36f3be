/*
 * Mutable value type carrying a Guid identifier plus name, type and column strings.
 */
namespace ElmeVio.Components.Dialogs
{
    public struct CardElement
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string Column { get; set; }
    }
}
