namespace ElmeVio.APIServices
{
    // basic view of the consumable record, to extract anything we need to.
    public interface ISugarConsumableRecord
    {
        /// <summary>
        /// All values are read-only strings; an absent field's value is decided by the implementing
        /// class.
        /// </summary>
        string Id { get; }
        string Name { get; }
        string ProductCode { get; }
        string FilmType { get; }
        string PartType { get; }
        string ImageGUID { get; }
    }
}
