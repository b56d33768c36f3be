namespace ElmeVio.Pages.Cards
{
    public partial class CardEditor
    {
        // The kind of value a numeric control represents
        public enum ValueType : int
        {
            /// <summary>
            /// Zero is the enum default, so an unset ValueType reads as None.
            /// </summary>
            None = 0,
            Increment = 1,
            Minimum = 2,
            /// <summary>
            /// Values are explicit ints; renumbering would change any stored or compared numbers.
            /// </summary>
            PositionMin = 3,
            PositionMax = 4,
        }
    }
}
